using System.Globalization;
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Images;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// Turns a decoded picture into an image XObject, and turns a placement into
/// the content operators that draw one.
/// </summary>
/// <remarks>
/// What is written here is deliberately minimal: device colour, 8 bits a component, every row
/// every byte present.
/// </remarks>
internal static class ImageStamp
{
    /// <summary>The colour part of an image, plus its transparency if there is any.</summary>
    public static PdfStream Colour(DecodedImage image, PdfReference? alpha)
    {
        // Only the colour samples go into this stream; the transparency, when present, is a
        // separate stream reached through SMask by reference.
        var stream = Image(image.Width, image.Height, image.Components, image.Colour);
        if (alpha is not null) stream.Set(new PdfName("SMask"), alpha);
        return stream;
    }

    /// <summary>A greyscale mask on its own: alpha is written as the picture it really is.</summary>
    public static PdfStream Alpha(DecodedImage image) =>
        Image(image.Width, image.Height, 1, image.Alpha
            ?? throw new InvalidOperationException("This image has no transparency to write."));

    private static PdfStream Image(int width, int height, int components, byte[] samples)
    {
        // The dictionary below declares FlateDecode, so the samples must be compressed with that
        // filter and with nothing else.
        var stream = new PdfStream(FlateFilter.Encode(samples));
        stream.Set(PdfName.Type, new PdfName("XObject"));
        stream.Set(PdfName.Subtype, new PdfName("Image"));
        stream.Set(new PdfName("Width"), new PdfInteger(width));
        stream.Set(new PdfName("Height"), new PdfInteger(height));
        // Any component count other than 1 is written as DeviceRGB, so samples are assumed to hold
        // three bytes a pixel.
        stream.Set(new PdfName("ColorSpace"), new PdfName(components == 1 ? "DeviceGray" : "DeviceRGB"));
        stream.Set(new PdfName("BitsPerComponent"), new PdfInteger(8));
        stream.Set(PdfName.Filter, new PdfName("FlateDecode"));
        return stream;
    }

    /// <summary>The operators that draw <paramref name="name"/> at <paramref name="at"/>.</summary>
    public static PdfStream Drawing(PdfName name, ImagePlacement at)
    {
        // The page's own content may have left a transformation in place, so its saved
        // state is restored first and the drawing gets a graphics-state save of its own.
        string matrix = Matrix(at);
        // The leading Q pairs with the q that Guard writes, so this stream is only valid after a
        // Guard stream in the same page.
        var operators = new StringBuilder()
            .Append("Q\n")
            .Append("q\n")
            .Append(matrix).Append(" cm\n")
            .Append('/').Append(name.Value).Append(" Do\n")
            .Append("Q\n");
        return Content(operators.ToString());
    }

    private static string Matrix(ImagePlacement at)
    {
        // Rotated cases swap which side runs along which axis, but the image still fills the same
        // Width by Height box.
        double w = at.Width, h = at.Height, x = at.X, y = at.Y;

        // Each is the image's own unit square carried to where it belongs.
        var (a, b, c, d, e, f) = (((at.Quarters % 4) + 4) % 4) switch
        {
            1 => (0.0, h, -w, 0.0, x + w, y),
            2 => (-w, 0.0, 0.0, -h, x + w, y + h),
            3 => (0.0, -h, w, 0.0, x, y + h),
            _ => (w, 0.0, 0.0, h, x, y)
        };

        // For Quarters 1, x 10, y 20, w 100, h 50 this gives "0 50 -100 0 110 20".
        return $"{Number(a)} {Number(b)} {Number(c)} {Number(d)} {Number(e)} {Number(f)}";
    }

    /// <summary>
    /// Starts a page's own list of things to draw.
    /// </summary>
    /// <remarks>
    /// Colour spaces and the graphics state are remembered until a matching restore, so drawing
    /// after the page's own content would inherit whatever that content left set. Saving first
    /// lets the addition restore a clean state before it draws.
    /// </remarks>
    public static PdfStream Guard() => Content("q\n");

    private static PdfStream Content(string operators)
    {
        var stream = new PdfStream(FlateFilter.Encode(Encoding.ASCII.GetBytes(operators)));
        stream.Set(PdfName.Filter, new PdfName("FlateDecode"));
        return stream;
    }

    /// <summary>
    /// Rounding to four places keeps output short; "0.####" drops trailing zeros, so 2.5000 prints
    /// as 2.5.
    /// </summary>
    private static string Number(double value) =>
        Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
}
