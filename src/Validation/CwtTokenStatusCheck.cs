/*
 * How a token's status is checked while it is validated: where the status list token of a URI
 * comes from, what that token is validated against and how large its list may grow.
 */
namespace WellaVia.Cwt.Validation;

/// <summary>
/// The check of a token's 'status' claim against its status list.
/// </summary>
public sealed class CwtTokenStatusCheck
{
    /// <summary>What the status list token is validated against.</summary>
    public required CwtValidationParameters StatusListTokenParameters { get; init; }

    /// <summary>Returns the status list token for the URI of the 'status' claim.</summary>
    public required Func<string, CancellationToken, ValueTask<ReadOnlyMemory<byte>>> ResolveStatusListTokenAsync { get; init; }

    /// <summary>The largest size, in bytes, that the decompressed list may have.</summary>
    public required int MaxDecompressedSizeBytes { get; init; }
}
