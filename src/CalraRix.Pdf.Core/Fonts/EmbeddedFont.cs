using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace CalraRix.Pdf.Core.Fonts;

/// <summary>
/// A font from this computer, embedded when the document's own font cannot draw a field's text.
/// The fonts are DejaVu (Debian's <c>fonts-dejavu-core</c>); codes are two-byte glyph ids, for the
/// Identity-H Type 0 font <see cref="Editing.PageEditor"/> writes.
/// </summary>
internal sealed class EmbeddedFont : FormFont
{
    /// <summary>Where the DejaVu files are installed: Debian's place first, then other systems'.</summary>
    private static readonly string[] Folders =
        ["/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF", "/usr/local/share/fonts"];

    private const string Regular = "DejaVuSans";

    // Each file is read once, on first use, and shared by every field drawn in it.
    private static readonly ConcurrentDictionary<string, Lazy<TrueTypeFont?>> Loaded = new();

    private readonly string _file;
    private readonly Lazy<TrueTypeFont?> _font;

    private EmbeddedFont(string file)
    {
        _file = file;
        _font = Loaded.GetOrAdd(file, f => new Lazy<TrueTypeFont?>(() => Load(f)));
    }

    /// <summary>The DejaVu font closest to a PDF font name, such as <c>Helvetica-Bold</c> or <c>TiRo</c>.</summary>
    /// <remarks>The file is not read here, so a form whose own font draws everything never needs one.</remarks>
    public static EmbeddedFont Matching(string name)
    {
        // The short names are the ones Acrobat gives its /DR fonts: Helv, HeBo, TiRo, TiBo, Cour, CoBo.
        bool bold = name.Contains("Bold", StringComparison.OrdinalIgnoreCase) || name is "HeBo" or "TiBo" or "CoBo";
        string family = name.Contains("Cour", StringComparison.OrdinalIgnoreCase) || name.Contains("Mono", StringComparison.OrdinalIgnoreCase) || name == "CoBo"
            ? "DejaVuSansMono"
            : name.Contains("Times", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Ti", StringComparison.Ordinal)
              || (name.Contains("Serif", StringComparison.OrdinalIgnoreCase) && !name.Contains("Sans", StringComparison.OrdinalIgnoreCase))
                ? "DejaVuSerif"
                : Regular;
        string file = family + (bold ? "-Bold" : "");
        // A style that is not installed falls back to the plain sans.
        return new EmbeddedFont(Find(file) is not null ? file : Regular);
    }

    /// <summary>The font program.</summary>
    /// <exception cref="FileNotFoundException">The font is not installed on this computer.</exception>
    public TrueTypeFont Font => _font.Value ?? throw new FileNotFoundException(
        $"The font {_file}.ttf, needed to draw this field's text, is not on this computer (Debian package fonts-dejavu-core).");

    /// <summary>The font's PostScript name, name ID 6 of its <c>name</c> table.</summary>
    public string PostScriptName => ReadPostScriptName(Font) ?? _file;

    protected override bool Has(int codePoint) => _font.Value is { } font && font.Has(codePoint);

    public override double Width(string text)
        => text.EnumerateRunes().Sum(r => Font.Width(Font.GlyphFor(r.Value)));

    public override string Show(string text)
    {
        StringBuilder hex = new("<");
        foreach (Rune rune in text.EnumerateRunes())
        {
            hex.Append(Font.GlyphFor(rune.Value).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
        }
        return hex.Append('>').ToString();
    }

    public override double Ascent => Font.Ascent * 1000.0 / Font.UnitsPerEm;

    public override double Descent => Font.Descent * 1000.0 / Font.UnitsPerEm;

    private static string? Find(string file)
        => Folders.Select(folder => Path.Combine(folder, file + ".ttf")).FirstOrDefault(File.Exists);

    private static TrueTypeFont? Load(string file)
        => Find(file) is { } path ? TrueTypeFont.Read(File.ReadAllBytes(path)) : null;

    /// <summary>Name ID 6, from a Windows (UTF-16) record or else a Macintosh (Roman) one.</summary>
    private static string? ReadPostScriptName(TrueTypeFont font)
    {
        ReadOnlySpan<byte> table = font.Table("name");
        if (table.Length < 6) return null;
        int count = BinaryPrimitives.ReadUInt16BigEndian(table[2..]);
        int strings = BinaryPrimitives.ReadUInt16BigEndian(table[4..]);
        string? mac = null;
        for (int i = 0; i < count; i++)
        {
            int at = 6 + i * 12;
            if (at + 12 > table.Length) break;
            int platform = BinaryPrimitives.ReadUInt16BigEndian(table[at..]);
            int nameId = BinaryPrimitives.ReadUInt16BigEndian(table[(at + 6)..]);
            int length = BinaryPrimitives.ReadUInt16BigEndian(table[(at + 8)..]);
            int offset = strings + BinaryPrimitives.ReadUInt16BigEndian(table[(at + 10)..]);
            if (nameId != 6 || offset + length > table.Length) continue;
            ReadOnlySpan<byte> text = table.Slice(offset, length);
            if (platform == 3) return Encoding.BigEndianUnicode.GetString(text);
            if (platform == 1) mac ??= Encoding.ASCII.GetString(text);
        }
        return mac;
    }
}
