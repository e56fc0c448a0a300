namespace PelroNo.Pdf;

/// <summary>Pixel dimensions and orientation to rasterize a page at.</summary>
public readonly record struct PageRender(int Width, int Height, int Rotation, bool Exact = false, bool Monochrome = false);
