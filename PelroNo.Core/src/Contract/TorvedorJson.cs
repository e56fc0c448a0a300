using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroNo.Core.Contract;

/// <summary>
/// Shared serializer settings, so the wire conventions
/// (snake_case keys, snake_case string enums, omitted null values)
/// live in exactly one place.
/// </summary>
public static class TorvedorJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Web defaults are overridden below, so keys match only their exact snake_case spelling.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,

            PropertyNameCaseInsensitive = false,

            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,

            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false),
            },
        };

        // The instance is shared, so it is frozen; any later change to it throws instead of
        // silently altering every caller.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>
/// Reads job_id as a string or a number. A number keeps its exact raw text
/// ("1001" and "1001.0" stay distinct strings).
/// </summary>
public sealed class StringOrNumberConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => System.Text.Encoding.UTF8.GetString(reader.HasValueSequence
                ? reader.ValueSequence.ToArray()
                : reader.ValueSpan),
            JsonTokenType.Null => null,
            _ => throw new JsonException($"Expected a string or a number, got {reader.TokenType}."),
        };

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
