/*
 * Opens a measurement for one kind of operation. It starts an internal activity under the span
 * name, tags it with the algorithm, and stamps the start time. It then hands these, with the
 * histogram, to a CwtOperationMeasurement that records the outcome.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace WellaVia.Cwt.Telemetry;

internal sealed class CwtOperationRecorder(Histogram<double> histogram, string spanName)
{
    private Histogram<double> Histogram { get; } = histogram;

    private string SpanName { get; } = spanName;

    /// <summary>
    /// Callers check this first, so that no measurement is made when neither the histogram nor the
    /// activity source has listeners.
    /// </summary>
    public bool IsEnabled => Histogram is { Enabled: true } || CwtMetrics.ActivitySource.HasListeners();

    public CwtOperationMeasurement Start(string algorithm)
    {
        // The activity is null when nothing listens to the source; the measurement then records
        // only the metric.
        var activity = CwtMetrics.ActivitySource.StartActivity(SpanName, ActivityKind.Internal);

        if (activity is { IsAllDataRequested: true })
        {
            activity.SetTag(CwtMetrics.AlgorithmAttribute, algorithm);
        }

        return new CwtOperationMeasurement
        {
            Histogram = Histogram,
            Activity = activity,
            Algorithm = algorithm,
            StartTimestamp = Stopwatch.GetTimestamp(),
        };
    }
}
