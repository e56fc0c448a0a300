namespace PelroNo.Pdf;

/// <summary>
/// PDF page dimensions in "user space" points (1/72 inch). This is the size the
/// page is authored at, independent of any raster scale.
/// </summary>
public readonly record struct PageSize(double WidthPt, double HeightPt);
