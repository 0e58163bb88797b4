namespace WellaVia.Cwt;

/// <summary>
/// The shared telemetry identity of the whole CWT family — one meter name and one activity
/// source.
/// </summary>
public static class CwtTelemetry
{
    /// <summary>The meter name shared by the whole family.</summary>
    public const string MeterName = "WellaVia.Cwt";

    /// <summary>The activity-source name shared by the whole family.</summary>
    public const string ActivitySourceName = "WellaVia.Cwt";
}
