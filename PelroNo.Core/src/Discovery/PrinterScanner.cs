using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PelroNo.Core.Discovery;

/// <summary>Runs <see cref="PrinterFilter"/> over a discovered list: the pure computational heart of
/// printer discovery. No service access and no network.</summary>
public sealed partial class PrinterScanner
{
    /// <summary>Strips the trailing "(Copy 1)" / "(Kopia 2)" that Windows appends to copied printers,
    /// used only to pick which copy survives after deduplication.</summary>
    [GeneratedRegex(@"\((Copy|Kopia)\s*\d+\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CopySuffix();

    private readonly PrinterFilter _filter;

    public PrinterScanner(PrinterFilter filter) => _filter = filter;

    public PrinterScanner() : this(new PrinterFilter(PrinterFilterRules.Default))
    {
    }

    /// <summary>Scans a discovered printer list into the agent's reconciliation set. Pure: same input,
    /// same output, no I/O.
    /// <para/>Per printer, in order: a <paramref name="options"/>.<see cref="ScanOptions.ManuallyAddedIds">
    /// ManuallyAddedIds</see> match overrides the filter entirely and lands in
    /// <see cref="PrinterScan.Registered"/> with <see cref="RegisteredPrinter.ManuallyAdded"/> set.
    /// Otherwise <see cref="PrinterFilter.Evaluate"/> classifies it; a reason skips it into
    /// <see cref="PrinterScan.Skipped"/>, and no reason registers it. Surviving printers are
    /// grouped by <see cref="PrinterInfo.PortName"/> (blank entries are never grouped together);
    /// within a group the preferred pick wins (its id in
    /// <paramref name="options"/>.<see cref="ScanOptions.PreferredIds"/>), then the system default,
    /// then any non-duplicate name over a "(Copy N)"/"(Kopia N)" name, then lexicographically by printer
    /// name (ordinal ignore-case) and finally by id. The other group members land in
    /// <see cref="PrinterScan.Skipped"/> with
    /// <see cref="SkipReason.Duplicate"/> and <see cref="SkippedPrinter.DuplicateOf"/> naming the winner's
    /// name. The returned lists are every registered printer and every skipped one
    /// (rule reasons and duplicates alike), each sorted by name (ordinal ignore-case) then id, and
    /// <see cref="PrinterScan.ListHash"/> is <see cref="ComputeListHash"/> of them.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="printers"/> is <see langword="null"/>.</exception>
    public PrinterScan Scan(IEnumerable<PrinterInfo> printers, ScanOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(printers);

        options ??= ScanOptions.None;
        var registered = new List<RegisteredPrinter>();
        var skipped = new List<SkippedPrinter>();
        var groups = new List<(string Id, PrinterInfo Info)>();

        // The id is computed once per printer and carried with it, so sorts and registration do not
        // recompute it.
        foreach (var info in printers)
        {
            // The id is computed before the manual check, so a manually added printer is matched
            // by the same identity that later sorting and hashing use.
            var id = PrinterIdentity.Compute(info);

            // A manual match bypasses both the filter and deduplication: it is never grouped, so
            // it can register alongside a printer on the same port.
            if (options.ManuallyAddedIds.Contains(id))
            {
                registered.Add(Register(id, info, manuallyAdded: true));
                continue;
            }

            // Filtered printers never join a group, so a skipped printer can never win a port
            // group or be reported as a duplicate.
            if (_filter.Evaluate(info) is { } skipReason)
            {
                skipped.Add(new SkippedPrinter(id, info, skipReason, DuplicateOf: null));
                continue;
            }

            // Blank ports are never grouped together: an empty key would merge printers whose only
            // shared trait is having no port. They form singleton groups keyed by their unique id.
            groups.Add((id, info));
        }

        // Port keys compare ignoring case, so "USB001" and "usb001" fall into one group and only
        // one of them registers.
        foreach (var group in groups.GroupBy(
            c => GroupKey(c.Info, c.Id), StringComparer.OrdinalIgnoreCase))
        {
            // PreferredIds wins over every other tie-break: it is the merchant's explicit pick
            // among interchangeable duplicates. Multiple preferred matches still resolve by the
            // remaining rules, below.
            var candidates = group
                .OrderByDescending(c => options.PreferredIds.Contains(c.Id))
                .ThenByDescending(c => c.Info.IsDefault)
                .ThenBy(c => CopySuffix().IsMatch(c.Info.Name))
                .ThenBy(c => c.Info.Name, StringComparer.OrdinalIgnoreCase)
                // Final tie-break by id, so equal names still sort deterministically.
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .ToList();

            // Every group has at least one member, so the first candidate always exists; with a
            // single member nothing is added to skipped.
            var winner = candidates[0];
            registered.Add(Register(winner.Id, winner.Info, manuallyAdded: false));

            // DuplicateOf holds the winner's name, not its id, so two winners with equal names
            // cannot be told apart from this field alone.
            skipped.AddRange(candidates.Skip(1).Select(c => new SkippedPrinter(
                c.Id, c.Info, SkipReason.Duplicate, winner.Info.Name)));
        }

        // Report order is independent of printer enumeration order; the merchant/debug UI reads these lists.
        registered.Sort((a, b) => CompareByName(a.Info, a.Id, b.Info, b.Id));
        // Both lists use the same order, name ignoring case then ordinal id, so equal names still
        // sort the same on every run.
        skipped.Sort((a, b) => CompareByName(a.Info, a.Id, b.Info, b.Id));

        return new PrinterScan(registered, skipped, ComputeListHash(registered, skipped));
    }

    /// <summary>Stable lowercase SHA-256 (hex) of the scan result: <paramref name="registered"/> ids with
    /// their suggested language, default flag, session-only flag and manual flag; and
    /// <paramref name="skipped"/> ids with reason and duplicate winner — one line per entry, lines
    /// sorted ordinally.</summary>
    public static string ComputeListHash(
        IEnumerable<RegisteredPrinter> registered,
        IEnumerable<SkippedPrinter> skipped)
    {
        ArgumentNullException.ThrowIfNull(registered);
        ArgumentNullException.ThrowIfNull(skipped);

        // Each field is joined with "|" and the lines are sorted ordinally, so the hash ignores
        // input order but changes with any flag, reason or winner change. An empty scan hashes the
        // empty string.
        var lines = registered.Select(p =>
                $"R|{p.Id}|{p.SuggestedLanguage}|{p.Info.IsDefault}|{p.Info.SessionOnly}|{p.ManuallyAdded}")
            .Concat(skipped.Select(s => $"S|{s.Id}|{s.Reason}|{s.DuplicateOf}"))
            .Order(StringComparer.Ordinal);

        // Lines are joined with "\n" and have no trailing newline; changing the separator or line
        // format changes every stored hash.
        var text = string.Join('\n', lines);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    private static RegisteredPrinter Register(string id, PrinterInfo info, bool manuallyAdded) =>
        new(id, info, LanguageSuggester.Suggest(info), PrinterStatusMapper.Map(info), manuallyAdded);

    /// <summary>The port to group on, or a per-printer key when the port is blank — so printers with no
    /// port reported (RDP/virtual) never collapse into one group.</summary>
    private static string GroupKey(PrinterInfo info, string id)
    {
        // A null or whitespace-only port counts as blank.
        var port = info.PortName?.Trim() ?? string.Empty;
        // A leading NUL cannot begin a real port name, so a blank-port key like "\0" plus the id
        // never equals a reported port, and two blank-port printers get different keys because
        // their ids differ.
        return port.Length > 0 ? port : "\0" + id;
    }

    private static int CompareByName(PrinterInfo a, string aId, PrinterInfo b, string bId)
    {
        var byName = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
        return byName != 0 ? byName : string.CompareOrdinal(aId, bId);
    }
}
