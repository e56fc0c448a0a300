namespace PelroNo.Core.Jobs;

/// <summary>What the local processing of the job was.</summary>
public enum JobOutcome
{
    /// <summary>Job done — the note goes to the server with status <c>printed</c>.</summary>
    Printed,

    /// <summary>Could not run: zero printers, bad payload, the printer driver said no.</summary>
    Failed,

    /// <summary>This job is already handled on the device; nothing is printed again.</summary>
    Duplicate
}
