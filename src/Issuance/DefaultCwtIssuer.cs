/*
 * Builds a CWT. After checking the parameters, it builds the claims from the typed members, the
 * additional claims and the current time, and encodes them as a CBOR map. That payload is
 * protected as COSE_Sign1 or COSE_Mac0, depending on the credentials' algorithm kind. The result
 * may then be wrapped in COSE_Encrypt0 or COSE_Encrypt and prefixed with the CWT tag. When issue
 * metrics or traces have listeners, the same work runs inside a measurement that records its
 * outcome.
 */
using System.Diagnostics.CodeAnalysis;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cose.Keys;
using WellaVia.Cwt.Claims;
using WellaVia.Cwt.Telemetry;

namespace WellaVia.Cwt.Issuance;

/// <summary>
/// Issues a CBOR Web Token, by serializing and protecting a claims set.
/// </summary>
internal class DefaultCwtIssuer(
    ICoseSerializer serializer,
    ICoseKeyConverter keyConverter,
    TimeProvider timeProvider,
    ICoseAlgorithmCatalog algorithmCatalog,
    CwtMetrics metrics)
    : ICwtIssuer
{
    /// <summary>
    /// The initial byte of a CBOR tag whose number follows in one byte:
    /// a major type 6 with an additional value of 24.
    /// </summary>
    private const byte CborTagWithOneByteArgument = (6 << 5) | 24;

    private ICoseSerializer Serializer { get; } = serializer;

    private ICoseKeyConverter KeyConverter { get; } = keyConverter;

    private TimeProvider TimeProvider { get; } = timeProvider;

    private ICoseAlgorithmCatalog AlgorithmCatalog { get; } = algorithmCatalog;

    private CwtMetrics Metrics { get; } = metrics;

    public ValueTask<byte[]> IssueAsync(CwtIssuanceParameters parameters, CancellationToken cancellationToken)
    {
        // Without listeners, the token is issued directly and no algorithm tag, activity or
        // timestamp is created.
        if (!Metrics.Issue.IsEnabled)
        {
            return IssueTokenAsync(parameters, cancellationToken);
        }

        return IssueMeasuredAsync(parameters, cancellationToken);
    }

    private async ValueTask<byte[]> IssueMeasuredAsync(
        CwtIssuanceParameters parameters,
        CancellationToken cancellationToken)
    {
        // This runs before the parameters are validated, so it tolerates null parameters through
        // the null-conditional chain.
        var algorithm = GetAlgorithmTag(parameters);
        var measurement = Metrics.Issue.Start(algorithm);
        byte[] result;

        try
        {
            result = await IssueTokenAsync(parameters, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The outcome is recorded before rethrowing; throw keeps the original stack trace.
            var failureCode = CwtMetrics.GetFailureCode(ex);
            measurement.RecordException(ex, failureCode, cancellationToken);
            throw;
        }

        measurement.RecordSuccess();
        return result;
    }

    private string GetAlgorithmTag(CwtIssuanceParameters parameters)
    {
        // The outermost algorithm names the metric. For example, with encryption credentials the
        // content encryption algorithm is the tag, not the signing algorithm.
        var algorithm =
            parameters?.EncryptionCredentials?.Algorithm
            ?? parameters?.EncryptionRecipients?.ContentAlgorithm
            ?? parameters?.Credentials?.Algorithm;

        return CwtMetrics.GetAlgorithmTag(AlgorithmCatalog, algorithm?.Identifier);
    }

    private async ValueTask<byte[]> IssueTokenAsync(
        CwtIssuanceParameters parameters,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(parameters.Credentials);
        ArgumentNullException.ThrowIfNull(parameters.Audiences);
        ArgumentNullException.ThrowIfNull(parameters.AdditionalClaims);
        // Validation runs before the clock is read or anything is encoded, so bad parameters fail
        // without side work.
        Validate(parameters);

        // One clock reading is passed to the claims writer for the whole token.
        var now = TimeProvider.GetUtcNow();
        var claims = CwtClaimsWriter.Build(parameters, now, Serializer, KeyConverter);
        var payload = Serializer.EncodeMap(claims);

        var encodingOptions = new CoseEncodingOptions
        {
            // The 'typ' header parameter has the label 16.
            ProtectedHeaders = parameters.TokenType is not null
                ? new Dictionary<CoseLabel, CoseValue> { [(CoseLabel)16L] = CoseValue.FromTextString(parameters.TokenType) }
                : new Dictionary<CoseLabel, CoseValue>(),
            CertificateHeaders = parameters.CertificateHeaders,
        };

        // Validate has already limited the kind to Signature or Mac, so any other branch here is a
        // MAC.
        var message =
            parameters.Credentials.Algorithm.Kind == CoseAlgorithmKind.Signature
                ? await Serializer.EncodeSign1Async(
                    payload, parameters.Credentials, encodingOptions, cancellationToken).ConfigureAwait(false)

                : Serializer.EncodeMac0(payload, parameters.Credentials, encodingOptions);

        var encoded = message;

        if (parameters.EncryptionCredentials is not null)
        {
            // The encryption layer gets fresh options, so the 'typ' and certificate headers stay
            // on the inner message only.
            var encryption = new CoseEncodingOptions();
            encoded = Serializer.EncodeEncrypt0(message, parameters.EncryptionCredentials, encryption);
        }
        else if (parameters.EncryptionRecipients is not null)
        {
            var encryption = new CoseEncodingOptions();
            encoded = Serializer.EncodeEncrypt(message, parameters.EncryptionRecipients, encryption);
        }

        if (!parameters.WriteCwtTag)
        {
            return encoded;
        }

        // Two bytes are added in front of the message; a 100-byte message becomes 102 bytes,
        // starting 216 and 61.
        var tagged = new byte[2 + encoded.Length];
        tagged[0] = CborTagWithOneByteArgument;
        // The CWT tag number.
        tagged[1] = 61;
        encoded.CopyTo(tagged.AsSpan(2, encoded.Length));

        return tagged;
    }

    private static void Validate(CwtIssuanceParameters parameters)
    {
        // Other algorithm kinds, such as encryption, cannot protect the claims directly.
        if (parameters.Credentials.Algorithm.Kind is not (CoseAlgorithmKind.Signature or CoseAlgorithmKind.Mac))
        {
            throw new ArgumentException(
                "The credentials must use a signature or a message authentication code algorithm.",
                nameof(parameters));
        }

        if (parameters.EncryptionCredentials is not null && parameters.EncryptionRecipients is not null)
        {
            throw new ArgumentException(
                "A token is encrypted with credentials or with recipients, not both.",
                nameof(parameters));
        }

        // The claims with the integer keys one through eight are set from the typed members instead.
        foreach (var label in parameters.AdditionalClaims.Keys)
        {
            // Text labels and any integer outside one to eight pass; for example, 65533 is
            // accepted as an additional claim.
            if (!label.IsText && label.IntegerValue is >= 1 and <= 8)
            {
                throw new ArgumentException(
                    "The claims with the keys one through eight are set from the typed members.",
                    nameof(parameters));
            }
        }

        // The check applies only when an expiration is set. Equal times are rejected too, so an
        // expiration equal to the issue time fails.
        if (parameters.ExpiresAt is { } expiresAt &&
            ((parameters.NotBefore is { } notBefore && expiresAt <= notBefore) ||
            (parameters.IssuedAt is { } issuedAt && expiresAt <= issuedAt)))
        {
            throw new ArgumentException(
                "The expiration time must be after the not-before time and the issued-at time.",
                nameof(parameters));
        }
    }
}
