using System.Security.Cryptography;
using System.Text;

namespace PelroNo.Core.Discovery;

/// <summary>The printer's stable id: from its queue name (case-insensitive, as Windows compares
/// them), not its port, so repointing a queue keeps its id.</summary>
public static class PrinterIdentity
{
    public static string Compute(PrinterInfo printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        var name = printer.Name.Trim().ToUpperInvariant();
        return "prn_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..32];
    }
}
