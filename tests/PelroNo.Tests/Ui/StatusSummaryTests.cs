/*
 * Checks that StatusSummary reduces an agent status, or its absence, to one tray colour, headline,
 * detail and tooltip, and that SupportReport hides a device token found in a log event's details.
 * Both tests build on the fixed instant Now and the Working status, which is paired, reachable,
 * last contacted four minutes earlier and has one online printer.
 */
using System.Globalization;
using PelroNo.Core.Discovery;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Status;
using PelroNo.Core.Ui;

namespace PelroNo.Tests.Ui;

public sealed class StatusSummaryTests
{
    /// <summary>
    /// A fixed instant, so the "4 min" detail worked out from LastContactAt is the same on every
    /// run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static readonly AgentStatus Working = new()
    {
        Paired = true,
        ServerReachable = true,
        LastContactAt = Now.AddMinutes(-4),
        Printers = [Printer(PrinterState.Online)],
    };

    private static PrinterView Printer(PrinterState state) =>
        new("prn_1", "HP", "USB001", "HP Universal", PrinterLanguage.Pdf, false, PrinterLanguage.Pdf, state, false);

    [Theory]
    [InlineData("service down", TrayColor.Red, "Usługa PelroNo nie działa", "Okno czeka na usługę. Uruchom ponownie komputer albo zadzwoń do wsparcia.")]
    [InlineData("server_missing", TrayColor.Red, "Brak adresu serwera Torvedor", "Zainstaluj program ponownie z adresem serwera albo poproś administratora.")]
    [InlineData("server_insecure", TrayColor.Red, "Zły adres serwera Torvedor", "Zainstaluj program ponownie z adresem serwera albo poproś administratora.")]
    [InlineData("code", TrayColor.Red, "Niesparowany", "Wpisz ten kod w Torvedor na komputerze administratora.")]
    [InlineData("offline", TrayColor.Yellow, "3 drukarki offline", "Torvedor odpowiada · ostatni kontakt 4 min temu")]
    [InlineData("ok", TrayColor.Green, "Wszystko działa", "Torvedor odpowiada · ostatni kontakt 4 min temu")]
    public void Summary_names_the_one_thing_that_matters(string state, TrayColor color, string headline, string detail)
    {
        // Each case name selects a status: null stands for the unreachable service and a pairing
        // code for an unpaired agent. Any unmatched name becomes ConfigError verbatim, so
        // "server_missing" and "server_insecure" double as the error codes under test. In
        // "offline", Offline and Error both count, so three of four printers give "3" and yellow.
        AgentStatus? status = state switch
        {
            "service down" => null,
            "code" => new AgentStatus { PairingCode = new PairingCode("123456", Now.AddMinutes(10)) },
            "offline" => Working with
            {
                Printers = [Printer(PrinterState.Online), Printer(PrinterState.Offline), Printer(PrinterState.Error), Printer(PrinterState.Offline)],
            },
            "ok" => Working,
            _ => new AgentStatus { ConfigError = state },
        };

        var summary = StatusSummary.From(status, Now, CultureInfo.GetCultureInfo("pl-PL"));

        // Comparing one tuple reports all four fields together on failure; in every case here the
        // tooltip is the product name, an em dash and the headline.
        Assert.Equal((color, headline, detail, "PelroNo — " + headline), (summary.Color, summary.Headline, summary.Detail, summary.Tooltip));
    }

    [Fact]
    public void Support_report_redacts_a_token()
    {
        // The token sits inside JSON in Details, which the report must mask while still showing
        // the code and message.
        var log = new AgentLogEvent(Now, EventLevel.Error, LogCodes.Net001, "No connection.", "Check the network.",
            Details: """pairing poll {"device_token":"dt_9f8e7d6c5b4a"}""");

        string report = SupportReport.Build(Working, [log], Now, CultureInfo.InvariantCulture);

        // LogCodes.Net001 is expected to appear as NET-001 followed by the message.
        Assert.Contains("NET-001 No connection.", report);
        Assert.DoesNotContain("dt_9f8e7d6c5b4a", report);
        Assert.Contains("[redacted]", report);
    }
}
