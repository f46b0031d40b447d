namespace CalraRix.Pdf.Rendering.Printing;

/// <summary>
/// Where a page goes on the printed sheet, in the device's pixels, and whether it is turned a
/// quarter to fit.
/// </summary>
public readonly record struct PrintPlacement(int X, int Y, int Width, int Height, bool Turned);
