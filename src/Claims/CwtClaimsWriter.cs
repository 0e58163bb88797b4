/*
 * Builds the claim map from issuance parameters, adding each registered claim only when its
 * parameter is set. The exception is iat, which is always written and falls back to the supplied
 * time. Dates become whole Unix seconds, and the confirmation key is written as public-key bytes
 * wrapped in a {1: key} map. Additional claims are applied last.
 */
using WellaVia.Cose;
using WellaVia.Cose.Keys;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Claims;

/// <summary>
/// Internal helper that converts <see cref="Issuance.CwtIssuanceParameters"/>
/// into our <c>Dictionary&lt;CoseLabel, CoseValue&gt;</c> of RFC 8392 claims.
/// </summary>
internal static class CwtClaimsWriter
{
    /// <summary>
    /// Composes the claims for a CWT. The result is, in order, the registered
    /// iss/sub/aud/exp/nbf/iat/cti/cnf claims followed by any additional claims
    /// from the caller.
    /// </summary>
    public static Dictionary<CoseLabel, CoseValue> Build(
        Issuance.CwtIssuanceParameters parameters,
        DateTimeOffset now,
        ICoseSerializer serializer,
        ICoseKeyConverter keyConverter)
    {
        var claims = new Dictionary<CoseLabel, CoseValue>();

        if (parameters.Issuer is not null)
        {
            claims[(CoseLabel)1L] = CoseValue.FromTextString(parameters.Issuer);
        }

        if (parameters.Subject is not null)
        {
            claims[(CoseLabel)2L] = CoseValue.FromTextString(parameters.Subject);
        }

        // With no audiences the claim is left out, which the reader turns back into an empty list.
        if (parameters.Audiences.Count == 1)
        {
            // RFC 8392 also permits a bare string for a single audience.
            claims[CwtClaimLabels.Audience] = CoseValue.FromTextString(parameters.Audiences[0]);
        }
        else if (parameters.Audiences.Count > 1)
        {
            claims[CwtClaimLabels.Audience] = CoseValue.FromTextStrings(parameters.Audiences);
        }

        if (parameters.ExpiresAt is { } exp)
        {
            // The sub-second part is dropped, so 12:00:00.900 and 12:00:00 encode the same value.
            claims[(CoseLabel)4L] = CoseValue.FromInt64(exp.ToUnixTimeSeconds());
        }

        if (parameters.NotBefore is { } nbf)
        {
            claims[(CoseLabel)5L] = CoseValue.FromInt64(nbf.ToUnixTimeSeconds());
        }

        // The caller's clock supplies iat only when the parameters leave it unset.
        var iat = parameters.IssuedAt ?? now;
        claims[(CoseLabel)6L] = CoseValue.FromInt64(iat.ToUnixTimeSeconds());

        if (parameters.CwtId is { } id)
        {
            claims[(CoseLabel)7L] = CoseValue.FromByteString(id.Span);
        }

        if (parameters.ConfirmationKey is { } confirmationKey)
        {
            // Only the public part of the key is written.
            var keyBytes = keyConverter.WritePublicKey(confirmationKey);
            var keyMap = new Dictionary<CoseLabel, CoseValue>
                { [(CoseLabel)1L] = CoseValue.FromEncodedValue(keyBytes) };
            var encoded = serializer.EncodeMap(keyMap);
            claims[(CoseLabel)8L] = CoseValue.FromEncodedValue(encoded);
        }

        // These entries overwrite any registered claim with the same label, including iat and cnf.
        foreach (var (label, value) in parameters.AdditionalClaims)
        {
            claims[label] = value;
        }

        return claims;
    }
}
