/*
 * Stand-in for the maker's WellaVia.Jose.Time library, which no registry serves: reads the clock at
 * the precision of a NumericDate.
 */
namespace WellaVia.Jose.Time;

/// <summary>Clock readings at the precision of NumericDate.</summary>
public static class TimeProviderExtensions
{
    /// <summary>The UTC now in ticks, cut to whole seconds.</summary>
    public static long GetTimestampWithPrecisionInSeconds(this TimeProvider timeProvider)
    {
        var ticks = timeProvider.GetUtcNow().UtcTicks;
        return ticks - (ticks % TimeSpan.TicksPerSecond);
    }
}
