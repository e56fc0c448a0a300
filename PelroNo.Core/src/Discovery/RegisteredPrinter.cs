namespace PelroNo.Core.Discovery;

/// <summary>
/// A candidate printer this machine can register as: enabled and non-virtual, but where the
/// registration state — free, taken or variable — is resolved SERVER-SIDE only. The broker
/// probes each distinct raw port once with its own backend client and assigns
/// <see cref="PrinterState"/>; a registered printer here is not necessarily one this machine
/// can register now (e.g. the broker found it already registered elsewhere).
/// </summary>
/// <param name="Id">Shared identity, see <see cref="PrinterIdentity"/>. Stable across USB/IP repointing.</param>
/// <param name="SuggestedLanguage">Wire-protocol hint (WSD/IPP default language) only — not a backend type.</param>
/// <param name="ManuallyAdded">The user added this printer explicitly (Add another / Selection Setup).</param>
/// <param name="State">Registration state resolved server-side from the reported list.</param>
public sealed record RegisteredPrinter(
    string Id,
    PrinterInfo Info,
    PrinterLanguage SuggestedLanguage,
    PrinterState State,
    bool ManuallyAdded = false);

/// <summary>
/// A printer present on the system that is NOT in <see cref="PrinterScan.Registered"/>, with a
/// concrete client-side reason it isn't registrable. Virtual printers (XPS, Fax, OneNote, PDF) are
/// the only remaining client-side skip — they're platform built-ins a service can't install.
/// </summary>
public sealed record SkippedPrinter(string Id, PrinterInfo Info, SkipReason Reason, string? DuplicateOf = null);
