namespace CalraRix.Pdf.Rendering;

/// <summary>A rectangle on a page, as fractions of the page's width and height, for the embedding application to draw with.</summary>
/// <param name="X">Where it starts, measured from the left edge of the page.</param>
/// <param name="Y">Where it starts, measured from the top edge of the page.</param>
/// <param name="Width">How wide it is.</param>
/// <param name="Height">How tall it is.</param>
public readonly record struct TextRect(double X, double Y, double Width, double Height);
