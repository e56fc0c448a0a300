using PelroNo.Core.Discovery;

namespace PelroNo.Core.Jobs;

/// <summary>
/// The print-time target a queue resolved to. Language and paper are the
/// profile's *current* values, resolved from the persisted selection: a profile
/// change is picked up per job with no restart. <paramref name="Paper"/> is
/// what the job prescribes, so the backend sizes the page from it rather than
/// from its own default.
/// </summary>
public sealed record PrintTarget(
    string Id,
    string QueueName,
    PrinterLanguage Language,
    string? Paper = null);

/// <summary>What the executor found while resolving an outcome.</summary>
public sealed class PrintBackendException(
        PrintBackendError error,
        string message,
        Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Without an error kind, the parameterless form reports Other with a generic message, so a
    /// catch that switches on Error still has a value to match.
    /// </summary>
    public PrintBackendException() : this(PrintBackendError.Other, "Print backend error.")
    {
    }

    /// <summary>
    /// Message-only and message-plus-inner forms also classify as Other; pass a PrintBackendError
    /// explicitly when the caller knows the cause.
    /// </summary>
    public PrintBackendException(string message) : this(PrintBackendError.Other, message)
    {
    }

    public PrintBackendException(string message, Exception inner)
        : this(PrintBackendError.Other, message, inner)
    {
    }

    /// <summary>
    /// Set once from the primary constructor, so every constructor path fixes the kind at
    /// construction.
    /// </summary>
    public PrintBackendError Error { get; } = error;
}
