using System.Globalization;
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// Appearance streams for text notes. The handle is a small page with a
/// folded corner and a few text lines. It is filled in the note's colour
/// under multiply blending and outlined in dark grey. A separate leader
/// joins a point on the text to the handle.
/// </summary>
public static class NoteAppearance
{
    /// The icon's side, in points, square.
    public const double Size = 20;

    /// <summary>
    /// The note handle: a page outline filled in the note's colour, turned
    /// by the given number of quarter turns inside its square box.
    /// </summary>
    internal static PdfStream Build(MarkupColour colour, int quarters)
    {
        var ink = $"{N(colour.R)} {N(colour.G)} {N(colour.B)}";
        // The Marker state must be set before B fills and strokes the outline, so that multiply
        // blending and the 0.5 fill and 0.85 stroke opacities apply to it. The fold and text lines
        // are drawn over the filled page.
        var ops = $"q\n/Marker gs\n{ink} rg 0.25 0.25 0.25 RG 0.8 w 1 j\n" +
                  "2 2 m 2 18 l 13 18 l 18 13 l 18 2 l h B\n" +
                  "13 18 m 13 13 l 18 13 l S\n" +
                  "0.6 w 5 10 m 15 10 l S 5 7 m 15 7 l S 5 13 m 11 13 l S\nQ\n";
        var data = FlateFilter.Encode(Encoding.ASCII.GetBytes(ops));
        var stream = new PdfStream(data);
        stream.Set(PdfName.Type, new PdfName("XObject"));
        stream.Set(PdfName.Subtype, new PdfName("Form"));
        stream.Set(new PdfName("BBox"), MarkupAppearance.Array(0, 0, Size, Size));
        stream.Set(new PdfName("Matrix"), Turn(quarters));
        var state = new PdfDictionary();
        state.Set(new PdfName("BM"), new PdfName("Multiply"));
        state.Set(new PdfName("ca"), new PdfReal(0.5));
        state.Set(new PdfName("CA"), new PdfReal(0.85));
        var states = new PdfDictionary();
        states.Set(new PdfName("Marker"), state);
        var resources = new PdfDictionary();
        resources.Set(new PdfName("ExtGState"), states);
        stream.Set(PdfName.Resources, resources);
        // Must match the Flate encoding of the data above.
        stream.Set(PdfName.Filter, new PdfName("FlateDecode"));
        return stream;
    }

    private static PdfArray Turn(int quarters)
    {
        // Reduces any count to 0..3, negatives included, so -1 gives 3 and 5 gives 1.
        return ((quarters % 4 + 4) % 4) switch
        {
            1 => MarkupAppearance.Array(0, 1, -1, 0, Size, 0),
            2 => MarkupAppearance.Array(-1, 0, 0, -1, Size, Size),
            3 => MarkupAppearance.Array(0, -1, 1, 0, 0, Size),
            _ => MarkupAppearance.Array(1, 0, 0, 1, 0, 0),
        };
    }

    /// <summary>
    /// The leader: a brown line from <paramref name="from"/> to
    /// <paramref name="to"/> with a filled dot at its start. It is drawn
    /// inside a form whose BBox is <paramref name="box"/>.
    /// </summary>
    internal static PdfStream Callout(QuadPoint from, QuadPoint to, (double Left, double Bottom, double Right, double Top) box)
    {
        var start = $"{N(from.X)} {N(from.Y)}";
        var end = N(to.X) + " " + N(to.Y);
        // The dot is drawn at the line's start point.
        var ops = $"q\n0.55 0.42 0.05 RG 0.55 0.42 0.05 rg 0.75 w 1 J\n" +
                  $"{start} m {end} l S\n{Circle(from, 2.2)} f\nQ\n";
        var data = FlateFilter.Encode(Encoding.ASCII.GetBytes(ops));
        var stream = new PdfStream(data);
        stream.Set(PdfName.Type, new PdfName("XObject"));
        stream.Set(PdfName.Subtype, new PdfName("Form"));
        stream.Set(new PdfName("BBox"), MarkupAppearance.Array(box.Left, box.Bottom, box.Right, box.Top));
        // With the identity matrix, the endpoints and the box share one coordinate space. Anything
        // outside the box is clipped.
        stream.Set(new PdfName("Matrix"), MarkupAppearance.Array(1, 0, 0, 1, 0, 0));
        stream.Set(PdfName.Resources, new PdfDictionary());
        stream.Set(PdfName.Filter, new PdfName("FlateDecode"));
        return stream;
    }

    private static string Circle(QuadPoint c, double r)
    {
        // Control-point factor for drawing a quarter circle with one cubic Bezier curve. Four such
        // curves close the dot.
        const double k = 0.5523;
        return N(c.X + r) + " " + N(c.Y) + " m " +
               N(c.X + r) + " " + N(c.Y + r * k) + " " + N(c.X + r * k) + " " + N(c.Y + r) + " " + N(c.X) + " " + N(c.Y + r) + " c " +
               N(c.X - r * k) + " " + N(c.Y + r) + " " + N(c.X - r) + " " + N(c.Y + r * k) + " " + N(c.X - r) + " " + N(c.Y) + " c " +
               N(c.X - r) + " " + N(c.Y - r * k) + " " + N(c.X - r * k) + " " + N(c.Y - r) + " " + N(c.X) + " " + N(c.Y - r) + " c " +
               N(c.X + r * k) + " " + N(c.Y - r) + " " + N(c.X + r) + " " + N(c.Y - r * k) + " " + N(c.X + r) + " " + N(c.Y) + " c h";
    }

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always '.', whatever the locale.
    /// Rounds to four places and drops trailing zeros, so 3.0 gives "3" and 2.20004 gives "2.2".
    /// </summary>
    private static string N(double value) => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
}
