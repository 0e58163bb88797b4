/*
 * What a CWT is issued with: the credentials that sign or MAC it, the optional encryption layer,
 * the registered claims, any additional claims and the headers of the message.
 */
using System.Security.Cryptography.X509Certificates;
using WellaVia.Cose;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Issuance;

/// <summary>
/// The parameters of <see cref="ICwtIssuer.IssueAsync"/>.
/// </summary>
public sealed class CwtIssuanceParameters
{
    /// <summary>The key and signature or MAC algorithm that protect the claims.</summary>
    public required CoseCredentials Credentials { get; init; }

    /// <summary>When set, the message is wrapped in COSE_Encrypt0 with these credentials.</summary>
    public CoseCredentials? EncryptionCredentials { get; init; }

    /// <summary>When set, the message is wrapped in COSE_Encrypt for these recipients.</summary>
    public CoseRecipients? EncryptionRecipients { get; init; }

    /// <summary>The 'iss' claim.</summary>
    public string? Issuer { get; init; }

    /// <summary>The 'sub' claim.</summary>
    public string? Subject { get; init; }

    /// <summary>The 'aud' claim; one audience is written as text, several as an array.</summary>
    public IReadOnlyList<string> Audiences { get; init; } = [];

    /// <summary>The 'exp' claim.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The 'nbf' claim.</summary>
    public DateTimeOffset? NotBefore { get; init; }

    /// <summary>The 'iat' claim; the current time when null.</summary>
    public DateTimeOffset? IssuedAt { get; init; }

    /// <summary>The 'cti' claim.</summary>
    public ReadOnlyMemory<byte>? CwtId { get; init; }

    /// <summary>The key whose public part is written in the 'cnf' claim.</summary>
    public SecretKey? ConfirmationKey { get; init; }

    /// <summary>Claims other than the registered ones, written last.</summary>
    public IReadOnlyDictionary<CoseLabel, CoseValue> AdditionalClaims { get; init; } = new Dictionary<CoseLabel, CoseValue>();

    /// <summary>The 'typ' protected header.</summary>
    public string? TokenType { get; init; }

    /// <summary>The certificates of the 'x5chain' header, leaf first.</summary>
    public IReadOnlyList<X509Certificate2>? CertificateHeaders { get; init; }

    /// <summary>Whether the token starts with the CWT tag 61.</summary>
    public bool WriteCwtTag { get; init; }
}
