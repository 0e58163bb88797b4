/*
 * The outcome of a validation: either the claims with the verified message and the decryption
 * layer, or a failure code with its reason.
 */
using System.Diagnostics.CodeAnalysis;
using WellaVia.Cose;

namespace WellaVia.Cwt.Validation;

/// <summary>
/// The result of <see cref="ICwtValidator.ValidateAsync"/>.
/// </summary>
public sealed class CwtValidationResult
{
    private CwtValidationResult()
    {
    }

    /// <summary>Whether the token is valid.</summary>
    [MemberNotNullWhen(true, nameof(Claims), nameof(Message))]
    [MemberNotNullWhen(false, nameof(FailureCode), nameof(FailureReason))]
    public bool IsValid { get; private init; }

    /// <summary>The code of the rejection, such as "expired".</summary>
    public string? FailureCode { get; private init; }

    /// <summary>Why the token was rejected.</summary>
    public string? FailureReason { get; private init; }

    /// <summary>The claims of a valid token.</summary>
    public CwtClaimsSet? Claims { get; private init; }

    /// <summary>The verified message of a valid token.</summary>
    public CoseVerifiedMessage? Message { get; private init; }

    /// <summary>The decrypted layer of an encrypted token, else null.</summary>
    public CoseVerifiedMessage? Decryption { get; private init; }

    /// <summary>A rejection.</summary>
    public static CwtValidationResult Fail(string failureCode, string failureReason)
        => new() { FailureCode = failureCode, FailureReason = failureReason };

    /// <summary>A valid token.</summary>
    public static CwtValidationResult Success(CwtClaimsSet claims, CoseVerifiedMessage message, CoseVerifiedMessage? decryption)
        => new() { IsValid = true, Claims = claims, Message = message, Decryption = decryption };
}
