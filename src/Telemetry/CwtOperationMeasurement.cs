/*
 * Finishes one timed operation. A value built when the operation starts carries the histogram, an
 * optional activity, the algorithm tag and a stopwatch timestamp. Exactly one of the Record
 * methods is meant to end it, because ending it disposes the activity. Each outcome is set as tags
 * on the activity and recorded as a duration in seconds on the histogram.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using WellaVia.Cwt.Validation;

namespace WellaVia.Cwt.Telemetry;

internal readonly record struct CwtOperationMeasurement
{
    public Histogram<double> Histogram { get; init; }

    public Activity? Activity { get; init; }

    public required string Algorithm { get; init; }

    public long StartTimestamp { get; init; }

    public void RecordSuccess() => Record(CwtMetrics.Success, null);

    public void RecordFailure(string failureCode) => Record(CwtMetrics.Failure, failureCode);

    public void RecordException(Exception exception, string? failureCode, CancellationToken cancellationToken)
    {
        var errorType = exception.GetType().FullName ?? CwtMetrics.Other;

        // The outcome is canceled only when this call's own token asked for cancellation; an
        // OperationCanceledException with an untouched token counts as a failure.
        if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
        {
            Record(CwtMetrics.Canceled, errorType);
        }
        else
        {
            // A failure code found by the caller takes precedence over the exception's type name.
            Record(CwtMetrics.Failure, failureCode ?? errorType);
        }
    }

    private void Record(string outcome, string? errorType)
    {
        if (Activity is { } activity)
        {
            if (activity.IsAllDataRequested)
            {
                activity.SetTag(CwtMetrics.OutcomeAttribute, outcome);

                if (errorType is not null)
                {
                    activity.SetTag(CwtMetrics.ErrorTypeAttribute, errorType);
                }
            }

            // The error status is set even when the activity does not request all data, so
            // sampled-out spans are still marked as failed.
            if (errorType is not null)
            {
                activity.SetStatus(ActivityStatusCode.Error);
            }

            activity.Dispose();
        }

        // With no enabled histogram, only the activity is finished and no duration is taken.
        if (Histogram is not { Enabled: true } histogram)
        {
            return;
        }

        var tags = new TagList
        {
            { CwtMetrics.AlgorithmAttribute, Algorithm },
            { CwtMetrics.OutcomeAttribute, outcome },
        };

        if (errorType is not null)
        {
            tags.Add(CwtMetrics.ErrorTypeAttribute, errorType);
        }

        // This is the elapsed time since Start stamped the timestamp; for example, 0.25 seconds is
        // recorded as 0.25.
        var duration = Stopwatch.GetElapsedTime(StartTimestamp);
        histogram.Record(duration.TotalSeconds, in tags);
    }
}
