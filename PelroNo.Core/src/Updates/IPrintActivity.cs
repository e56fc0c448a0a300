namespace PelroNo.Core.Updates;

/// <summary>
/// What the updater needs the print backend to say — and nothing else.
/// </summary>
public interface IPrintActivity
{
    /// <summary>Printing jobs currently in the local processing pipeline.</summary>
    int ActiveJobs { get; }

    /// <summary>When the last printing job reached its outcome — <c>null</c> until the first one.</summary>
    DateTimeOffset? LastActivityAt { get; }
}
