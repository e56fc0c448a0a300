namespace PelroNo.Core.Discovery;

/// <summary>Printers this machine can register (enabled, non-virtual) plus what was skipped on this machine and why.</summary>
/// <param name="Registered">
/// Candidates this machine reports as registrable: enabled and non-virtual. The broker may
/// resolve any of these to taken-elsewhere instead (its own registration table is the source
/// of truth for free/taken).
/// </param>
/// <param name="Skipped">Printers on the system that are not candidates, each with the reason.</param>
public sealed record PrinterScan(
    IReadOnlyList<RegisteredPrinter> Registered,
    IReadOnlyList<SkippedPrinter> Skipped,
    string ListHash);
