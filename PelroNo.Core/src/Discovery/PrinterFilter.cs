namespace PelroNo.Core.Discovery;

/// <summary>Says why a printer is not a candidate, or null when it is.</summary>
public sealed class PrinterFilter(PrinterFilterRules rules)
{
    private readonly PrinterFilterRules _rules = rules ?? throw new ArgumentNullException(nameof(rules));

    public SkipReason? Evaluate(PrinterInfo printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        if (printer.IsFax)
        {
            return SkipReason.Fax;
        }

        return _rules.Rules.FirstOrDefault(r => r.Matches(printer))?.Reason;
    }
}
