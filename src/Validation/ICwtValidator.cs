/*
 * The contract of CWT validation: a token and the rules it must meet in, a result out.
 */
namespace WellaVia.Cwt.Validation;

/// <summary>
/// Validates CBOR Web Tokens.
/// </summary>
public interface ICwtValidator
{
    /// <summary>
    /// Decrypts and verifies the token and checks its claims; a rejection is a failed result.
    /// </summary>
    ValueTask<CwtValidationResult> ValidateAsync(
        ReadOnlyMemory<byte> token, CwtValidationParameters parameters, CancellationToken cancellationToken);
}
