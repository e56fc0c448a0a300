using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroNo.Core.Contract;

/// <summary>
/// Geteilter Vertrag der Geräte-Konfiguration (Gerät ⇄ Server).
/// </summary>
public sealed record DeviceConfig
{
    /// <summary>
    /// Null when the device has no id yet; otherwise the server-assigned number.
    /// </summary>
    public long? DeviceId { get; init; }

    /// <summary>
    /// On the wire this field is named "name", not "deviceName"; renaming the property keeps the
    /// contract only while this attribute stays.
    /// </summary>
    [JsonPropertyName("name")]
    public string? DeviceName { get; init; }

    /// <summary>Firmenname.</summary>
    public string? CompanyName { get; init; }

    /// <summary>Update-Kanal (stable = Default).</summary>
    public UpdateChannel UpdateChannel { get; init; } = UpdateChannel.Stable;

    /// <summary>Update-Modus.</summary>
    public UpdateMode UpdateMode { get; init; }

    /// <summary>Drucker-Stammdaten je Drucker.</summary>
    public IReadOnlyList<PrinterConfigDto> Printers { get; init; } = Array.Empty<PrinterConfigDto>();

    /// <summary>Overrides, roh als JSON aufbewahrt.</summary>
    public JsonElement? Overrides { get; init; }

    /// <summary>Die Standorte.</summary>
    public IReadOnlyList<WorkstationDto> Workstations { get; init; } = Array.Empty<WorkstationDto>();

    /// <summary>
    /// Manuell hinzugefügte Drucker-Ids; kann <c>null</c> sein
    /// (siehe <see cref="EffectiveManuallyAddedIds"/>).
    /// </summary>
    public IReadOnlyList<string>? ManuallyAddedIds { get; init; }

    /// <summary>
    /// Bevorzugte Drucker-Ids; kann <c>null</c> sein
    /// (siehe <see cref="EffectivePreferredIds"/>).
    /// </summary>
    public IReadOnlyList<string>? PreferredIds { get; init; }

    // null → leere Liste.
    [JsonIgnore]
    public IReadOnlyList<string> EffectiveManuallyAddedIds =>
        ManuallyAddedIds ?? Array.Empty<string>();

    // null → leere Liste.
    [JsonIgnore]
    public IReadOnlyList<string> EffectivePreferredIds =>
        PreferredIds ?? Array.Empty<string>();
}
