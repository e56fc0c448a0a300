using System.Text.Json;
using PelroNo.Core.Contract;

namespace PelroNo.Core.Discovery;

/// <summary>The rules that set Windows' virtual queues aside.</summary>
public sealed record PrinterFilterRules(IReadOnlyList<FilterRule> Rules)
{
    /// <summary>Print to PDF, XPS, OneNote, fax and the other virtual ports Windows ships.</summary>
    public static PrinterFilterRules Default { get; } = new(
    [
        new(FilterField.Port, FilterMatch.Exact, "PORTPROMPT:"),
        new(FilterField.Port, FilterMatch.Exact, "FILE:"),
        new(FilterField.Port, FilterMatch.Exact, "nul:"),
        new(FilterField.Port, FilterMatch.Exact, "XPSPort:"),
        new(FilterField.Port, FilterMatch.Exact, "SHRFAX:"),
        new(FilterField.Port, FilterMatch.Contains, "OneNote"),
        new(FilterField.NameOrDriver, FilterMatch.Contains, "Print to PDF"),
        new(FilterField.NameOrDriver, FilterMatch.Contains, "XPS Document Writer"),
        new(FilterField.NameOrDriver, FilterMatch.Contains, "OneNote"),
        new(FilterField.NameOrDriver, FilterMatch.Contains, "Fax"),
    ]);

    /// <summary>The rules of the JSON file at <paramref name="path"/>, or <see cref="Default"/>
    /// when it is missing or does not read.</summary>
    public static PrinterFilterRules LoadOrDefault(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<PrinterFilterRules>(File.ReadAllText(path), TorvedorJson.Options) ?? Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Default;
        }
    }
}
