using System.Text.Json;
namespace PelroNo.Core.Contract;
/// <summary>
/// Outcome of parsing a text frame received by the WebSocket client.
/// </summary>
/// <param name="Outcome">Classifies the result.</param>
/// <param name="Message">Decoded message when <see cref="ParseOutcome.Ok"/>.</param>
/// <param name="Type"><c>type</c> field when the JSON was well-formed.</param>
/// <param name="Error">Technical detail when <see cref="ParseOutcome.Invalid"/>.</param>
public sealed record ParseResult(
    ParseOutcome Outcome,
    DeviceMessage? Message,
    string? Type,
    string? Error);
/// <summary>
/// Decodes and serializes text frames of the PelroNo protocol.
/// </summary>
/// <remarks>
/// Centralizes the one-field dispatch: the generic
/// <see cref="JsonSerializer.Deserialize{T}(JsonElement, JsonSerializerOptions?)"/>
/// cannot choose the subtype on its own.
/// </remarks>
public static class MessageParser
{
    /// <summary>Types understood by this agent version.</summary>
    private static readonly Dictionary<string, Type> KnownTypes =
        new(StringComparer.Ordinal)
        {
            ["hello"] = typeof(HelloMessage),
            ["heartbeat"] = typeof(HeartbeatMessage),
            ["job"] = typeof(JobMessage),
            ["job.result"] = typeof(JobResultMessage),
            ["printers.refresh"] = typeof(PrintersRefreshMessage),
            ["config.updated"] = typeof(ConfigUpdatedMessage),
            ["update.available"] = typeof(UpdateAvailableMessage),
            ["test.print"] = typeof(TestPrintMessage),
        };
    /// <summary>Known <c>type</c> fields, for logs and tests.</summary>
    public static IReadOnlyCollection<string> SupportedTypes => KnownTypes.Keys;
    /// <summary>
    /// Decodes a text frame. Anomalies are reported in
    /// <see cref="ParseResult"/> so a bad frame does not cut the connection.
    /// </summary>
    public static ParseResult Parse(string json)
    {
        // Null, empty and whitespace-only frames are rejected here before JsonDocument.Parse, so a
        // blank keep-alive text never reaches the exception path.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Invalid(null, "Empty frame.");
        }
        // Declared outside the try so the catch can still report which type failed when
        // deserialization throws after the type was read.
        string? type = null;
        try
        {
            // The document is disposed at the end of the block, so the element must be fully
            // deserialized before returning; the returned message holds no reference to it.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Arrays, strings or numbers at the root are invalid rather than unknown, because a
            // frame without an object cannot carry a type field.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Invalid(
                    null,
                    $"Expected a JSON object, got {root.ValueKind}.");
            }
            // A type present as a number or null is treated as missing; the lookup is
            // case-sensitive, so "Job" is unknown, not invalid.
            if (!root.TryGetProperty(
                "type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
            {
                return Invalid(null, "Missing string field 'type'.");
            }
            // Cannot be null here because the kind was checked to be String, which is what makes
            // the null-forgiving lookup below hold.
            type = typeElement.GetString();
            if (!KnownTypes.TryGetValue(type!, out var messageType))
            {
                // Older agent + message from a newer hub: the frame is
                // ignored.
                return new ParseResult(
                    ParseOutcome.UnknownType, null, type, null);
            }
            // The concrete type deserializes its fields normally; Type is a
            // computed property of each subtype.
            var message = (DeviceMessage?)JsonSerializer.Deserialize(
                root, messageType, TorvedorJson.Options);
            // Deserializing a JSON object into a record normally yields an instance, so this
            // branch guards the cast result rather than a common case.
            return message is null
                ? Invalid(type, "The message is null.")
                : new ParseResult(ParseOutcome.Ok, message, type, null);
        }
        // JsonException covers malformed JSON/invalid properties;
        // NotSupportedException, constructors without a matching parameter;
        // FormatException, invalid values (e.g. "copies": "abc").
        catch (Exception ex)
            when (ex is JsonException
                or NotSupportedException
                or InvalidOperationException
                or FormatException)
        {
            // Type stays null when the failure happened before the type field was read, letting
            // logs tell shape errors from payload errors.
            return Invalid(type, ex.Message);
        }
    }
    /// <summary>
    /// Serializes a message to its text-frame JSON.
    /// </summary>
    public static string Serialize(DeviceMessage message)
    {
        // Throws rather than returning a result, unlike Parse, since a null outgoing message is a
        // caller bug, not bad input.
        ArgumentNullException.ThrowIfNull(message);
        // The runtime type is passed so the subtype's own properties are written; serializing as
        // the base record would emit only the type field.
        return JsonSerializer.Serialize(
            message, message.GetType(), TorvedorJson.Options);
    }
    /// <summary>
    /// Message is always null for invalid results; callers should check Outcome, not Message,
    /// first.
    /// </summary>
    private static ParseResult Invalid(string? type, string error) =>
        new(ParseOutcome.Invalid, null, type, error);
}
