/*
 * What a status list token is issued with: the credentials, the issuer, the URI of the list as its
 * subject, the list itself and its times.
 */
using WellaVia.Cose;
using WellaVia.Jose.StatusLists;

namespace WellaVia.Cwt.StatusLists;

/// <summary>
/// The parameters of <see cref="ICwtStatusListTokenService.IssueAsync"/>.
/// </summary>
public sealed class CwtStatusListTokenParameters
{
    /// <summary>The key and signature or MAC algorithm that protect the token.</summary>
    public required CoseCredentials Credentials { get; init; }

    /// <summary>The 'iss' claim.</summary>
    public required string Issuer { get; init; }

    /// <summary>The URI of the status list, written as the 'sub' claim.</summary>
    public required string Uri { get; init; }

    /// <summary>The statuses.</summary>
    public required TokenStatusList StatusList { get; init; }

    /// <summary>The 'ttl' claim: how long the token may be cached, in whole seconds.</summary>
    public TimeSpan? TimeToLive { get; init; }

    /// <summary>The 'iat' claim; the current time when null.</summary>
    public DateTimeOffset? IssuedAt { get; init; }

    /// <summary>The 'exp' claim.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}
