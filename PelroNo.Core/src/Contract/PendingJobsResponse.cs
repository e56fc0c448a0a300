/*
 * Reads and writes the pending job ids as a JSON array of strings, using a converter attached to
 * the JobIds property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroNo.Core.Contract;

public sealed record PendingJobsResponse(
    [property: JsonConverter(typeof(StringListConverter))] IReadOnlyList<string> JobIds);

public sealed class StringListConverter : JsonConverter<IReadOnlyList<string>>
{
    /// <summary>
    /// One static instance reads the elements for every Read call.
    /// </summary>
    private static readonly StringOrNumberConverter Item = new();

    public override IReadOnlyList<string> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any token other than an array start, such as an object or a bare string, is rejected.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException("Expected an array.");
        }

        var list = new List<string>();
        // Each Read moves to the next element, and the loop stops at the closing bracket, so []
        // gives an empty list.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // An element that reads as null throws rather than adding null.
            list.Add(Item.Read(ref reader, typeof(string), options)
                ?? throw new JsonException("Null job id."));
        }

        return list;
    }

    public override void Write(
        Utf8JsonWriter writer, IReadOnlyList<string> value, JsonSerializerOptions options)
    {
        // Writing always emits plain strings.
        writer.WriteStartArray();
        foreach (var id in value)
        {
            writer.WriteStringValue(id);
        }

        writer.WriteEndArray();
    }
}
