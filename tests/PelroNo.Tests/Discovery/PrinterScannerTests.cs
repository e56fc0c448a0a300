/*
 * Checks printer discovery. PrinterScanner runs each PrinterInfo through a PrinterFilter,
 * registers what passes with a suggested language, and lists the rest as skipped with a reason.
 * Queues sharing a port are reduced to one: ScanOptions preferred ids decide first, then the
 * Windows default flag. Ids in ManuallyAddedIds come out registered with ManuallyAdded set. The
 * scan also produces a list hash that ignores input order. PrinterIdentity derives ids from the
 * queue name alone, ignoring case and port.
 */
using PelroNo.Core.Discovery;

namespace PelroNo.Tests.Discovery;

public sealed class PrinterScannerTests
{
    // As Program.cs wires it: the default rules (no printer-filter.json) behind the filter.
    private static readonly PrinterScanner Scanner = new(new PrinterFilter(PrinterFilterRules.Default));

    /// <summary>
    /// Six queues: a print-to-PDF writer, a fax, two on port USB001, one listed as manually added,
    /// and one label printer; each scan test expects three registered and three skipped.
    /// </summary>
    private static readonly PrinterInfo[] Printers =
    [
        new("Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF"),
        new("Biuro", "USB002", "Brother MFC-L2700", PrinterInfo.FaxAttribute),
        new("HP LaserJet", "USB001", "HP Universal Printing PCL 6"),
        new("HP LaserJet (Copy 1)", "USB001", "HP Universal Printing PCL 6", IsDefault: true),
        new("Microsoft XPS Document Writer", "PORTPROMPT:", "Microsoft XPS Document Writer v4"),
        new("ZDesigner GK420d", "USB003", "ZDesigner GK420d"),
    ];

    /// <summary>
    /// Ids are computed from the same records the scanner receives, so the option sets match them
    /// exactly.
    /// </summary>
    private static string Id(string name) => PrinterIdentity.Compute(Printers.Single(p => p.Name == name));

    [Theory]
    [InlineData(false, "HP LaserJet (Copy 1)", "HP LaserJet")] // the Windows default wins the port
    [InlineData(true, "HP LaserJet", "HP LaserJet (Copy 1)")]  // the preferred pick beats the default
    public void Scan_registers_candidates_and_skips_the_rest(bool preferOriginal, string winner, string loser)
    {
        var options = new ScanOptions
        {
            PreferredIds = preferOriginal ? new HashSet<string> { Id("HP LaserJet") } : new HashSet<string>(),
            ManuallyAddedIds = new HashSet<string> { Id("Microsoft XPS Document Writer") },
        };

        var scan = Scanner.Scan(Printers, options);

        // The skipped list is expected in name order, because input order would put the
        // print-to-PDF queue first.
        Assert.Equal(
            [(winner, false, PrinterLanguage.Pdf), ("Microsoft XPS Document Writer", true, PrinterLanguage.Pdf), ("ZDesigner GK420d", false, PrinterLanguage.Zpl)],
            scan.Registered.Select(p => (p.Info.Name, p.ManuallyAdded, p.SuggestedLanguage)));
        Assert.Equal(
            [("Biuro", SkipReason.Fax, null), (loser, SkipReason.Duplicate, winner), ("Microsoft Print to PDF", SkipReason.Virtual, (string?)null)],
            scan.Skipped.Select(s => (s.Info.Name, s.Reason, s.DuplicateOf)));
    }

    [Fact]
    public void List_hash_changes_only_when_the_list_does()
    {
        string hash = Scanner.Scan(Printers).ListHash;

        // Reverse returns a new sequence here, which leaves the shared static array unchanged for
        // the other tests.
        Assert.Equal(hash, Scanner.Scan(Printers.Reverse()).ListHash);
        // [..^1] copies every entry except the last one, so the list really differs.
        Assert.NotEqual(hash, Scanner.Scan(Printers[..^1]).ListHash);
    }

    /// <summary>
    /// The driver string decides the language. A label-family driver ending in EPL gives Epl and
    /// one without gives Zpl. The third case shows that "EPL" in a model name alone does not select
    /// Epl; it falls back to Pdf.
    /// </summary>
    [Theory]
    [InlineData("Zebra ZP 450", "ZDesigner ZP 450 EPL", PrinterLanguage.Epl)]
    [InlineData("Etykiety", "ZDesigner GK420d", PrinterLanguage.Zpl)]
    [InlineData("Epson EPL-6200", "EPSON EPL-6200 Advanced", PrinterLanguage.Pdf)]
    public void Language_is_suggested_from_the_driver_and_name(string name, string driver, PrinterLanguage expected) =>
        Assert.Equal(expected, LanguageSuggester.Suggest(new PrinterInfo(name, "USB001", driver)));

    [Fact]
    public void Printer_id_follows_the_queue_name_not_the_port()
    {
        var printer = new PrinterInfo("HP LaserJet", "USB001", "HP Universal Printing PCL 6");

        // Changing the port and the letter case keeps the id, while a different queue name changes
        // it.
        Assert.Equal(PrinterIdentity.Compute(printer), PrinterIdentity.Compute(printer with { PortName = "WSD-7d2c", Name = "hp laserjet" }));
        Assert.NotEqual(PrinterIdentity.Compute(printer), PrinterIdentity.Compute(printer with { Name = "HP LaserJet (Copy 1)" }));
    }

    [Fact]
    public void Filter_rules_come_from_the_file_when_it_reads()
    {
        // A real temp file is used so that LoadOrDefault reads from disk, and the finally block
        // removes it even when an assert fails.
        var path = Path.GetTempFileName();
        var kiosk = new PrinterInfo("Kiosk", "USB009", "Custom Kiosk Driver");
        try
        {
            // One contains rule on name_or_driver is enough to mark a queue named "Kiosk" as
            // Virtual.
            File.WriteAllText(path, """{"rules":[{"field":"name_or_driver","match":"contains","pattern":"kiosk","reason":"virtual"}]}""");
            Assert.Equal(SkipReason.Virtual, new PrinterFilter(PrinterFilterRules.LoadOrDefault(path)).Evaluate(kiosk));

            File.WriteAllText(path, "{ not json");
            // Content that cannot be parsed falls back to the very same Default instance, not to
            // an equal copy.
            Assert.Same(PrinterFilterRules.Default, PrinterFilterRules.LoadOrDefault(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
