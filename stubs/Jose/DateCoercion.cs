/*
 * Stand-in for the maker's WellaVia.Jose.Json library, which no registry serves: turns NumericDate
 * seconds into a DateTimeOffset.
 */
namespace WellaVia.Jose.Json;

/// <summary>Conversions of NumericDate values (seconds since the Unix epoch).</summary>
public static class DateCoercion
{
    private static readonly long MinSeconds = DateTimeOffset.MinValue.ToUnixTimeSeconds();
    private static readonly long MaxSeconds = DateTimeOffset.MaxValue.ToUnixTimeSeconds();

    /// <summary>Converts whole seconds; false outside the range of DateTimeOffset.</summary>
    public static bool TryFromNumericDate(long seconds, out DateTimeOffset date)
    {
        var inRange = seconds >= MinSeconds && seconds <= MaxSeconds;
        date = inRange ? DateTimeOffset.FromUnixTimeSeconds(seconds) : default;
        return inRange;
    }

    /// <summary>Converts fractional seconds; false for NaN, infinity or outside the range.</summary>
    public static bool TryFromNumericDate(double seconds, out DateTimeOffset date)
    {
        var inRange = double.IsFinite(seconds) && seconds >= MinSeconds && seconds <= MaxSeconds;
        date = inRange ? DateTimeOffset.UnixEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond)) : default;
        return inRange;
    }
}
