namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// Where an image lands on its page, in PDF points with the origin at the bottom left.
/// </summary>
/// <param name="X">Distance of the left edge from the page's left edge.</param>
/// <param name="Y">Distance of the bottom edge from the page's bottom edge.</param>
/// <param name="Width">Width in points.</param>
/// <param name="Height">Height in points.</param>
/// <param name="Quarters">Anticlockwise quarter turns before placing.</param>
public readonly record struct ImagePlacement(
    double X, double Y, double Width, double Height, int Quarters = 0);
