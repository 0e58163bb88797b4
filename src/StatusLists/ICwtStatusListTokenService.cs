/*
 * The contract of status list tokens: issue one for a list, and read one back into its list.
 */
using WellaVia.Cwt.Validation;
using WellaVia.Jose.StatusLists;

namespace WellaVia.Cwt.StatusLists;

/// <summary>
/// Issues and reads status list tokens in CWT form.
/// </summary>
public interface ICwtStatusListTokenService
{
    /// <summary>Issues a status list token for the list.</summary>
    ValueTask<byte[]> IssueAsync(CwtStatusListTokenParameters parameters, CancellationToken cancellationToken);

    /// <summary>Validates a status list token for the URI and decompresses its list within the cap.</summary>
    ValueTask<StatusListToken> ReadAsync(
        ReadOnlyMemory<byte> token,
        string uri,
        CwtValidationParameters parameters,
        int maxDecompressedSizeBytes,
        CancellationToken cancellationToken);
}
