using System.Text.Json.Serialization;
namespace PelroNo.Core.Contract;
/// <summary>
/// Base class for the device's text frames.
/// </summary>
/// <remarks>
/// Subtypes are chosen at <see cref="MessageParser.Parse"/> from the
/// <c>type</c> field.
/// </remarks>
public abstract record DeviceMessage
{
    /// <summary>
    /// Used by the parser to classify the message without knowing the concrete type.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonPropertyOrder(-100)]
    public abstract string Type { get; }
}
/// <summary>
/// Capabilities the agent advertises in the handshake. The ones this version
/// does not declare MUST NOT be sent (per contract).
/// </summary>
public static class Capabilities
{
    public const string PrintPdf = "print.pdf";
    public const string PrintZpl = "print.zpl";
    public const string PrintEpl = "print.epl";
    /// <summary>
    /// Sent in the hello frame, so adding a constant here advertises it to the hub; only list
    /// formats this agent can print.
    /// </summary>
    public static IReadOnlyList<string> V1 { get; } =
        [PrintPdf, PrintZpl, PrintEpl];
}
/// <summary>
/// <c>hello</c> — the first frame the agent sends after the WebSocket
/// handshake; the ack (<c>config.updated</c> with the config) is due within
/// <c>ack_timeout_ms</c> or the hub closes the connection.
/// </summary>
public sealed record HelloMessage(
    string AgentVersion,
    string PrintersHash,
    IReadOnlyList<string> Capabilities) : DeviceMessage
{
    /// <summary>
    /// Must match the key in MessageParser's table exactly, or frames of this kind round-trip as
    /// unknown.
    /// </summary>
    public override string Type => "hello";
}
/// <summary>
/// Queue state as of the last discovery, informational: <c>Paused</c> is a
/// spooler pause (hub warns but doesn't fail), <c>Offline</c> is
/// upstream-confirmed offline.
/// </summary>
public sealed record PrinterStatusDto(
    string Id,
    PelroNo.Core.Discovery.PrinterState Status);
/// <summary>
/// <c>heartbeat</c> — periodic state report, not acknowledged: a rejected
/// heartbeat wouldn't invalidate the connection, and doubling the 15 s
/// cadence with acks doesn't pay for itself.
/// </summary>
public sealed record HeartbeatMessage(
    IReadOnlyList<PrinterStatusDto> Printers) : DeviceMessage
{
    public override string Type => "heartbeat";
}
/// <summary>
/// <c>job</c> — print instruction pushed by the hub. The document comes
/// either inline in <see cref="FileB64"/> or through <see cref="DownloadUrl"/>.
/// </summary>
public sealed record JobMessage : DeviceMessage
{
    /// <summary>
    /// Computed and get-only, so an incoming type value is not bound here; the parser has already
    /// chosen this subtype from it.
    /// </summary>
    public override string Type => "job";
    /// <summary>
    /// Job identifier (number or string); echo it verbatim in
    /// <c>job.result.job_id</c>.
    /// </summary>
    [JsonConverter(typeof(StringOrNumberConverter))]
    public required string JobId { get; init; }
    /// <summary>
    /// Cola seleccionada desde la web: nombre exacto, identificador o
    /// <c>__auto__</c>.
    /// </summary>
    public required string Printer { get; init; }
    /// <summary>
    /// Required means a job without a format fails deserialization and the frame is reported
    /// invalid instead of printed.
    /// </summary>
    public required DocumentFormat Format { get; init; }
    /// <summary>Copy count; 1 when the field is absent.</summary>
    public int Copies { get; init; } = 1;
    /// <summary>
    /// SHA-256 hash of the decoded file in hexadecimal. Its verification is a
    /// MUST.
    /// </summary>
    public string? Sha256 { get; init; }
    /// <summary>Inline document in base64.</summary>
    public string? FileB64 { get; init; }
    /// <summary>Signed download URL.</summary>
    public string? DownloadUrl { get; init; }
    /// <summary>Expected decoded size, when provided.</summary>
    public long? Size { get; init; }
    /// <summary>Visual label for the print job.</summary>
    public string? DocumentName { get; init; }
}
/// <summary>
/// Local timestamps of a print job, relative to the device clock only. Consumed by
/// <c>IncidentClassifier</c> to distinguish "the job never reached the agent" from "it was spooled
/// but never printed". Timezone-safe: no comparison against any remote clock.
/// </summary>
public sealed record JobTimings(
    DateTimeOffset ReceivedAt,
    DateTimeOffset? SpooledAt = null);
