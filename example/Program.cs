/*
 * Starts the library, issues an ES256 CWT and validates it, then prints the result and the claims.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cwt.Issuance;
using WellaVia.Cwt.Validation;
using WellaVia.Secrets.Keys;

// Builds the services once and signs a token with a new P-256 key, then checks it with that same
// key. The issuer and audience given at issuance must match the lists given to validation for the
// result to pass. The provider is disposed when the top-level statements end.
using var provider = new ServiceCollection().AddCwt().BuildServiceProvider();
var issuer = provider.GetRequiredService<ICwtIssuer>();
var validator = provider.GetRequiredService<ICwtValidator>();

// This one key signs the token here and, through ValidationKeys, verifies it below.
var key = new SecretKey("example-key", ECDsa.Create(ECCurve.NamedCurves.nistP256));
var token = await issuer.IssueAsync(new CwtIssuanceParameters
{
    Credentials = new CoseCredentials(key, CoseAlgorithm.ES256),
    Issuer = "https://issuer.example",
    Subject = "alice",
    Audiences = ["https://api.example"],
    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
}, CancellationToken.None);
Console.WriteLine($"CWT ({token.Length} bytes): {Convert.ToHexString(token)}");

// RequireExpirationTime fails a token without 'exp', so the ExpiresAt set above is needed.
// ValidAudiences must name the audience, because null accepts only tokens without one.
var result = await validator.ValidateAsync(token, new CwtValidationParameters
{
    ValidAlgorithms = [CoseAlgorithm.ES256],
    ValidIssuers = ["https://issuer.example"],
    ValidAudiences = ["https://api.example"],
    ValidationKeys = [key],
    RequireExpirationTime = true,
}, CancellationToken.None);

// A failed result carries FailureCode and FailureReason instead of claims.
Console.WriteLine(result.IsValid ? "valid" : $"invalid: {result.FailureCode} {result.FailureReason}");
if (result.IsValid)
{
    var claims = result.Claims;
    Console.WriteLine($"iss: {claims.Issuer}");
    Console.WriteLine($"sub: {claims.Subject}");
    Console.WriteLine($"aud: {string.Join(", ", claims.Audiences)}");
    // The issuer writes the current time as 'iat' because IssuedAt was left null, and the O format
    // prints it in round-trip form.
    Console.WriteLine($"iat: {claims.IssuedAt:O}");
    Console.WriteLine($"exp: {claims.ExpiresAt:O}");
}
