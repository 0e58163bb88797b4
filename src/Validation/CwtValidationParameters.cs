/*
 * What a CWT is validated against: the accepted algorithms, issuers and audiences, the keys or the
 * way to find them, the decryption keys, the lifetime rules, the required claims and headers, and
 * an optional check of the token's status.
 */
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Validation;

/// <summary>
/// The parameters of <see cref="ICwtValidator.ValidateAsync"/>.
/// </summary>
public sealed class CwtValidationParameters
{
    /// <summary>The accepted signature and MAC algorithms.</summary>
    public required IReadOnlyCollection<CoseAlgorithm> ValidAlgorithms { get; init; }

    /// <summary>The accepted issuers, compared ordinally.</summary>
    public required IReadOnlyCollection<string> ValidIssuers { get; init; }

    /// <summary>The accepted audiences; null accepts only tokens without an audience.</summary>
    public IReadOnlyCollection<string>? ValidAudiences { get; init; }

    /// <summary>The keys that verify the token.</summary>
    public IReadOnlyCollection<SecretKey>? ValidationKeys { get; init; }

    /// <summary>Finds the keys for a message when <see cref="ValidationKeys"/> is null.</summary>
    public Func<CoseMessageInfo, CancellationToken, ValueTask<IReadOnlyCollection<SecretKey>?>>? ResolveValidationKeysAsync { get; init; }

    /// <summary>Trusts the key of the 'x5chain' leaf when the chain builds to an anchor.</summary>
    public CoseCertificateChainPolicy? CertificateChainPolicy { get; init; }

    /// <summary>The allowed difference between the clocks of issuer and validator.</summary>
    public TimeSpan ClockSkew { get; init; }

    /// <summary>The longest accepted lifetime; setting it requires an expiration time.</summary>
    public TimeSpan? MaxLifetime { get; init; }

    /// <summary>Whether the 'nbf' claim is required.</summary>
    public bool RequireNotBefore { get; init; }

    /// <summary>Whether the 'iat' claim is required.</summary>
    public bool RequireIssuedAt { get; init; }

    /// <summary>Whether the 'exp' claim is required.</summary>
    public bool RequireExpirationTime { get; init; }

    /// <summary>Claims that must be present.</summary>
    public IReadOnlyCollection<CoseLabel> RequiredClaims { get; init; } = [];

    /// <summary>The keys that decrypt an encrypted token; null refuses encrypted tokens.</summary>
    public IReadOnlyCollection<SecretKey>? DecryptionKeys { get; init; }

    /// <summary>The accepted content encryption algorithms.</summary>
    public IReadOnlyCollection<CoseAlgorithm> ValidContentEncryptionAlgorithms { get; init; } = [];

    /// <summary>The accepted key distribution algorithms.</summary>
    public IReadOnlyCollection<CoseAlgorithm> ValidKeyDistributionAlgorithms { get; init; } = [];

    /// <summary>The critical header parameters that the caller understands.</summary>
    public IReadOnlyCollection<CoseLabel> UnderstoodCriticalHeaders { get; init; } = [];

    /// <summary>The kind of an untagged token.</summary>
    public CoseMessageType? UntaggedMessageType { get; init; }

    /// <summary>The external additional authenticated data.</summary>
    public ReadOnlyMemory<byte> ExternalAad { get; init; }

    /// <summary>The expected 'typ' protected header.</summary>
    public string? TokenType { get; init; }

    /// <summary>When set, the token's status is checked in its status list.</summary>
    public CwtTokenStatusCheck? TokenStatusCheck { get; init; }
}
