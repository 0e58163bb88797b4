/*
 * Turns a decoded claim map into a claims set by reading each registered label from 1 to 8 with
 * its own helper. Each helper returns null, or an empty list for audiences, when its label is
 * absent, and throws an "invalid_claim" exception naming the claim when the label is present in
 * the wrong form. The original map is kept whole beside the typed values. The confirmation claim
 * needs the serializer to decode its nested map, and it yields the encoded inner key rather than a
 * parsed key.
 */
using WellaVia.Cose;
using WellaVia.Cose.Keys;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Claims;

/// <summary>
/// Internal helper that converts a map of decoded <see cref="CoseValue"/> instances
/// into a structured <see cref="CwtClaimsSet"/>. It contains the type and value
/// checks of RFC 8392 § 3 and throws a <see cref="CoseException"/> with a stable
/// code when a claim has a form that is not allowed.
/// </summary>
internal static class CwtClaimsReader
{
    /// <summary>
    /// Only builds the exception, so each caller throws it. All of this class's failures share the
    /// code "invalid_claim", and only the claim name in the message differs.
    /// </summary>
    private static CoseException Invalid(string claim) =>
        new("invalid_claim", "The '" + claim + "' claim of the CWT has a form that is not allowed.");

    /// <summary>
    /// Object initializers run in order, so when several claims are malformed, the first one in the
    /// order iss, sub, aud, exp, nbf, iat, cti, cnf decides which error is thrown.
    /// </summary>
    public static CwtClaimsSet Read(IReadOnlyDictionary<CoseLabel, CoseValue> claims, ICoseSerializer serializer) =>
        new()
        {
            Claims = claims,
            Issuer = ReadText(claims, 1L, "iss"),
            Subject = ReadText(claims, 2L, "sub"),
            Audiences = ReadAudiences(claims),
            ExpiresAt = ReadNumericDate(claims, 4L, "exp"),
            NotBefore = ReadNumericDate(claims, 5L, "nbf"),
            IssuedAt = ReadNumericDate(claims, 6L, "iat"),
            CwtId = ReadCwtId(claims),
            ConfirmationKey = ReadConfirmationKey(claims, serializer)
        };

    private static string? ReadText(IReadOnlyDictionary<CoseLabel, CoseValue> claims, long key, string name)
    {
        if (!claims.TryGetValue((CoseLabel)key, out var value))
        {
            return null;
        }

        // A present claim that is not a text string is an error, not a missing value.
        if (!value.TryGetTextString(out var text))
        {
            throw Invalid(name);
        }

        return text;
    }

    private static List<string> ReadAudiences(IReadOnlyDictionary<CoseLabel, CoseValue> claims)
    {
        if (!claims.TryGetValue(CwtClaimLabels.Audience, out var value))
        {
            // Absence gives an empty list rather than null, so callers can enumerate without a
            // null check.
            return [];
        }

        if (value.TryGetTextString(out var single))
        {
            // Single audience: wrap it in a list.
            return new List<string>(1) { single };
        }

        // An empty array is rejected, so an empty result can only mean the claim was absent. For
        // example, aud = "a" gives ["a"], aud = [] throws, and aud = ["a", 3] throws on the 3.
        if (!value.TryGetArray(out var array) || array.Count == 0)
        {
            throw Invalid("aud");
        }

        // Capacity is known (array.Count).
        var audiences = new List<string>(array.Count);
        foreach (var audience in array)
        {
            if (!audience.TryGetTextString(out var text))
            {
                throw Invalid("aud");
            }

            audiences.Add(text);
        }
        return audiences;
    }

    private static DateTimeOffset? ReadNumericDate(
        IReadOnlyDictionary<CoseLabel, CoseValue> claims, long key, string name)
    {
        if (!claims.TryGetValue((CoseLabel)key, out var value))
        {
            return null;
        }

        // NumericDate is either an integer or optionally a floating-point seconds
        // value accepted by RFC 8392.
        if (value.TryGetInt64(out var seconds) &&
            Jose.Json.DateCoercion.TryFromNumericDate(seconds, out var date))
        {
            return date;
        }

        // This is reached when the value is not an integer or its integer date was rejected.
        if (value.TryGetDouble(out var fractionalSeconds) &&
            Jose.Json.DateCoercion.TryFromNumericDate(fractionalSeconds, out date))
        {
            return date;
        }

        // Text, byte strings or numbers that the date conversion refuses all end here.
        throw Invalid(name);
    }

    private static ReadOnlyMemory<byte>? ReadCwtId(IReadOnlyDictionary<CoseLabel, CoseValue> claims)
    {
        if (!claims.TryGetValue((CoseLabel)7L, out var value))
        {
            return null;
        }

        if (!value.TryGetByteString(out var id))
        {
            throw Invalid("cti");
        }

        return id;
    }

    private static ReadOnlyMemory<byte>? ReadConfirmationKey(
        IReadOnlyDictionary<CoseLabel, CoseValue> claims, ICoseSerializer serializer)
    {
        if (!claims.TryGetValue((CoseLabel)8L, out var value))
        {
            return null;
        }

        // Claim 8 must be a CBOR map; a COSE_Key is taken from its member 1
        // (cnf = {1: COSE_Key}).
        if (!value.IsMap)
        {
            throw Invalid("cnf");
        }

        IReadOnlyDictionary<CoseLabel, CoseValue> map;
        try
        {
            // Decoding failures are rethrown under the same claim code, so callers see one error
            // kind for a bad cnf.
            map = serializer.DecodeMap(value.EncodedValue);
        }
        catch (CoseException)
        {
            throw Invalid("cnf");
        }

        // A map without member 1 is accepted and treated like an absent claim, even if it has
        // other members.
        if (!map.TryGetValue((CoseLabel)1L, out var coseKey))
        {
            // No COSE_Key member: there is no confirmation key to return.
            return null;
        }

        if (!coseKey.IsMap)
        {
            throw Invalid("cnf");
        }

        // Returns the raw encoded key map, and it is not parsed into a key here.
        return coseKey.EncodedValue;
    }
}
