/*
 * Turns a status list CWT into a StatusListToken. The validator checks the token first. The claims
 * set must then name the list's URI as subject and carry an issuer, an issue time and the status
 * list claim. That claim is a CBOR map whose 'bits' and compressed 'lst' members are decompressed
 * under a size limit. Each rejection is a StatusListException with a failure code, so callers can
 * tell a wrong subject, missing claims, a lifetime error and a malformed list apart.
 */
using System.Formats.Cbor;
using WellaVia.Cose;
using WellaVia.Cwt.Validation;
using WellaVia.Jose.StatusLists;

namespace WellaVia.Cwt.StatusLists;

internal static class CwtStatusListTokenReader
{
    public static async ValueTask<StatusListToken> ReadAsync(
        ICwtValidator validator,
        ReadOnlyMemory<byte> token,
        string uri,
        CwtValidationParameters parameters,
        int maxDecompressedSizeBytes,
        CancellationToken cancellationToken)
    {
        var result = await validator.ValidateAsync(token, parameters, cancellationToken).ConfigureAwait(false);

        if (!result.IsValid)
        {
            // If validation failed because the caller canceled, cancellation is thrown rather than
            // a status list error.
            cancellationToken.ThrowIfCancellationRequested();
            throw new StatusListException(result.FailureReason)
            {
                FailureCode = result.FailureCode,
            };
        }

        var claims = result.Claims;

        // The comparison is ordinal, so a subject differing from the URI only in letter case is
        // rejected.
        if (claims.Subject is not { } subject ||
            !string.Equals(subject, uri, StringComparison.Ordinal))
        {
            throw new StatusListException(
                "The 'sub' claim of the status list token is not the URI of the status list.")
            {
                FailureCode = "invalid_subject",
            };
        }

        if (claims.Issuer is not { } issuer)
        {
            throw new StatusListException("The status list token has no 'iss' claim.")
            {
                FailureCode = "missing_claim",
            };
        }

        // A missing issue time is reported as a lifetime error, not as a missing claim.
        var issuedAt = claims.IssuedAt ?? throw new StatusListException(
            "The status list token has no 'iat' claim.")
        {
            FailureCode = "invalid_lifetime",
        };

        // The 'status_list' claim.
        if (!claims.Claims.TryGetValue((CoseLabel)65533L, out var claim))
        {
            throw new StatusListException("The status list token has no 'status_list' claim.")
            {
                FailureCode = "missing_claim",
            };
        }

        // The time to live is checked before the list is decompressed, so a bad 'ttl' is reported
        // even when the list is also malformed.
        var timeToLive = ReadTimeToLive(claims);
        var statusList = DecodeStatusList(claim, maxDecompressedSizeBytes);

        return new StatusListToken
        {
            Issuer = issuer,
            Subject = subject,
            IssuedAt = issuedAt,
            ExpiresAt = claims.ExpiresAt,
            TimeToLive = timeToLive,
            StatusList = statusList,
        };
    }

    private static TimeSpan? ReadTimeToLive(CwtClaimsSet claims)
    {
        // The 'ttl' claim.
        if (!claims.Claims.TryGetValue((CoseLabel)65534L, out var claim))
        {
            return null;
        }

        // An absent 'ttl' gives null, but a present one that is not an integer, or that
        // TryGetTimeToLive rejects, fails the whole token.
        if (!claim.TryGetInt64(out var seconds) ||
            !StatusListToken.TryGetTimeToLive(seconds, out var time))
        {
            throw new StatusListException("The 'ttl' claim of the status list token is not valid.")
            {
                FailureCode = "invalid_claim",
            };
        }

        return time;
    }

    private static TokenStatusList DecodeStatusList(CoseValue claim, int maxDecompressedSizeBytes)
    {
        int? bits = null;
        ReadOnlyMemory<byte>? compressed = null;

        try
        {
            // Strict mode makes the reader reject duplicate map keys, so 'bits' or 'lst' cannot
            // appear twice.
            var reader = new CborReader(claim.EncodedValue, CborConformanceMode.Strict);
            reader.ReadStartMap();

            while (reader.PeekState() != CborReaderState.EndMap)
            {
                if (reader.PeekState() != CborReaderState.TextString)
                {
                    throw new InvalidOperationException("A member name of the status list is not text.");
                }

                switch (reader.ReadTextString())
                {
                    case "bits":
                        // A value outside the Int32 range throws OverflowException, which is
                        // wrapped below.
                        bits = reader.ReadInt32();
                        break;

                    case "lst":
                        // An indefinite-length byte string throws InvalidOperationException here
                        // and is wrapped as an invalid status list.
                        compressed = reader.ReadDefiniteLengthByteString();
                        break;

                    default:
                        reader.SkipValue();
                        break;
                }
            }

            reader.ReadEndMap();

            // Bytes after the map mean the claim holds more than one CBOR item, which is refused.
            if (reader.BytesRemaining != 0)
            {
                throw new InvalidOperationException("The status list has trailing data.");
            }
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException or OverflowException)
        {
            throw new StatusListException("The 'status_list' claim is not a valid status list.", ex)
            {
                FailureCode = "invalid_status_list",
            };
        }

        // Both members are required, and decompression is capped at maxDecompressedSizeBytes.
        return bits is { } && compressed is { } list
            ? TokenStatusList.Decompress(bits.Value, list.Span, maxDecompressedSizeBytes)
            : throw new StatusListException("The 'status_list' claim has no 'bits' or no 'lst' member.")
            {
                FailureCode = "invalid_status_list",
            };
    }
}
