/*
 * Stand-in for the maker's WellaVia.Jose.StatusLists library, which no registry serves: a status
 * list token that has been read, and the rules of its time to live (a positive whole number of
 * seconds).
 */
namespace WellaVia.Jose.StatusLists;

/// <summary>A validated status list token.</summary>
public sealed class StatusListToken
{
    /// <summary>The issuer.</summary>
    public required string Issuer { get; init; }

    /// <summary>The URI of the status list.</summary>
    public required string Subject { get; init; }

    /// <summary>When the token was issued.</summary>
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>When the token expires, if it does.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>How long the token may be cached, if said.</summary>
    public TimeSpan? TimeToLive { get; init; }

    /// <summary>The statuses.</summary>
    public required TokenStatusList StatusList { get; init; }

    /// <summary>Converts a 'ttl' in seconds; false unless it is positive and fits a TimeSpan.</summary>
    public static bool TryGetTimeToLive(long seconds, out TimeSpan timeToLive)
    {
        var valid = seconds > 0 && seconds <= TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond;
        timeToLive = valid ? TimeSpan.FromSeconds(seconds) : default;
        return valid;
    }

    /// <summary>Whether a time to live is a positive whole number of seconds.</summary>
    public static bool IsValidTimeToLive(TimeSpan timeToLive)
        => timeToLive > TimeSpan.Zero && timeToLive.Ticks % TimeSpan.TicksPerSecond == 0;
}
