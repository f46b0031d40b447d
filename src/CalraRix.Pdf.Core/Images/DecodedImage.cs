namespace CalraRix.Pdf.Core.Images;

/// <summary>A decoded picture: one byte per sample, <paramref name="Components"/> samples
/// per pixel, and an optional alpha picture of one byte per pixel.</summary>
internal sealed record DecodedImage(int Width, int Height, int Components, byte[] Colour, byte[]? Alpha);
