/*
 * Stand-in for the maker's WellaVia.Cose library, which no registry serves: the exception that every
 * COSE rejection throws, carrying a stable failure code beside its message.
 */
namespace WellaVia.Cose;

/// <summary>
/// A COSE message, map or key was rejected.
/// </summary>
public class CoseException(string failureCode, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>The stable code of the failure, such as "invalid_signature".</summary>
    public string FailureCode { get; } = failureCode;
}
