namespace PelroNo.Pdf;

/// <summary>
/// A printer's measured geometry: its resolution and the size of its printable area.
/// </summary>
public sealed record PrinterSurface(int DpiX, int DpiY, int PrintableWidth, int PrintableHeight);
