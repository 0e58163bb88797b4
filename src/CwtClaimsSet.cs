/*
 * The claims of a validated CWT: the whole decoded map beside the registered claims read from it.
 */
using WellaVia.Cose;

namespace WellaVia.Cwt;

/// <summary>
/// The claims set of a CWT (RFC 8392 section 3).
/// </summary>
public sealed class CwtClaimsSet
{
    /// <summary>Every claim of the token, as decoded.</summary>
    public required IReadOnlyDictionary<CoseLabel, CoseValue> Claims { get; init; }

    /// <summary>The 'iss' claim.</summary>
    public string? Issuer { get; init; }

    /// <summary>The 'sub' claim.</summary>
    public string? Subject { get; init; }

    /// <summary>The 'aud' claim; empty when absent.</summary>
    public IReadOnlyList<string> Audiences { get; init; } = [];

    /// <summary>The 'exp' claim.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The 'nbf' claim.</summary>
    public DateTimeOffset? NotBefore { get; init; }

    /// <summary>The 'iat' claim.</summary>
    public DateTimeOffset? IssuedAt { get; init; }

    /// <summary>The 'cti' claim.</summary>
    public ReadOnlyMemory<byte>? CwtId { get; init; }

    /// <summary>The encoded COSE_Key of the 'cnf' claim.</summary>
    public ReadOnlyMemory<byte>? ConfirmationKey { get; init; }
}
