namespace PelroNo.Core.Contract;

/// <summary>
/// Ein Standort mit Code und optionalem Lager (Id und lesbarer Lagername).
/// </summary>
public sealed record WorkstationDto(
    long Id,
    string Code,
    long? WarehouseId = null,
    string? WarehouseName = null)
{
    // Präfix = WarehouseName wenn vorhanden; sonst der BLANKE Code OHNE Präfix.
    public string ToDisplayString() =>
        !string.IsNullOrWhiteSpace(WarehouseName)
            ? WarehouseName + ": " + Code
            : Code;
}
