/*
 * The start and telemetry: AddCwt wires the issuer and validator, and with AddMetrics an issue and
 * a validate each record their measurement and activity.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.DependencyInjection;

namespace WellaVia.Cwt.Tests;

public class StartTests
{
    [Fact]
    public async Task The_start_issues_and_validates_a_token()
    {
        // The plainest round trip: one ES256 token from TestHost.Signed, checked by TestHost.Rules
        // with the signing key alone.
        using var provider = TestHost.Start();
        var token = await provider.IssueAsync(TestHost.Signed(expiresAt: DateTimeOffset.UtcNow.AddMinutes(5)));

        var result = await provider.ValidateAsync(token, TestHost.Rules(TestHost.SigningKey));

        Assert.True(result.IsValid, result.FailureReason);
        Assert.Equal(TestHost.Issuer, result.Claims.Issuer);
    }

    [Fact]
    public async Task Issue_and_validate_record_measurements_and_activities()
    {
        using var provider = TestHost.Start(withMetrics: true);
        var factory = provider.GetRequiredService<IMeterFactory>();
        var measured = new List<(string Instrument, string? Outcome)>();
        var activities = new List<Activity>();
        using var meterListener = new MeterListener
        {
            InstrumentPublished = (instrument, listener) =>
            {
                // A MeterListener sees instruments from the whole process; matching Meter.Scope to
                // this provider's IMeterFactory keeps other tests' providers out of the exact list
                // asserted below.
                if (instrument.Meter.Name == CwtTelemetry.MeterName && instrument.Meter.Scope == factory)
                {
                    listener.EnableMeasurementEvents(instrument);
                }
            },
        };
        // Only double measurements reach this callback; Single throws unless a measurement carries
        // exactly one outcome tag, and the lock guards the list against callbacks on other
        // threads.
        meterListener.SetMeasurementEventCallback<double>((instrument, _, tags, _) =>
        {
            lock (measured)
            {
                measured.Add((instrument.Name, tags.ToArray().Single(tag => tag.Key == "wellavia.jose.outcome").Value as string));
            }
        });
        meterListener.Start();
        // This listener is not tied to the provider and may see other tests' activities, so the
        // assertions use Contains rather than an exact list; AllDataAndRecorded makes each
        // matching activity be created with its tags.
        using var activityListener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == CwtTelemetry.ActivitySourceName,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStopped = activity => { lock (activities) { activities.Add(activity); } },
        };
        ActivitySource.AddActivityListener(activityListener);

        var token = await provider.IssueAsync(TestHost.Signed());
        var result = await provider.ValidateAsync(token, TestHost.Rules(TestHost.SigningKey));

        Assert.True(result.IsValid, result.FailureReason);
        // Exact order and count: one issue duration, then one validate duration, both tagged
        // success.
        Assert.Equal([("wellavia.cwt.issue.duration", "success"), ("wellavia.cwt.validate.duration", "success")], measured);
        lock (activities)
        {
            Assert.Contains(activities, activity => activity.OperationName == "wellavia.cwt.issue"
                && (string?)activity.GetTagItem("wellavia.cose.algorithm") == "ES256");
            Assert.Contains(activities, activity => activity.OperationName == "wellavia.cwt.validate");
        }
    }
}
