/*
 * The contract of CWT issuance: parameters in, the encoded token out.
 */
namespace WellaVia.Cwt.Issuance;

/// <summary>
/// Issues CBOR Web Tokens.
/// </summary>
public interface ICwtIssuer
{
    /// <summary>
    /// Builds the claims from the parameters, protects them and returns the encoded CWT.
    /// </summary>
    ValueTask<byte[]> IssueAsync(CwtIssuanceParameters parameters, CancellationToken cancellationToken);
}
