using System.Text;
using CalraRix.Pdf.Core.Fonts;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>How one widget of a field is drawn, read off the widget and the field's <c>/DA</c>.</summary>
/// <param name="Width">The width of the widget's <c>/Rect</c>.</param>
/// <param name="Height">The height of the widget's <c>/Rect</c>.</param>
/// <param name="Font">The font's resource name.</param>
/// <param name="Size">The font size; 0 asks for a size fitted to the box.</param>
/// <param name="Colour">The text colour as an operator with its operands, such as <c>0 g</c>.</param>
/// <param name="Alignment">0 left, 1 centred, 2 right (<c>/Q</c>).</param>
/// <param name="Rotation">The turn of the widget's content: 0, 90, 180 or 270 (<c>/MK /R</c>).</param>
/// <param name="Background">The fill colour, 1, 3 or 4 components (<c>/MK /BG</c>); null for none.</param>
/// <param name="Border">The border colour (<c>/MK /BC</c>); null for none.</param>
/// <param name="BorderWidth">The border's width; 0 when there is no border.</param>
internal sealed record FieldLook(double Width, double Height, string Font, double Size, string Colour, int Alignment, int Rotation, double[]? Background, double[]? Border, double BorderWidth);

/// <summary>
/// Appearance streams for filled text and choice fields: background, border, then the text inside
/// <c>/Tx BMC … EMC</c>, clipped to the box as form fillers draw it.
/// </summary>
internal static class FieldAppearance
{
    /// <summary>What a password field shows for each character.</summary>
    private const string Mask = "\u2022";

    /// <summary>The colour a chosen line of a list box is marked in.</summary>
    private const string Highlight = "0.600006 0.756866 0.854904 rg";

    /// <summary>Lines are this many font sizes apart.</summary>
    private const double Leading = 1.15;

    /// <summary>A password field's text as it is drawn: one mask character per character.</summary>
    public static string Masked(string text) => string.Concat(Enumerable.Repeat(Mask, text.EnumerateRunes().Count()));

    /// <summary>The drawing of a text field, or of a combo box's shown choice.</summary>
    /// <remarks>A comb field puts one character in the middle of each of <paramref name="maxLength"/>
    /// cells; a multi-line field wraps at spaces by the font's widths; other fields draw one line
    /// centred on the box's height.</remarks>
    public static string Text(FieldLook look, string text, FormFont font, string resource, bool multiline, bool comb, int? maxLength, bool password)
    {
        (double width, double height) = LayoutSize(look);
        StringBuilder ops = Frame(look, width, height);
        if (password) text = Masked(text);
        if (text.Length == 0) return ops.Append("/Tx BMC\nEMC\n").ToString();

        double size = FontSize(look, height);
        double padding = Padding(look);
        // The baseline that centres the font's height in the box.
        double middle = (height - size * (font.Ascent + font.Descent) / 1000) / 2;
        Begin(ops, look, width, height, resource, size);

        if (comb && maxLength is > 0)
        {
            double cell = width / maxLength.Value;
            int i = 0;
            foreach (Rune rune in text.EnumerateRunes().Where(r => r.Value is not ('\r' or '\n')).Take(maxLength.Value))
            {
                string one = rune.ToString();
                Show(ops, font, one, i++ * cell + (cell - font.Width(one) * size / 1000) / 2, middle);
            }
        }
        else if (multiline)
        {
            double y = height - padding - size * font.Ascent / 1000;
            foreach (string line in Wrap(text, font, size, width - 2 * padding))
            {
                Show(ops, font, line, Aligned(look, font, line, size, width, padding), y);
                y -= size * Leading;
            }
        }
        else
        {
            // A single-line field shows its line breaks as spaces.
            string line = text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            Show(ops, font, line, Aligned(look, font, line, size, width, padding), middle);
        }
        return End(ops);
    }

    /// <summary>The drawing of a list box: its options from the top, the chosen ones marked.</summary>
    /// <remarks>When the first chosen option would be below the box, the list starts at it.</remarks>
    public static string List(FieldLook look, IReadOnlyList<string> options, IReadOnlySet<int> selected, FormFont font, string resource)
    {
        (double width, double height) = LayoutSize(look);
        StringBuilder ops = Frame(look, width, height);
        if (options.Count == 0) return ops.Append("/Tx BMC\nEMC\n").ToString();

        double size = FontSize(look, height);
        double padding = Padding(look);
        double line = size * Leading;
        int visible = Math.Max(1, (int)((height - 2 * padding) / line));
        int first = selected.Count > 0 && selected.Min() >= visible ? selected.Min() : 0;
        int last = Math.Min(options.Count, first + visible);

        ops.Append("/Tx BMC\nq\n");
        Clip(ops, look, width, height);
        for (int i = first; i < last; i++)
        {
            if (selected.Contains(i))
            {
                double edge = Math.Max(1, look.BorderWidth);
                ops.Append(Highlight).Append('\n')
                    .Append(N(edge)).Append(' ').Append(N(height - padding - (i - first + 1) * line)).Append(' ')
                    .Append(N(width - 2 * edge)).Append(' ').Append(N(line)).Append(" re f\n");
            }
        }
        ops.Append("BT\n/").Append(resource).Append(' ').Append(N(size)).Append(" Tf\n").Append(look.Colour).Append('\n');
        for (int i = first; i < last; i++)
        {
            double rowBottom = height - padding - (i - first + 1) * line;
            double baseline = rowBottom + (line - size * (font.Ascent + font.Descent) / 1000) / 2;
            Show(ops, font, options[i], Aligned(look, font, options[i], size, width, padding), baseline);
        }
        return End(ops);
    }

