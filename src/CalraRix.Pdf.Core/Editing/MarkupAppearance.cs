using System.Globalization;
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// Writes the appearance stream a markup annotation is drawn from.
/// </summary>
/// <remarks>
/// An annotation carries its own picture of itself, held as an appearance stream, so a viewer
/// displays it without knowing how to draw it. Without one, some viewers show the highlight and
/// others show nothing at all. The geometry is measured in the space the quads are given in, which
/// is how this writer is meant to be used: appearances belong to annotations on a page, and that
/// page is the space.
/// </remarks>
internal static class MarkupAppearance
{
    /// <summary>
    /// A stroke is 7% of the quad's height, so a 12 point line gets 0.84 points.
    /// </summary>
    private const double StrokeShare = 0.07;

    /// <summary>The smallest space that holds every quad and its stroke.</summary>
    public static (double Left, double Bottom, double Right, double Top) Bounds(
        IReadOnlyList<TextQuad> quads)
    {
        // With no quads these extremes survive and the result is not a usable box.
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        double stroke = 0;
        foreach (var quad in quads)
        {
            foreach (var point in new[] { quad.UpperLeft, quad.UpperRight, quad.LowerLeft, quad.LowerRight })
            {
                left = Math.Min(left, point.X);
                right = Math.Max(right, point.X);
                bottom = Math.Min(bottom, point.Y);
                top = Math.Max(top, point.Y);
            }
            // Only the widest stroke is used, applied on every side, so the box can be a little
            // larger than a thinner quad needs.
            stroke = Math.Max(stroke, Stroke(quad));
        }
        // For a quad from 0,0 to 100,10 the stroke is 0.7, giving (-0.7, -0.7, 100.7, 10.7).
        return (left - stroke, bottom - stroke, right + stroke, top + stroke);
    }

    /// <summary>The appearance stream for the given markup, drawn in those quads.</summary>
    public static PdfStream Build(MarkupKind kind, IReadOnlyList<TextQuad> quads, MarkupColour colour,
        (double Left, double Bottom, double Right, double Top) box)
    {
        var content = new StringBuilder();
        var resources = new PdfDictionary();

        // Highlight fills each quad, while every other kind strokes one line per quad.
        if (kind == MarkupKind.Highlight)
        {
            // Multiply is what lets the text underneath show through; a flat fill would hide it.
            var marker = new PdfDictionary();
            marker.Set(BlendMode, Multiply);
            var states = new PdfDictionary();
            states.Set(Marker, marker);
            resources.Set(ExtGState, states);

            // The state name must match the ExtGState key set above, or the blend mode is not
            // applied.
            content.Append("/Marker gs\n").Append(Colour(colour)).Append(" rg\n");
            foreach (var quad in quads)
            {
                // Corners are visited around the edge, not in QuadPoints order, so the path does
                // not cross itself.
                content.Append(Point(quad.UpperLeft)).Append(" m ")
                    .Append(Point(quad.UpperRight)).Append(" l ")
                    .Append(Point(quad.LowerRight)).Append(" l ")
                    .Append(Point(quad.LowerLeft)).Append(" l h f\n");
            }
        }
        else
        {
            content.Append(Colour(colour)).Append(" RG\n");
            foreach (var quad in quads)
            {
                // Line width follows each quad's own height, so mixed font sizes in one markup get
                // matching lines.
                double stroke = Stroke(quad);
                // A strikethrough runs through the middle of the glyphs, not along their bottom.
                double height = kind == MarkupKind.Underline ? stroke / 2 : Height(quad) * 0.45;
                // Lines are lifted along the quad's own left side, so rotated text gets a line
                // parallel to its baseline.
                var (ux, uy) = UpUnit(quad);
                content.Append(Number(stroke)).Append(" w ")
                    .Append(Point(Moved(quad.LowerLeft, ux * height, uy * height)))
                    .Append(" m ")
                    .Append(Point(Moved(quad.LowerRight, ux * height, uy * height)))
                    .Append(" l S\n");
            }
        }

        // The content is wrapped in its own save and restore so its colour and width do not leak.
        var stream = new PdfStream(FlateFilter.Encode(Encoding.ASCII.GetBytes("q\n" + content + "Q\n")));
        stream.Set(PdfName.Type, new PdfName("XObject"));
        stream.Set(PdfName.Subtype, new PdfName("Form"));
        // The box must contain the strokes, so callers pass what Bounds returns for these quads.
        stream.Set(BBox, Array(box.Left, box.Bottom, box.Right, box.Top));
        stream.Set(FormMatrix, Array(1, 0, 0, 1, 0, 0));
        stream.Set(PdfName.Resources, resources);
        stream.Set(PdfName.Filter, new PdfName("FlateDecode"));
        return stream;
    }

    /// <summary>The marker's own QuadPoints, in the PDF's corner order.</summary>
    public static PdfArray QuadPoints(IReadOnlyList<TextQuad> quads)
    {
        // Eight numbers per quad, two per corner.
        var coordinates = new List<double>(quads.Count * 8);
        foreach (var quad in quads)
        {
            // The coordinates are upper-left, upper-right, lower-left, lower-right.
            coordinates.AddRange([quad.UpperLeft.X, quad.UpperLeft.Y, quad.UpperRight.X,
                quad.UpperRight.Y, quad.LowerLeft.X, quad.LowerLeft.Y, quad.LowerRight.X,
                quad.LowerRight.Y]);
        }
        return Array(coordinates.ToArray());
    }

    /// <summary>An array of plain numbers.</summary>
    public static PdfArray Array(params double[] values)
    {
        var array = new PdfArray();
        // Rounding matches the four places used in the content streams.
        foreach (double value in values) array.Add(new PdfReal(Math.Round(value, 4)));
        return array;
    }

    private static double Height(TextQuad quad) =>
        Math.Sqrt(Square(quad.UpperLeft.X - quad.LowerLeft.X)
                        + Square(quad.UpperLeft.Y - quad.LowerLeft.Y));

    /// <summary>
    /// A floor of half a point keeps lines visible on very short or zero-height quads.
    /// </summary>
    private static double Stroke(TextQuad quad) => Math.Max(0.5, Height(quad) * StrokeShare);

    private static (double X, double Y) UpUnit(TextQuad quad)
    {
        double height = Height(quad);
        // A zero-height quad has no direction of its own, so it defaults to straight up.
        return height <= 0
            ? (0, 1)
            : ((quad.UpperLeft.X - quad.LowerLeft.X) / height,
                (quad.UpperLeft.Y - quad.LowerLeft.Y) / height);
    }

    private static QuadPoint Moved(QuadPoint p, double dx, double dy) => new(p.X + dx, p.Y + dy);

    private static double Square(double v) => v * v;

    private static string Point(QuadPoint p) => Number(p.X) + " " + Number(p.Y);

    private static string Colour(MarkupColour c) =>
        $"{Number(c.R)} {Number(c.G)} {Number(c.B)}";

    internal static string Number(double value) =>
        Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    private static readonly PdfName ExtGState = new("ExtGState");
    private static readonly PdfName BBox = new("BBox");
    private static readonly PdfName FormMatrix = new("Matrix");
    private static readonly PdfName BlendMode = new("BM");
    private static readonly PdfName Multiply = new("Multiply");
    private static readonly PdfName Marker = new("Marker");
}
