/*
 * The start of the library: registers the issuer, the validator and the status list token service
 * with the COSE serializer, algorithm catalog, key converter, clock and metrics that they use.
 */
using System.Diagnostics.Metrics;
using Microsoft.Extensions.DependencyInjection.Extensions;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cose.Keys;
using WellaVia.Cwt.Issuance;
using WellaVia.Cwt.StatusLists;
using WellaVia.Cwt.Telemetry;
using WellaVia.Cwt.Validation;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers the CWT services.
/// </summary>
public static class CwtServiceCollectionExtensions
{
    /// <summary>
    /// Adds <see cref="ICwtIssuer"/>, <see cref="ICwtValidator"/> and
    /// <see cref="ICwtStatusListTokenService"/>; services already registered are kept.
    /// </summary>
    public static IServiceCollection AddCwt(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton(TimeProvider.System);
        // Metrics are recorded only when the host registers a meter factory, e.g. with AddMetrics().
        services.TryAddSingleton(provider => new CwtMetrics(provider.GetService<IMeterFactory>()));
        services.TryAddSingleton<ICoseAlgorithmCatalog, DefaultCoseAlgorithmCatalog>();
        services.TryAddSingleton<ICoseSerializer, DefaultCoseSerializer>();
        services.TryAddSingleton<ICoseKeyConverter, DefaultCoseKeyConverter>();
        services.TryAddSingleton<ICwtIssuer, DefaultCwtIssuer>();
        services.TryAddSingleton<ICwtValidator, DefaultCwtValidator>();
        services.TryAddSingleton<ICwtStatusListTokenService, DefaultCwtStatusListTokenService>();
        return services;
    }
}
