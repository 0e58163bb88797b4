/*
 * What the tests share: a provider started through AddCwt, the keys and the plainest issuance and
 * validation parameters, and a one-call issue of a signed token.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cwt.Issuance;
using WellaVia.Cwt.Validation;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Tests;

/// <summary>Starts the library and holds the test keys.</summary>
internal static class TestHost
{
    public const string Issuer = "https://issuer.example";

    public static SecretKey SigningKey { get; } = new("signing", ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static CoseCredentials Signing { get; } = new(SigningKey, CoseAlgorithm.ES256);

    /// <summary>A provider built by the start, with a meter factory when asked for.</summary>
    public static ServiceProvider Start(bool withMetrics = false)
    {
        var services = new ServiceCollection();
        if (withMetrics)
        {
            services.AddMetrics();
        }

        return services.AddCwt().BuildServiceProvider();
    }

    /// <summary>Signed with ES256 by <see cref="SigningKey"/>, from <see cref="Issuer"/>.</summary>
    public static CwtIssuanceParameters Signed(
        DateTimeOffset? issuedAt = null, DateTimeOffset? notBefore = null, DateTimeOffset? expiresAt = null,
        string? tokenType = null, IReadOnlyDictionary<CoseLabel, CoseValue>? additionalClaims = null) => new()
    {
        Credentials = Signing,
        Issuer = Issuer,
        IssuedAt = issuedAt,
        NotBefore = notBefore,
        ExpiresAt = expiresAt,
        TokenType = tokenType,
        AdditionalClaims = additionalClaims ?? new Dictionary<CoseLabel, CoseValue>(),
    };

    /// <summary>Accepts ES256 and HMAC from <see cref="Issuer"/> with the given keys.</summary>
    public static CwtValidationParameters Rules(params SecretKey[] keys) => new()
    {
        ValidAlgorithms = [CoseAlgorithm.ES256, CoseAlgorithm.HMAC256],
        ValidIssuers = [Issuer],
        ValidationKeys = keys,
    };

    public static async Task<byte[]> IssueAsync(this IServiceProvider provider, CwtIssuanceParameters parameters)
        => await provider.GetRequiredService<ICwtIssuer>().IssueAsync(parameters, CancellationToken.None);

    public static async Task<CwtValidationResult> ValidateAsync(
        this IServiceProvider provider, byte[] token, CwtValidationParameters parameters)
        => await provider.GetRequiredService<ICwtValidator>().ValidateAsync(token, parameters, CancellationToken.None);

    /// <summary>A root certificate authority and a leaf that it issued, with the leaf's key.</summary>
    public static (X509Certificate2 Root, X509Certificate2 Leaf, ECDsa LeafKey) CertificateChain()
    {
        var now = DateTimeOffset.UtcNow;
        var rootRequest = new CertificateRequest("CN=Test Root", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        var root = rootRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var leaf = new CertificateRequest("CN=Test Issuer", leafKey, HashAlgorithmName.SHA256)
            .Create(root, now.AddHours(-1), now.AddHours(1), [7]);
        return (root, leaf, leafKey);
    }
}
