namespace PelroNo.Core.Discovery;

/// <summary>One filter rule: a printer whose <paramref name="Field"/> matches
/// <paramref name="Pattern"/> (case-insensitive) is skipped with <paramref name="Reason"/>.</summary>
public sealed record FilterRule(FilterField Field, FilterMatch Match, string Pattern, SkipReason Reason = SkipReason.Virtual)
{
    public bool Matches(PrinterInfo printer) => Field switch
    {
        FilterField.Port => Test(printer.PortName),
        _ => Test(printer.Name) || Test(printer.DriverName),
    };

    private bool Test(string? value) => value is not null && (Match == FilterMatch.Exact
        ? string.Equals(value.Trim(), Pattern, StringComparison.OrdinalIgnoreCase)
        : value.Contains(Pattern, StringComparison.OrdinalIgnoreCase));
}
