/*
 * Stand-in for the maker's WellaVia.Jose.StatusLists library, which no registry serves: the
 * exception that a status list or status list token is rejected with, carrying a failure code.
 */
namespace WellaVia.Jose.StatusLists;

/// <summary>A status list or status list token was rejected.</summary>
public class StatusListException(string message, Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>The stable code of the failure, such as "invalid_status_list".</summary>
    public string FailureCode { get; init; } = "invalid_status_list";
}
