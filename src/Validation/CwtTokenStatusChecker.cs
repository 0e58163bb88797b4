/*
 * Checks a token's status while it is validated. The 'status' claim names an index and the URI of
 * a status list; the status list token of that URI is fetched through the caller's callback, read
 * with the same validator and its own parameters, and the status at the index must be 0 (VALID).
 * A missing or malformed claim, a list that cannot be read and any other status fail the token.
 */
using System.Formats.Cbor;
using WellaVia.Cose;
using WellaVia.Cwt.StatusLists;
using WellaVia.Jose.StatusLists;

namespace WellaVia.Cwt.Validation;

/// <summary>
/// Checks the status of a token in its status list.
/// </summary>
internal static class CwtTokenStatusChecker
{
    /// <summary>
    /// Returns null when the status is VALID, else the failed result.
    /// </summary>
    public static async ValueTask<CwtValidationResult?> CheckAsync(
        ICwtValidator validator, CwtClaimsSet claims, CwtTokenStatusCheck check, CancellationToken cancellationToken)
    {
        // The 'status' claim.
        if (!claims.Claims.TryGetValue((CoseLabel)65535L, out var claim))
        {
            return CwtValidationResult.Fail("missing_claim", "The token has no 'status' claim.");
        }

        if (ReadReference(claim) is not var (index, uri))
        {
            return CwtValidationResult.Fail("invalid_claim", "The 'status' claim of the CWT has a form that is not allowed.");
        }

        StatusListToken statusListToken;
        try
        {
            var token = await check.ResolveStatusListTokenAsync(uri, cancellationToken).ConfigureAwait(false);
            statusListToken = await CwtStatusListTokenReader.ReadAsync(
                validator, token, uri, check.StatusListTokenParameters, check.MaxDecompressedSizeBytes, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (StatusListException exception)
        {
            return CwtValidationResult.Fail(exception.FailureCode, exception.Message);
        }

        var list = statusListToken.StatusList;
        if (index >= (uint)list.Count)
        {
            return CwtValidationResult.Fail("invalid_claim", "The 'status' claim points outside the status list.");
        }

        var status = list[(int)index];
        return status == 0
            ? null
            : CwtValidationResult.Fail("invalid_token_status", $"The status of the token is {status}, not VALID.");
    }

    /// <summary>
    /// Reads {"status_list": {"idx": uint, "uri": text}}; null when the claim has another form.
    /// </summary>
    private static (uint Index, string Uri)? ReadReference(CoseValue claim)
    {
        try
        {
            var reader = new CborReader(claim.EncodedValue, CborConformanceMode.Strict);
            (uint Index, string Uri)? reference = null;
            reader.ReadStartMap();
            while (reader.PeekState() != CborReaderState.EndMap)
            {
                if (reader.ReadTextString() != "status_list")
                {
                    reader.SkipValue();
                    continue;
                }

                uint? index = null;
                string? uri = null;
                reader.ReadStartMap();
                while (reader.PeekState() != CborReaderState.EndMap)
                {
                    switch (reader.ReadTextString())
                    {
                        case "idx":
                            index = reader.ReadUInt32();
                            break;
                        case "uri":
                            uri = reader.ReadTextString();
                            break;
                        default:
                            reader.SkipValue();
                            break;
                    }
                }

                reader.ReadEndMap();
                reference = index is { } i && !string.IsNullOrEmpty(uri) ? (i, uri) : null;
            }

            reader.ReadEndMap();
            return reader.BytesRemaining == 0 ? reference : null;
        }
        catch (Exception exception) when (exception is CborContentException or InvalidOperationException or OverflowException)
        {
            return null;
        }
    }
}
