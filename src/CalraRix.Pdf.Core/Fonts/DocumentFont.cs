/*
 * Decides whether a font from the form's resources can draw text as one-byte WinAnsi codes, and
 * measures and writes that text for an appearance. The constructor reads the font dictionary once.
 * The subtype and symbolic flag set `_simple`, `/Encoding` and its `/Differences` decide which
 * codes still match WinAnsi, and `/Widths` or a built-in standard-14 table supplies advances.
 * `Has` gates `CanDraw` character by character. `Width` and `Show` both go through `Codes`, so a
 * character without a WinAnsi byte is dropped from both alike. Fields are only set in the
 * constructor.
 */
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;

namespace CalraRix.Pdf.Core.Fonts;

/// <summary>
/// A font from the form's <c>/DR</c>, drawn with one-byte codes through <see cref="WinAnsi"/>. Only a
/// simple, non-symbolic font can draw; a Type 0 or symbolic one draws nothing, so the field falls
/// back to an <see cref="EmbeddedFont"/>.
/// </summary>
internal sealed class DocumentFont : FormFont
{
    private static readonly PdfName BaseFont = new("BaseFont");
    private static readonly PdfName FontDescriptor = new("FontDescriptor");
    private static readonly PdfName Encoding = new("Encoding");

    /// <summary>
    /// True only for a Type1, MMType1 or TrueType subtype that is not symbolic; when false, `Has`
    /// refuses every character, so `CanDraw` fails.
    /// </summary>
    private readonly bool _simple;
    private readonly bool _winAnsi;
    /// <summary>
    /// Codes that `/Differences` names; `Has` refuses any character whose WinAnsi byte is among
    /// them, since the font's glyph there may differ.
    /// </summary>
    private readonly HashSet<int> _redefined = new();
    /// <summary>
    /// `_widths[i]` is the advance of code `_firstChar + i`; `_widths` stays null when the font has
    /// no `/Widths`, and the standard tables are then used.
    /// </summary>
    private readonly int _firstChar;
    private readonly double[]? _widths;
    private readonly double _missingWidth;
    /// <summary>
    /// Indexed by code minus 32; null for Courier, where every code is 600 wide.
    /// </summary>
    private readonly short[]? _standard;
    private readonly bool _monospaced;

    public DocumentFont(PdfDocument document, PdfDictionary font)
    {
        // A missing subtype or name becomes an empty string, which matches no subtype and no
        // prefix below.
        string subtype = (document.Resolve(font.Get(PdfName.Subtype)) as PdfName)?.Value ?? "";
        string name = (document.Resolve(font.Get(BaseFont)) as PdfName)?.Value ?? "";
        // A subset's name carries a six-letter tag and a plus sign before the font's own.
        if (name.Length > 7 && name[6] == '+') name = name[7..];
        // May be null; every lookup on it uses `?.`, so flags and heights then fall back to
        // defaults.
        PdfDictionary? descriptor = document.Resolve(font.Get(FontDescriptor)) as PdfDictionary;

        // Flag bit 3 (value 4) marks a symbolic font, whose codes are not letters.
        bool symbolic = (Number(document, descriptor?.Get(new PdfName("Flags"))) is { } flags && ((int)flags & 4) != 0)
                        || name.StartsWith("Symbol", StringComparison.Ordinal) || name.StartsWith("ZapfDingbats", StringComparison.Ordinal);
        // The subtype pattern binds first, then `&& !symbolic`; a symbolic TrueType font is
        // therefore not simple.
        _simple = subtype is "Type1" or "MMType1" or "TrueType" && !symbolic;

        PdfObject? encoding = document.Resolve(font.Get(Encoding));
        if (encoding is PdfDictionary differences)
        {
            // A code that /Differences names anew is no longer the character WinAnsi puts there.
            int code = 0;
            // A number sets the next code, and each other item takes that code and advances it.
            // For example, `[32 /space /a 100 /b]` marks 32, 33 and 100.
            foreach (PdfObject item in (document.Resolve(differences.Get(new PdfName("Differences"))) as PdfArray)?.Items ?? [])
            {
                if (document.Resolve(item) is PdfNumber number) code = (int)number.AsDouble;
                else _redefined.Add(code++);
            }
            // After the differences, the base encoding decides; a dictionary without
            // `/BaseEncoding` leaves `encoding` null, so `_winAnsi` is false.
            encoding = document.Resolve(differences.Get(new PdfName("BaseEncoding")));
        }
        // False for any other encoding or none; `Has` then accepts only printable ASCII except the
        // two quotes.
        _winAnsi = encoding is PdfName { Value: "WinAnsiEncoding" };

        if (document.Resolve(font.Get(new PdfName("Widths"))) is PdfArray widths)
        {
            // `FirstChar` defaults to 0. A width entry that is not a number counts as 0, so later
            // entries keep their positions.
            _firstChar = (int)(Number(document, font.Get(new PdfName("FirstChar"))) ?? 0);
            _widths = widths.Items.Select(w => Number(document, w) ?? 0).ToArray();
            // Used for any code that falls outside the `/Widths` array.
            _missingWidth = Number(document, descriptor?.Get(new PdfName("MissingWidth"))) ?? 0;
        }

        // Without /Widths (as /Helv usually is) the standard 14 font's own widths stand in; any
        // name not Courier's or Times' is taken as Helvetica (Arial has its widths).
        bool bold = name.Contains("Bold", StringComparison.Ordinal);
        // Tested on the name after the subset tag is stripped, so a subset Courier is also
        // monospaced.
        _monospaced = name.StartsWith("Courier", StringComparison.Ordinal);
        bool times = name.StartsWith("Times", StringComparison.Ordinal);
        // A table is chosen even when `/Widths` exists, but `WidthOf` reads it only when `_widths`
        // is null.
        _standard = _monospaced ? null : times ? (bold ? TimesBold : TimesRoman) : bold ? HelveticaBold : Helvetica;

        // The descriptor's heights when it has them, else the AFM figures of the standard font.
        Ascent = Number(document, descriptor?.Get(new PdfName("Ascent"))) is { } ascent and not 0
            ? ascent : _monospaced ? 629 : times ? 683 : 718;
        // A zero or missing descriptor value is treated alike and falls back to the standard
        // figure.
        Descent = Number(document, descriptor?.Get(new PdfName("Descent"))) is { } descent and not 0
            ? descent : _monospaced ? -157 : times ? -217 : -207;
    }

