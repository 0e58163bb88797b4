/*
 * Stand-in for the maker's WellaVia.Cose library, which no registry serves: encodes, inspects,
 * verifies and decrypts COSE messages (RFC 9052). COSE_Sign1 is handed on to
 * System.Security.Cryptography.Cose; COSE_Mac0 (HMAC), COSE_Encrypt0 and COSE_Encrypt (AES-GCM with
 * direct recipients) are written here on System.Formats.Cbor. Every rejection is a CoseException
 * with a failure code.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.Cose;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WellaVia.Cose.Algorithms;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cose;

/// <summary>Encodes and decodes COSE maps and messages.</summary>
public interface ICoseSerializer
{
    /// <summary>Encodes a map.</summary>
    byte[] EncodeMap(IReadOnlyDictionary<CoseLabel, CoseValue> map);

    /// <summary>Decodes one map; anything else throws a <see cref="CoseException"/>.</summary>
    IReadOnlyDictionary<CoseLabel, CoseValue> DecodeMap(ReadOnlyMemory<byte> encoded);

    /// <summary>Signs the payload as a tagged COSE_Sign1.</summary>
    ValueTask<byte[]> EncodeSign1Async(
        ReadOnlyMemory<byte> payload, CoseCredentials credentials, CoseEncodingOptions options, CancellationToken cancellationToken);

    /// <summary>Authenticates the payload as a tagged COSE_Mac0.</summary>
    byte[] EncodeMac0(ReadOnlyMemory<byte> payload, CoseCredentials credentials, CoseEncodingOptions options);

    /// <summary>Encrypts the plaintext as a tagged COSE_Encrypt0.</summary>
    byte[] EncodeEncrypt0(ReadOnlyMemory<byte> plaintext, CoseCredentials credentials, CoseEncodingOptions options);

    /// <summary>Encrypts the plaintext as a tagged COSE_Encrypt for the recipients.</summary>
    byte[] EncodeEncrypt(ReadOnlyMemory<byte> plaintext, CoseRecipients recipients, CoseEncodingOptions options);

    /// <summary>Reads the kind and headers of a message without checking it.</summary>
    CoseMessageInfo Inspect(ReadOnlyMemory<byte> message, CoseMessageType? untaggedMessageType);

    /// <summary>Verifies a COSE_Sign1 or COSE_Mac0 message.</summary>
    CoseVerifiedMessage Verify(ReadOnlyMemory<byte> message, CoseVerificationParameters parameters);

    /// <summary>Decrypts a COSE_Encrypt0 or COSE_Encrypt message.</summary>
    CoseVerifiedMessage Decrypt(ReadOnlyMemory<byte> message, CoseDecryptionParameters parameters);
}

/// <summary>The COSE serializer for the algorithms of the catalog.</summary>
public sealed class DefaultCoseSerializer(ICoseAlgorithmCatalog algorithmCatalog) : ICoseSerializer
{
    private static readonly CoseLabel Critical = new(2);
    private static readonly CoseLabel KeyIdentifier = new(4);
    private static readonly CoseLabel InitializationVector = new(5);
    private static readonly CoseLabel X5Chain = new(33);

    private ICoseAlgorithmCatalog AlgorithmCatalog { get; } = algorithmCatalog;

    /// <inheritdoc />
    public byte[] EncodeMap(IReadOnlyDictionary<CoseLabel, CoseValue> map)
    {
        var writer = new CborWriter();
        writer.WriteStartMap(map.Count);
        foreach (var (label, value) in map)
        {
            if (label.IsText)
            {
                writer.WriteTextString(label.TextValue!);
            }
            else
            {
                writer.WriteInt64(label.IntegerValue);
            }

            writer.WriteEncodedValue(value.EncodedValue.Span);
        }

        writer.WriteEndMap();
        return writer.Encode();
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<CoseLabel, CoseValue> DecodeMap(ReadOnlyMemory<byte> encoded) => Guard(() =>
    {
        var reader = new CborReader(encoded, CborConformanceMode.Strict);
        var map = ReadMap(reader);
        return reader.BytesRemaining == 0 ? map : throw new CborContentException("Trailing data after the map.");
    });

    /// <inheritdoc />
    public ValueTask<byte[]> EncodeSign1Async(
        ReadOnlyMemory<byte> payload, CoseCredentials credentials, CoseEncodingOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ecdsa = credentials.Algorithm == CoseAlgorithm.ES256 && credentials.Key.ECDsa is { } key
            ? key
            : throw new ArgumentException("ES256 with an elliptic-curve key is the signature algorithm.", nameof(credentials));

        var protectedHeaders = new CoseHeaderMap();
        foreach (var (label, value) in ExtraProtectedHeaders(options))
        {
            var netLabel = label.IsText ? new CoseHeaderLabel(label.TextValue!) : new CoseHeaderLabel(checked((int)label.IntegerValue));
            protectedHeaders[netLabel] = CoseHeaderValue.FromEncodedValue(value.EncodedValue.Span);
        }

        var unprotectedHeaders = new CoseHeaderMap();
        if (credentials.Key.KeyId is { } keyId)
        {
            unprotectedHeaders[CoseHeaderLabel.KeyIdentifier] = CoseHeaderValue.FromBytes(Encoding.UTF8.GetBytes(keyId));
        }

        var signer = new CoseSigner(ecdsa, HashAlgorithmName.SHA256, protectedHeaders, unprotectedHeaders);
        return ValueTask.FromResult(CoseSign1Message.SignEmbedded(payload.ToArray(), signer));
    }

    /// <inheritdoc />
    public byte[] EncodeMac0(ReadOnlyMemory<byte> payload, CoseCredentials credentials, CoseEncodingOptions options)
    {
        var key = credentials.Algorithm == CoseAlgorithm.HMAC256 && credentials.Key.SymmetricKey is { } bytes
            ? bytes
            : throw new ArgumentException("HMAC 256/256 with a symmetric key is the MAC algorithm.", nameof(credentials));

        var protectedBytes = EncodeProtected(credentials.Algorithm, options);
        var tag = HMACSHA256.HashData(key, ToBeMaced(protectedBytes, default, payload.Span));
        return WriteMessage(CoseMessageType.Mac0, protectedBytes, Unprotected(credentials.Key, null), payload.Span, tag, null);
    }

    /// <inheritdoc />
    public byte[] EncodeEncrypt0(ReadOnlyMemory<byte> plaintext, CoseCredentials credentials, CoseEncodingOptions options)
    {
        var key = ContentKey(credentials.Algorithm, credentials.Key);
        var protectedBytes = EncodeProtected(credentials.Algorithm, options);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = Seal(key, nonce, EncStructure("Encrypt0", protectedBytes), plaintext.Span);
        return WriteMessage(CoseMessageType.Encrypt0, protectedBytes, Unprotected(credentials.Key, nonce), ciphertext, null, null);
    }

    /// <inheritdoc />
    public byte[] EncodeEncrypt(ReadOnlyMemory<byte> plaintext, CoseRecipients recipients, CoseEncodingOptions options)
    {
        // With direct recipients the shared key is the content key, so all recipients must share it.
        var key = ContentKey(recipients.ContentAlgorithm, recipients.Recipients.FirstOrDefault()?.Key);
        if (recipients.Recipients.Any(recipient => recipient.Algorithm != CoseAlgorithm.Direct
            || !key.AsSpan().SequenceEqual(recipient.Key.SymmetricKey)))
        {
            throw new ArgumentException("Only direct recipients that share the content key are supported.", nameof(recipients));
        }

        var protectedBytes = EncodeProtected(recipients.ContentAlgorithm, options);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = Seal(key, nonce, EncStructure("Encrypt", protectedBytes), plaintext.Span);
        var recipientHeaders = recipients.Recipients
            .Select(recipient => Unprotected(recipient.Key, null, CoseAlgorithm.Direct))
            .ToList();
        return WriteMessage(CoseMessageType.Encrypt, protectedBytes, Unprotected(null, nonce), ciphertext, null, recipientHeaders);
    }

    /// <inheritdoc />
    public CoseMessageInfo Inspect(ReadOnlyMemory<byte> message, CoseMessageType? untaggedMessageType)
    {
        var parsed = Parse(message, untaggedMessageType);
        return new CoseMessageInfo
        {
            MessageType = parsed.Type,
            ProtectedHeaders = parsed.Protected,
            KeyId = parsed.KeyId,
        };
    }

    /// <inheritdoc />
    public CoseVerifiedMessage Verify(ReadOnlyMemory<byte> message, CoseVerificationParameters parameters)
    {
        var parsed = Parse(message, parameters.UntaggedMessageType);
        if (parsed.Type is not (CoseMessageType.Sign1 or CoseMessageType.Mac0))
        {
            throw new CoseException("invalid_message", "The message is neither signed nor authenticated.");
        }

        CheckCritical(parsed, parameters.UnderstoodCriticalHeaders);
        var isSigned = parsed.Type == CoseMessageType.Sign1;
        ResolveAlgorithm(parsed, parameters.ValidAlgorithms, isSigned ? CoseAlgorithmKind.Signature : CoseAlgorithmKind.Mac);

        IReadOnlyCollection<SecretKey> keys = parameters.Keys.Count == 0 && parameters.CertificateChainPolicy is { } policy
            ? [new SecretKey(null, TrustedLeafKey(parsed, policy))]
            : parameters.Keys;
        var candidates = Candidates(keys, parsed.KeyId)
            .Where(key => isSigned ? key.ECDsa is not null : key.SymmetricKey is not null)
            .ToList();
        if (candidates.Count == 0)
        {
            throw new CoseException("key_not_found", "No key matches the message.");
        }

        var aad = parameters.ExternalAad;
        var verified = isSigned
            ? VerifySign1(message, candidates, aad.Span)
            : candidates.Any(key => CryptographicOperations.FixedTimeEquals(
                HMACSHA256.HashData(key.SymmetricKey!, ToBeMaced(parsed.ProtectedBytes, aad.Span, parsed.Content)), parsed.Tag));

        return verified
            ? new CoseVerifiedMessage { Content = parsed.Content, ProtectedHeaders = parsed.Protected }
            : throw new CoseException("invalid_signature", "The signature or authentication tag of the message is not valid.");
    }

    /// <inheritdoc />
    public CoseVerifiedMessage Decrypt(ReadOnlyMemory<byte> message, CoseDecryptionParameters parameters)
    {
        var parsed = Parse(message, parameters.UntaggedMessageType);
        if (parsed.Type is not (CoseMessageType.Encrypt0 or CoseMessageType.Encrypt))
        {
            throw new CoseException("invalid_message", "The message is not encrypted.");
        }

        CheckCritical(parsed, parameters.UnderstoodCriticalHeaders);
        var algorithm = ResolveAlgorithm(parsed, parameters.ValidAlgorithms, CoseAlgorithmKind.ContentEncryption);
        var candidates = parsed.Type == CoseMessageType.Encrypt0
            ? Candidates(parameters.Keys, parsed.KeyId)
            : parsed.Recipients.SelectMany(recipient =>
            {
                ResolveAlgorithm(recipient, parameters.ValidKeyDistributionAlgorithms, CoseAlgorithmKind.KeyDistribution);
                return Candidates(parameters.Keys, recipient.KeyId);
            }).ToList();
        var keys = candidates
            .Select(key => key.SymmetricKey)
            .Where(key => key?.Length == KeySize(algorithm))
            .ToList();
        if (keys.Count == 0)
        {
            throw new CoseException("key_not_found", "No key matches the message.");
        }

        var nonce = parsed.Header(InitializationVector) is { } value && value.TryGetByteString(out var iv) && iv.Length == 12
            ? iv.ToArray()
            : throw new CoseException("invalid_message", "The message has no valid initialization vector.");
        var aad = EncStructure(parsed.Type == CoseMessageType.Encrypt0 ? "Encrypt0" : "Encrypt", parsed.ProtectedBytes);

        foreach (var key in keys)
        {
            try
            {
                using var aes = new AesGcm(key!, 16);
                var ciphertext = parsed.Content.AsSpan(0, parsed.Content.Length - 16);
                var plaintext = new byte[ciphertext.Length];
                aes.Decrypt(nonce, ciphertext, parsed.Content.AsSpan(ciphertext.Length), plaintext, aad);
                return new CoseVerifiedMessage { Content = plaintext, ProtectedHeaders = parsed.Protected };
            }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException)
            {
                // The next key is tried.
            }
        }

        throw new CoseException("decryption_failed", "The message cannot be decrypted with the given keys.");
    }

    private static bool VerifySign1(ReadOnlyMemory<byte> message, List<SecretKey> candidates, ReadOnlySpan<byte> aad)
    {
        try
        {
            var decoded = CoseMessage.DecodeSign1(message.Span);
            foreach (var key in candidates)
            {
                if (decoded.VerifyEmbedded(key.ECDsa!, aad))
                {
                    return true;
                }
            }

            return false;
        }
        catch (CryptographicException exception)
        {
            throw new CoseException("invalid_message", "The COSE_Sign1 message is not valid.", exception);
        }
    }

    private static ECDsa TrustedLeafKey(ParsedMessage parsed, CoseCertificateChainPolicy policy)
    {
        var certificates = new List<X509Certificate2>();
        if (parsed.Header(X5Chain) is { } header)
        {
            foreach (var item in header.TryGetArray(out var items) ? items : [header])
            {
                certificates.Add(item.TryGetByteString(out var der)
                    ? X509CertificateLoader.LoadCertificate(der.Span)
                    : throw new CoseException("invalid_message", "The 'x5chain' header is not valid."));
            }
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.AddRange(policy.TrustAnchors.ToArray());
        chain.ChainPolicy.ExtraStore.AddRange(certificates.Skip(1).ToArray());
        if (certificates.Count == 0 || !chain.Build(certificates[0]))
        {
            throw new CoseException("untrusted_certificate", "The certificate chain of the message is not trusted.");
        }

        return certificates[0].GetECDsaPublicKey()
            ?? throw new CoseException("untrusted_certificate", "The leaf certificate has no elliptic-curve key.");
    }

    private static IEnumerable<SecretKey> Candidates(IEnumerable<SecretKey> keys, string? keyId)
        => keys.Where(key => keyId is null || key.KeyId is null || key.KeyId == keyId);

    private static int KeySize(CoseAlgorithm algorithm) => algorithm == CoseAlgorithm.A128GCM ? 16 : 32;

    private static byte[] ContentKey(CoseAlgorithm algorithm, SecretKey? key)
        => algorithm.Kind == CoseAlgorithmKind.ContentEncryption && key?.SymmetricKey is { } bytes && bytes.Length == KeySize(algorithm)
            ? bytes
            : throw new ArgumentException("A content encryption algorithm with a key of its size is needed.", nameof(key));

    private static byte[] Seal(byte[] key, byte[] nonce, byte[] aad, ReadOnlySpan<byte> plaintext)
    {
        using var aes = new AesGcm(key, 16);
        var output = new byte[plaintext.Length + 16];
        aes.Encrypt(nonce, plaintext, output.AsSpan(0, plaintext.Length), output.AsSpan(plaintext.Length), aad);
        return output;
    }

    private CoseAlgorithm ResolveAlgorithm(ParsedMessage parsed, IReadOnlyCollection<CoseAlgorithm> valid, CoseAlgorithmKind kind)
    {
        if (parsed.Header(CoseHeaderLabels.Algorithm) is not { } value || !value.TryGetInt64(out var identifier)
            || identifier is < int.MinValue or > int.MaxValue || !AlgorithmCatalog.TryGet((int)identifier, out var binding)
            || binding.Algorithm.Kind != kind)
        {
            throw new CoseException("unsupported_algorithm", "The algorithm of the message is not supported.");
        }

        return valid.Any(algorithm => algorithm.Identifier == identifier)
            ? binding.Algorithm
            : throw new CoseException("invalid_algorithm", "The algorithm of the message is not accepted.");
    }

    private static void CheckCritical(ParsedMessage parsed, IReadOnlyCollection<CoseLabel> understood)
    {
        if (!parsed.Protected.TryGetValue(Critical, out var value))
        {
            return;
        }

        if (!value.TryGetArray(out var labels) || labels.Count == 0)
        {
            throw new CoseException("invalid_message", "The 'crit' header is not valid.");
        }

        foreach (var label in labels)
        {
            var known = label.TryGetInt64(out var number) ? new CoseLabel(number)
                : label.TryGetTextString(out var text) ? new CoseLabel(text)
                : throw new CoseException("invalid_message", "The 'crit' header is not valid.");
            if (!understood.Contains(known))
            {
                throw new CoseException("unsupported_critical_header", $"The critical header '{known}' is not understood.");
            }
        }
    }

    private static Dictionary<CoseLabel, CoseValue> ExtraProtectedHeaders(CoseEncodingOptions options)
    {
        var headers = new Dictionary<CoseLabel, CoseValue>(options.ProtectedHeaders);
        if (options.CertificateHeaders is { Count: > 0 } certificates)
        {
            var writer = new CborWriter();
            writer.WriteStartArray(certificates.Count);
            foreach (var certificate in certificates)
            {
                writer.WriteByteString(certificate.RawData);
            }

            writer.WriteEndArray();
            headers[X5Chain] = CoseValue.FromEncodedValue(writer.Encode());
        }

        return headers;
    }

    private byte[] EncodeProtected(CoseAlgorithm algorithm, CoseEncodingOptions options)
    {
        var headers = ExtraProtectedHeaders(options);
        headers[CoseHeaderLabels.Algorithm] = CoseValue.FromInt64(algorithm.Identifier);
        return EncodeMap(headers);
    }

    private byte[] Unprotected(SecretKey? key, byte[]? nonce, CoseAlgorithm? algorithm = null)
    {
        var headers = new Dictionary<CoseLabel, CoseValue>();
        if (algorithm is not null)
        {
            headers[CoseHeaderLabels.Algorithm] = CoseValue.FromInt64(algorithm.Identifier);
        }

        if (key?.KeyId is { } keyId)
        {
            headers[KeyIdentifier] = CoseValue.FromByteString(Encoding.UTF8.GetBytes(keyId));
        }

        if (nonce is not null)
        {
            headers[InitializationVector] = CoseValue.FromByteString(nonce);
        }

        return EncodeMap(headers);
    }

    private static byte[] WriteMessage(
        CoseMessageType type, byte[] protectedBytes, byte[] unprotected, ReadOnlySpan<byte> content, byte[]? tag,
        List<byte[]>? recipients)
    {
        var writer = new CborWriter();
        writer.WriteTag((CborTag)type);
        writer.WriteStartArray(tag is null && recipients is null ? 3 : 4);
        writer.WriteByteString(protectedBytes);
        writer.WriteEncodedValue(unprotected);
        writer.WriteByteString(content);
        if (tag is not null)
        {
            writer.WriteByteString(tag);
        }

        if (recipients is not null)
        {
            // Each direct recipient has empty protected headers and an empty ciphertext.
            writer.WriteStartArray(recipients.Count);
            foreach (var recipient in recipients)
            {
                writer.WriteStartArray(3);
                writer.WriteByteString([]);
                writer.WriteEncodedValue(recipient);
                writer.WriteByteString([]);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }

        writer.WriteEndArray();
        return writer.Encode();
    }

    private static byte[] ToBeMaced(ReadOnlySpan<byte> protectedBytes, ReadOnlySpan<byte> externalAad, ReadOnlySpan<byte> payload)
    {
        var writer = new CborWriter();
        writer.WriteStartArray(4);
        writer.WriteTextString("MAC0");
        writer.WriteByteString(protectedBytes);
        writer.WriteByteString(externalAad);
        writer.WriteByteString(payload);
        writer.WriteEndArray();
        return writer.Encode();
    }

    private static byte[] EncStructure(string context, byte[] protectedBytes)
    {
        var writer = new CborWriter();
        writer.WriteStartArray(3);
        writer.WriteTextString(context);
        writer.WriteByteString(protectedBytes);
        writer.WriteByteString([]);
        writer.WriteEndArray();
        return writer.Encode();
    }

    private static T Guard<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is CborContentException or InvalidOperationException
            or OverflowException or FormatException or ArgumentException)
        {
            throw new CoseException("invalid_message", "The data is not a well-formed COSE item.", exception);
        }
    }

    private static Dictionary<CoseLabel, CoseValue> ReadMap(CborReader reader)
    {
        var map = new Dictionary<CoseLabel, CoseValue>();
        reader.ReadStartMap();
        while (reader.PeekState() != CborReaderState.EndMap)
        {
            var label = reader.PeekState() == CborReaderState.TextString
                ? new CoseLabel(reader.ReadTextString())
                : new CoseLabel(reader.ReadInt64());
            map.Add(label, new CoseValue(reader.ReadEncodedValue()));
        }

        reader.ReadEndMap();
        return map;
    }

    private ParsedMessage Parse(ReadOnlyMemory<byte> message, CoseMessageType? untaggedMessageType) => Guard(() =>
    {
        var reader = new CborReader(message, CborConformanceMode.Lax);
        var type = reader.PeekState() != CborReaderState.Tag
            ? untaggedMessageType ?? throw new CoseException("invalid_message", "An untagged message needs a known message type.")
            : (CoseMessageType)(int)(ulong)reader.ReadTag();
        if (!Enum.IsDefined(type))
        {
            throw new CoseException("invalid_message", "The tag is not one of a COSE message.");
        }

        var parsed = ReadStructure(reader, type);
        return reader.BytesRemaining == 0 ? parsed : throw new CborContentException("Trailing data after the message.");
    });

    private ParsedMessage ReadStructure(CborReader reader, CoseMessageType? type)
    {
        var length = reader.ReadStartArray();
        var protectedBytes = reader.ReadByteString();
        var message = new ParsedMessage
        {
            Type = type ?? CoseMessageType.Encrypt0,
            ProtectedBytes = protectedBytes,
            Protected = protectedBytes.Length == 0 ? new Dictionary<CoseLabel, CoseValue>() : DecodeMap(protectedBytes),
            Unprotected = ReadMap(reader),
            Content = reader.ReadByteString(),
        };

        if (type is CoseMessageType.Sign1 or CoseMessageType.Mac0)
        {
            message.Tag = reader.ReadByteString();
        }
        else if (type == CoseMessageType.Encrypt)
        {
            reader.ReadStartArray();
            while (reader.PeekState() != CborReaderState.EndArray)
            {
                message.Recipients.Add(ReadStructure(reader, null));
            }

            reader.ReadEndArray();
        }

        reader.ReadEndArray();
        if (length != (type is CoseMessageType.Encrypt0 or null ? 3 : 4)
            || (type is CoseMessageType.Encrypt0 or CoseMessageType.Encrypt && message.Content.Length < 16))
        {
            throw new CborContentException("The COSE structure has the wrong shape.");
        }

        return message;
    }

    /// <summary>The parts of a decoded message or recipient.</summary>
    private sealed class ParsedMessage
    {
        public required CoseMessageType Type { get; init; }

        public required byte[] ProtectedBytes { get; init; }

        public required IReadOnlyDictionary<CoseLabel, CoseValue> Protected { get; init; }

        public required IReadOnlyDictionary<CoseLabel, CoseValue> Unprotected { get; init; }

        public required byte[] Content { get; init; }

        public byte[] Tag { get; set; } = [];

        public List<ParsedMessage> Recipients { get; } = [];

        public string? KeyId => Header(KeyIdentifier) is { } value && value.TryGetByteString(out var id)
            ? Encoding.UTF8.GetString(id.Span)
            : null;

        public CoseValue? Header(CoseLabel label)
            => Protected.TryGetValue(label, out var value) || Unprotected.TryGetValue(label, out value) ? value : null;
    }
}
