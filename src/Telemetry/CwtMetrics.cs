/*
 * Provides one duration recorder for issuance and one for validation, each backed by a histogram
 * in seconds named after its span with ".duration". Helper methods turn exceptions into failure
 * codes and algorithm headers into tag values. Any algorithm not found in the catalog maps to
 * "_OTHER", which bounds the set of tag values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;

namespace WellaVia.Cwt.Telemetry;

/// <summary>
///     The metrics and activities of CWT issuance and validation.
/// </summary>
internal sealed class CwtMetrics
{
    public const string AlgorithmAttribute = "wellavia.cose.algorithm";

    public const string OutcomeAttribute = "wellavia.jose.outcome";

    public const string ErrorTypeAttribute = "error.type";

    public const string Success = "success";
    public const string Failure = "failure";
    public const string Canceled = "canceled";
    public const string Other = "_OTHER";

    /// <summary>
    /// The values are seconds, matching the histogram unit "s".
    /// </summary>
    private static InstrumentAdvice<double> DurationAdvice { get; } = new()
    {
        //
        // The boundaries reach from a tenth of a millisecond to ten seconds.
        //
        HistogramBucketBoundaries =
        [
            0.0001, 0.00025, 0.0005, 0.001, 0.0025, 0.005, 0.01, 0.025, 0.05, 0.1, 0.25, 0.5, 1, 2.5, 5, 10
        ]
    };

    public static ActivitySource ActivitySource { get; } = new(CwtTelemetry.ActivitySourceName);

    public CwtMetrics(IMeterFactory? meterFactory)
    {
        // Without a meter factory, the meter is null, and so is each recorder's histogram.
        var meter = meterFactory?.Create(CwtTelemetry.MeterName);

        Issue = CreateRecorder(meter, "wellavia.cwt.issue", "The duration of a CWT issuance.");
        Validate = CreateRecorder(meter, "wellavia.cwt.validate", "The duration of a CWT validation.");
    }

    public CwtOperationRecorder Issue { get; }

    public CwtOperationRecorder Validate { get; }

    public static string? GetFailureCode(Exception exception)
        => exception is CoseException coseException
            ? coseException.FailureCode
            : null;

    /// <summary>
    /// A missing identifier, or one the catalog does not know, yields Other.
    /// </summary>
    public static string GetAlgorithmTag(ICoseAlgorithmCatalog catalog, int? identifier)
        => identifier is { } value && catalog.TryGet(value, out var binding)
            ? binding.Algorithm.Name
            : Other;

    public static string GetHeaderAlgorithmTag(
        ICoseAlgorithmCatalog catalog, IReadOnlyDictionary<CoseLabel, CoseValue> protectedHeaders)
    {
        // A non-integer value or an integer outside the int range counts as missing, so 2^31
        // yields Other.
        int? identifier = protectedHeaders.TryGetValue(CoseHeaderLabels.Algorithm, out var value)
            && value.TryGetInt64(out var number) && number is >= int.MinValue and <= int.MaxValue
                ? (int)number
                : null;

        return GetAlgorithmTag(catalog, identifier);
    }

    private static CwtOperationRecorder CreateRecorder(Meter? meter, string spanName, string description)
        => new(meter?.CreateHistogram<double>(spanName + ".duration", "s", description, advice: DurationAdvice), spanName);
}
