namespace CalraRix.Pdf.Rendering;

/// <summary>A page drawn into memory, ready to become pixels somewhere.</summary>
/// <param name="Width">How many pixels wide it is.</param>
/// <param name="Height">How many pixels high it is.</param>
/// <param name="Bgra">
///     The pixels, four bytes each: blue, then green, then red, then opacity.
///     Rows are packed one after the other with no padding between them.
///     Their opacity is always 255, so they can be used as-is.
/// </param>
public readonly record struct RenderedPage(int Width, int Height, byte[] Bgra);
