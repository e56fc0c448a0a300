using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroNo.Core.Ipc;

/// <summary>
/// The pipe's framing, shared by <see cref="IpcServer"/> and <see cref="IpcClient"/>: one
/// <see cref="IpcFrame"/> a line, as UTF-8 JSON.
/// </summary>
internal static class IpcWire
{
    /// <summary>
    /// Its own settings rather than the server API's: dictionary keys (log and job parameters)
    /// stay as they are, and a snapshot's unset non-nullable members (say, no update status yet)
    /// still travel.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>Writes one frame and its line end.</summary>
    internal static async Task WriteAsync(Stream stream, IpcFrame frame, CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            JsonSerializer.Serialize(writer, frame, Options);
        }
        buffer.Write("\n"u8);
        await stream.WriteAsync(buffer.WrittenMemory, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads the next frame; null at the end of the stream.</summary>
    internal static async Task<IpcFrame?> ReadAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        return line is null ? null : JsonSerializer.Deserialize<IpcFrame>(line, Options);
    }
}
