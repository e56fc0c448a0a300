using PelroNo.Core.Logs;

namespace PelroNo.Core.Contract;

/// <summary>
/// Geteilter Vertrag für den Log-Upload (Gerät → Server).
/// Flache Felder statt verschachtelter Strukturen.
/// </summary>
public sealed record LogEventDto(
    DateTimeOffset Ts,
    EventLevel Level,
    string Code,
    string Message,
    string? Details = null);

/// <summary>
/// One batch of events for upload; ordering and an empty list are passed through unchanged, as the
/// record itself checks neither.
/// </summary>
public sealed record LogsPostRequest(
    IReadOnlyList<LogEventDto> Events);