    /// <summary>
    /// A font that is not simple fails at once; otherwise the base class checks each character
    /// through `Has`, skipping line breaks.
    /// </summary>
    public override bool CanDraw(string text) => _simple && base.CanDraw(text);

    public override double Ascent { get; }

    public override double Descent { get; }

    protected override bool Has(int codePoint)
    {
        // A character fails when the font is not simple, WinAnsi has no byte for it, or
        // `/Differences` renamed that byte.
        if (!_simple || WinAnsi.Encode(codePoint) is not { } code || _redefined.Contains(code))
        {
            return false;
        }
        // Standard encoding (also what no /Encoding means) agrees with WinAnsi only on printable
        // ASCII, and there not on the two quotes ' and `.
        return _winAnsi || (code < 0x7F && code is not ((byte)'\'' or (byte)'`'));
    }

    /// <summary>
    /// Characters with no WinAnsi byte add nothing, matching `Show`, which drops them too.
    /// </summary>
    public override double Width(string text) => Codes(text).Sum(code => WidthOf(code));

    public override string Show(string text)
    {
        StringBuilder literal = new("(");
        foreach (byte code in Codes(text))
        {
            // Escaping these three keeps the literal balanced in the content stream; for example,
            // `a(b` is written as `(a\(b)`.
            if (code is (byte)'(' or (byte)')' or (byte)'\\') literal.Append('\\');
            // One char per byte: the appearance is taken to bytes as Latin-1.
            literal.Append((char)code);
        }
        return literal.Append(')').ToString();
    }

    /// <summary>
    /// `Encode` yields a nullable byte, and `OfType&lt;byte&gt;` drops the nulls. Enumerating runes
    /// keeps a surrogate pair as one character.
    /// </summary>
    private IEnumerable<byte> Codes(string text)
        => text.EnumerateRunes().Select(r => WinAnsi.Encode(r.Value)).OfType<byte>();

    private double WidthOf(byte code)
    {
        if (_widths is not null)
        {
            // With `FirstChar` 32 and 95 widths, code 65 reads index 33, while code 200 is out of
            // range and gets `_missingWidth`.
            int at = code - _firstChar;
            return at >= 0 && at < _widths.Length ? _widths[at] : _missingWidth;
        }
        if (_monospaced) return 600;
        // Codes below 32 get width 0. For example, code 65 reads index 33 of the chosen table,
        // which is not null here because `_monospaced` is false.
        return code >= 32 ? _standard![code - 32] : 0;
    }

    /// <summary>
    /// References are resolved first, and anything that is not a number gives null, so each caller
    /// picks its own default.
    /// </summary>
    private static double? Number(PdfDocument document, PdfObject? value)
        => document.Resolve(value) is PdfNumber number ? number.AsDouble : null;

    // Widths of WinAnsi codes 32 to 255 in the standard 14 fonts (Adobe's AFM figures; the URW
    // fonts in Debian's fonts-urw-base35 carry the same ones). Codes WinAnsi leaves empty are 0.