    /// <summary>The appearance's box: the widget's, with width and height swapped when it is turned a quarter.</summary>
    public static (double Width, double Height) LayoutSize(FieldLook look)
        => look.Rotation is 90 or 270 ? (look.Height, look.Width) : (look.Width, look.Height);

    /// <summary>The <c>/Matrix</c> that turns the drawing by the widget's rotation and brings it back onto its rectangle.</summary>
    public static double[] Matrix(FieldLook look) => look.Rotation switch
    {
        90 => [0, 1, -1, 0, look.Width, 0],
        180 => [-1, 0, 0, -1, look.Width, look.Height],
        270 => [0, -1, 1, 0, 0, look.Height],
        _ => [1, 0, 0, 1, 0, 0],
    };

    /// <summary>The size asked for, or for auto (0) 60 % of the box's height held between 6 and 12, as the viewer types it.</summary>
    private static double FontSize(FieldLook look, double height)
        => look.Size > 0 ? look.Size : Math.Clamp(height * 0.6, 6, 12);

    /// <summary>The space kept between the box's edge and the text.</summary>
    private static double Padding(FieldLook look) => 2 * Math.Max(1, look.BorderWidth);

    /// <summary>The background fill and the border, drawn before the text.</summary>
    private static StringBuilder Frame(FieldLook look, double width, double height)
    {
        StringBuilder ops = new();
        if (look.Background is { } background && Colour(background, stroke: false) is { } fill)
        {
            ops.Append(fill).Append("\n0 0 ").Append(N(width)).Append(' ').Append(N(height)).Append(" re f\n");
        }
        if (look.Border is { } border && look.BorderWidth > 0 && Colour(border, stroke: true) is { } stroke)
        {
            // The stroke runs along the middle of the border, half its width in from the edge.
            double half = look.BorderWidth / 2;
            ops.Append(stroke).Append('\n').Append(N(look.BorderWidth)).Append(" w\n")
                .Append(N(half)).Append(' ').Append(N(half)).Append(' ')
                .Append(N(width - look.BorderWidth)).Append(' ').Append(N(height - look.BorderWidth)).Append(" re S\n");
        }
        return ops;
    }

    private static void Clip(StringBuilder ops, FieldLook look, double width, double height)
    {
        double edge = Math.Max(1, look.BorderWidth);
        ops.Append(N(edge)).Append(' ').Append(N(edge)).Append(' ')
            .Append(N(width - 2 * edge)).Append(' ').Append(N(height - 2 * edge)).Append(" re W n\n");
    }

    private static void Begin(StringBuilder ops, FieldLook look, double width, double height, string resource, double size)
    {
        ops.Append("/Tx BMC\nq\n");
        Clip(ops, look, width, height);
        ops.Append("BT\n/").Append(resource).Append(' ').Append(N(size)).Append(" Tf\n").Append(look.Colour).Append('\n');
    }

    private static string End(StringBuilder ops) => ops.Append("ET\nQ\nEMC\n").ToString();

    private static void Show(StringBuilder ops, FormFont font, string text, double x, double y)
        => ops.Append("1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm\n").Append(font.Show(text)).Append(" Tj\n");

    /// <summary>Where a line starts under the field's alignment.</summary>
    private static double Aligned(FieldLook look, FormFont font, string line, double size, double width, double padding)
    {
        double advance = font.Width(line) * size / 1000;
        return look.Alignment switch
        {
            1 => (width - advance) / 2,
            2 => width - padding - advance,
            _ => padding,
        };
    }

    /// <summary>The lines of a multi-line field: its own line breaks, then breaks at spaces where a line is too wide.</summary>
    /// <remarks>A word wider than the whole line is broken between characters.</remarks>
    private static List<string> Wrap(string text, FormFont font, double size, double room)
    {
        List<string> lines = new();
        foreach (string paragraph in text.Replace("\r\n", "\n").Split('\r', '\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string joined = line.Length == 0 ? word : line + " " + word;
                if (font.Width(joined) * size / 1000 <= room || joined.Length == 0)
                {
                    line = joined;
                    continue;
                }
                if (line.Length > 0) lines.Add(line);
                line = "";
                foreach (Rune rune in word.EnumerateRunes())
                {
                    string longer = line + rune;
                    if (line.Length > 0 && font.Width(longer) * size / 1000 > room)
                    {
                        lines.Add(line);
                        longer = rune.ToString();
                    }
                    line = longer;
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>A colour operator for 1 (grey), 3 (RGB) or 4 (CMYK) components; null for any other count.</summary>
    private static string? Colour(double[] components, bool stroke)
    {
        string? op = components.Length switch
        {
            1 => "g",
            3 => "rg",
            4 => "k",
            _ => null,
        };
        if (op is null) return null;
        return string.Join(' ', components.Select(N)) + " " + (stroke ? op.ToUpperInvariant() : op);
    }

    private static string N(double value) => MarkupAppearance.Number(value);
}
