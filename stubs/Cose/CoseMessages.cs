/*
 * Stand-in for the maker's WellaVia.Cose library, which no registry serves: the plain data types
 * that go into and come out of the serializer (credentials, recipients, options, parameters, the
 * message kinds and what inspecting, verifying or decrypting a message yields).
 */
using System.Security.Cryptography.X509Certificates;
using WellaVia.Cose.Algorithms;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cose;

/// <summary>The labels of the COSE header parameters.</summary>
public static class CoseHeaderLabels
{
    /// <summary>The 'alg' header parameter.</summary>
    public static CoseLabel Algorithm { get; } = new(1);
}

/// <summary>The kinds of COSE message, with their CBOR tags.</summary>
public enum CoseMessageType
{
    /// <summary>COSE_Sign1, tag 18.</summary>
    Sign1 = 18,

    /// <summary>COSE_Mac0, tag 17.</summary>
    Mac0 = 17,

    /// <summary>COSE_Encrypt0, tag 16.</summary>
    Encrypt0 = 16,

    /// <summary>COSE_Encrypt, tag 96.</summary>
    Encrypt = 96,
}

/// <summary>A key with the algorithm it protects a message with.</summary>
public sealed record CoseCredentials(SecretKey Key, CoseAlgorithm Algorithm);

/// <summary>The content algorithm and the recipients of a COSE_Encrypt message.</summary>
public sealed record CoseRecipients(CoseAlgorithm ContentAlgorithm, IReadOnlyList<CoseCredentials> Recipients);

/// <summary>The headers to write beside the algorithm and key id.</summary>
public sealed class CoseEncodingOptions
{
    /// <summary>More protected header parameters, such as 'typ'.</summary>
    public IReadOnlyDictionary<CoseLabel, CoseValue> ProtectedHeaders { get; init; } = new Dictionary<CoseLabel, CoseValue>();

    /// <summary>The certificates of the 'x5chain' header, leaf first.</summary>
    public IReadOnlyList<X509Certificate2>? CertificateHeaders { get; init; }
}

/// <summary>What a message says of itself before it is verified.</summary>
public sealed class CoseMessageInfo
{
    /// <summary>The kind of the message.</summary>
    public required CoseMessageType MessageType { get; init; }

    /// <summary>The protected header parameters.</summary>
    public required IReadOnlyDictionary<CoseLabel, CoseValue> ProtectedHeaders { get; init; }

    /// <summary>The 'kid' header parameter as text, or null.</summary>
    public string? KeyId { get; init; }
}

/// <summary>A message whose signature, tag or encryption has been checked.</summary>
public sealed class CoseVerifiedMessage
{
    /// <summary>The payload or the decrypted plaintext.</summary>
    public required ReadOnlyMemory<byte> Content { get; init; }

    /// <summary>The protected header parameters.</summary>
    public required IReadOnlyDictionary<CoseLabel, CoseValue> ProtectedHeaders { get; init; }
}

/// <summary>How a COSE_Sign1 or COSE_Mac0 message is verified.</summary>
public sealed class CoseVerificationParameters
{
    /// <summary>The accepted algorithms.</summary>
    public required IReadOnlyCollection<CoseAlgorithm> ValidAlgorithms { get; init; }

    /// <summary>The candidate keys; empty with a certificate chain policy.</summary>
    public required IReadOnlyCollection<SecretKey> Keys { get; init; }

    /// <summary>The accepted key distribution algorithms.</summary>
    public IReadOnlyCollection<CoseAlgorithm> ValidKeyDistributionAlgorithms { get; init; } = [];

    /// <summary>The external additional authenticated data.</summary>
    public ReadOnlyMemory<byte> ExternalAad { get; init; }

    /// <summary>The critical header parameters that the caller understands.</summary>
    public IReadOnlyCollection<CoseLabel> UnderstoodCriticalHeaders { get; init; } = [];

    /// <summary>The kind of an untagged message.</summary>
    public CoseMessageType? UntaggedMessageType { get; init; }

    /// <summary>Trusts the key of the 'x5chain' leaf when the chain builds to an anchor.</summary>
    public CoseCertificateChainPolicy? CertificateChainPolicy { get; init; }

    /// <summary>The allowed clock difference.</summary>
    public TimeSpan ClockSkew { get; init; }
}

/// <summary>How a COSE_Encrypt0 or COSE_Encrypt message is decrypted.</summary>
public sealed class CoseDecryptionParameters
{
    /// <summary>The accepted content encryption algorithms.</summary>
    public required IReadOnlyCollection<CoseAlgorithm> ValidAlgorithms { get; init; }

    /// <summary>The candidate keys.</summary>
    public required IReadOnlyCollection<SecretKey> Keys { get; init; }

    /// <summary>The accepted key distribution algorithms of the recipients.</summary>
    public IReadOnlyCollection<CoseAlgorithm> ValidKeyDistributionAlgorithms { get; init; } = [];

    /// <summary>The critical header parameters that the caller understands.</summary>
    public IReadOnlyCollection<CoseLabel> UnderstoodCriticalHeaders { get; init; } = [];

    /// <summary>The kind of an untagged message.</summary>
    public CoseMessageType? UntaggedMessageType { get; init; }

    /// <summary>The allowed clock difference.</summary>
    public TimeSpan ClockSkew { get; init; }
}

/// <summary>The trust anchors to which an 'x5chain' header must build.</summary>
public sealed class CoseCertificateChainPolicy
{
    /// <summary>The trusted root certificates.</summary>
    public required IReadOnlyCollection<X509Certificate2> TrustAnchors { get; init; }

    /// <summary>Throws when a policy is given that trusts nothing.</summary>
    public static void ThrowIfUnsafe(CoseCertificateChainPolicy? policy, string paramName)
    {
        if (policy is not null && (policy.TrustAnchors is null || policy.TrustAnchors.Count == 0))
        {
            throw new ArgumentException("A certificate chain policy must name at least one trust anchor.", paramName);
        }
    }
}