    private static readonly short[] Helvetica =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278,
        584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944,
        667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500,
        278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0, 556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
        0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667, 278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556,
        584, 333, 737, 333, 400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611, 667, 667, 667, 667, 667, 667, 1000, 722,
        667, 667, 667, 667, 278, 278, 278, 278, 722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611, 556, 556, 556, 556,
        556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278, 556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500
    ];

    /// <summary>
    /// Chosen for a name containing "Bold" that starts with neither "Courier" nor "Times"; indexed
    /// from code 32 like the others.
    /// </summary>
    private static readonly short[] HelveticaBold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333,
        584, 584, 584, 611, 975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944,
        667, 667, 611, 333, 278, 333, 584, 556, 333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611, 611, 611, 389, 556,
        333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0, 556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
        0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667, 278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556,
        584, 333, 737, 333, 400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611, 722, 722, 722, 722, 722, 722, 1000, 722,
        667, 667, 667, 667, 278, 278, 278, 278, 722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611, 556, 556, 556, 556,
        556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278, 611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556
    ];

    /// <summary>
    /// Chosen for a name starting with "Times" and not containing "Bold".
    /// </summary>
    private static readonly short[] TimesRoman =
    [
        250, 333, 408, 500, 500, 833, 778, 180, 333, 333, 500, 564, 250, 333, 250, 278, 500, 500, 500, 500, 500, 500, 500, 500, 500, 500, 278, 278,
        564, 564, 564, 444, 921, 722, 667, 667, 722, 611, 556, 722, 722, 333, 389, 722, 611, 889, 722, 722, 556, 722, 667, 556, 611, 722, 722, 944,
        722, 722, 611, 333, 278, 333, 469, 500, 333, 444, 500, 444, 500, 444, 333, 500, 500, 278, 278, 500, 278, 778, 500, 500, 500, 500, 333, 389,
        278, 500, 500, 722, 500, 500, 444, 480, 200, 480, 541, 0, 500, 0, 333, 500, 444, 1000, 500, 500, 333, 1000, 556, 333, 889, 0, 611, 0,
        0, 333, 333, 444, 444, 350, 500, 1000, 333, 980, 389, 333, 722, 0, 444, 722, 250, 333, 500, 500, 500, 500, 200, 500, 333, 760, 276, 500,
        564, 333, 760, 333, 400, 564, 300, 300, 333, 500, 453, 250, 333, 300, 310, 500, 750, 750, 750, 444, 722, 722, 722, 722, 722, 722, 889, 667,
        611, 611, 611, 611, 333, 333, 333, 333, 722, 722, 722, 722, 722, 722, 722, 564, 722, 722, 722, 722, 722, 722, 556, 500, 444, 444, 444, 444,
        444, 444, 667, 444, 444, 444, 444, 444, 278, 278, 278, 278, 500, 500, 500, 500, 500, 500, 500, 564, 500, 500, 500, 500, 500, 500, 500, 500
    ];

    /// <summary>
    /// Chosen for a name starting with "Times" and containing "Bold".
    /// </summary>
    private static readonly short[] TimesBold =
    [
        250, 333, 555, 500, 500, 1000, 833, 278, 333, 333, 500, 570, 250, 333, 250, 278, 500, 500, 500, 500, 500, 500, 500, 500, 500, 500, 333, 333,
        570, 570, 570, 500, 930, 722, 667, 722, 722, 667, 611, 778, 778, 389, 500, 778, 667, 944, 722, 778, 611, 778, 722, 556, 667, 722, 722, 1000,
        722, 722, 667, 333, 278, 333, 581, 500, 333, 500, 556, 444, 556, 444, 333, 500, 556, 278, 333, 556, 278, 833, 556, 500, 556, 556, 444, 389,
        333, 556, 500, 722, 500, 500, 444, 394, 220, 394, 520, 0, 500, 0, 333, 500, 500, 1000, 500, 500, 333, 1000, 556, 333, 1000, 0, 667, 0,
        0, 333, 333, 500, 500, 350, 500, 1000, 333, 1000, 389, 333, 722, 0, 444, 722, 250, 333, 500, 500, 500, 500, 220, 500, 333, 747, 300, 500,
        570, 333, 747, 333, 400, 570, 300, 300, 333, 556, 540, 250, 333, 300, 330, 500, 750, 750, 750, 500, 722, 722, 722, 722, 722, 722, 1000, 722,
        667, 667, 667, 667, 389, 389, 389, 389, 722, 722, 778, 778, 778, 778, 778, 570, 778, 722, 722, 722, 722, 722, 611, 556, 500, 500, 500, 500,
        500, 500, 722, 444, 444, 444, 444, 444, 278, 278, 278, 278, 500, 556, 500, 500, 500, 500, 500, 570, 500, 556, 556, 556, 556, 500, 556, 500
    ];
}
