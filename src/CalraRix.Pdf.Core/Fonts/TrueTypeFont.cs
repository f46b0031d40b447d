using System.Buffers.Binary;
using System.Text;

namespace CalraRix.Pdf.Core.Fonts;

/// <summary>
/// A TrueType font, read from its file form.
/// </summary>
public sealed class TrueTypeFont
{
    readonly byte[] _data;
    readonly Dictionary<string, (int Offset, int Length)> _tables;
    readonly ushort[] _advances;                     // advance widths, one per glyph
    readonly Dictionary<int, ushort> _glyphFor;      // Unicode → glyph

    TrueTypeFont(byte[] data, Dictionary<string, (int Offset, int Length)> tables)
    {
        _data = data;
        _tables = tables;

        var head = Table("head");
        UnitsPerEm = BinaryPrimitives.ReadUInt16BigEndian(head[18..]);
        BoundingBox = (BinaryPrimitives.ReadInt16BigEndian(head[36..]),
                       BinaryPrimitives.ReadInt16BigEndian(head[38..]),
                       BinaryPrimitives.ReadInt16BigEndian(head[40..]),
                       BinaryPrimitives.ReadInt16BigEndian(head[42..]));
        // indexToLocFormat: any non-zero value is taken as 32-bit loca offsets.
        LongLoca = BinaryPrimitives.ReadInt16BigEndian(head[50..]) != 0;
        GlyphCount = BinaryPrimitives.ReadUInt16BigEndian(Table("maxp")[4..]);

        var hhea = Table("hhea");
        Ascent = BinaryPrimitives.ReadInt16BigEndian(hhea[4..]);
        Descent = BinaryPrimitives.ReadInt16BigEndian(hhea[6..]);
        // numberOfHMetrics: only this many glyphs have their own hmtx entry of four bytes each.
        int metrics = BinaryPrimitives.ReadUInt16BigEndian(hhea[34..]);

        var hmtx = Table("hmtx");
        _advances = new ushort[GlyphCount];
        ushort last = 0;
        for (int g = 0; g < GlyphCount; g++)
        {
            // The table ends early: every glyph past it shares the last width set.
            if (g < metrics && (g + 1) * 4 <= hmtx.Length)
                last = BinaryPrimitives.ReadUInt16BigEndian(hmtx[(g * 4)..]);
            _advances[g] = last;
        }

        // Cap height comes from sCapHeight at byte 88 of OS/2, which only version 2 and later
        // tables are long enough to hold; otherwise the ascent stands in.
        CapHeight = _tables.ContainsKey("OS/2") && Table("OS/2").Length >= 90
            ? BinaryPrimitives.ReadInt16BigEndian(Table("OS/2")[88..]) : Ascent;

        _glyphFor = ReadCmap();
    }

    // ---------- what a font is ----------

    /// <summary>How many font units make an em.</summary>
    public int UnitsPerEm { get; }

    public int GlyphCount { get; }

    public int Ascent { get; }

    public int Descent { get; }

    public int CapHeight { get; }

    /// <summary>(xMin, yMin, xMax, yMax), in font units.</summary>
    public (int XMin, int YMin, int XMax, int YMax) BoundingBox { get; }

    /// <summary><c>loca</c> is in longs, not shorts.</summary>
    internal bool LongLoca { get; }

    internal byte[] Data => _data;

    // ---------- reading ----------

    /// <summary>Read a TrueType font from its file bytes.</summary>
    /// <exception cref="FormatException">Not a TrueType font, or one too broken to use.</exception>
    public static TrueTypeFont Read(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < 12)
            throw new FormatException("This is too short to be a TrueType font.");

        // 0x00010000 is TrueType proper; 'true' is Apple's spelling of the same outlines.
        uint sfnt = BinaryPrimitives.ReadUInt32BigEndian(data);
        if (sfnt != 0x00010000 && sfnt != 0x74727565)
            throw new FormatException(
                "This is not a TrueType font (it may be a collection or a CFF font).");

        int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4));
        var tables = new Dictionary<string, (int, int)>();
        for (int i = 0; i < count; i++)
        {
            int at = 12 + i * 16;
            if (at + 16 > data.Length)
                throw new FormatException("The font's table directory runs past its end.");
            string tag = Encoding.ASCII.GetString(data, at, 4);
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at + 8));
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at + 12));
            // Offsets above int.MaxValue turn negative on the cast and are refused here; the long
            // sum keeps offset plus length from overflowing.
            if (offset < 0 || length < 0 || (long)offset + length > data.Length)
                throw new FormatException($"The font's '{tag}' table runs past its end.");
            // A repeated tag replaces the earlier entry, so the last directory record wins.
            tables[tag] = (offset, length);
        }

        foreach (string required in new[] { "head", "hhea", "hmtx", "maxp", "cmap" })
            if (!tables.ContainsKey(required))
                throw new FormatException($"The font has no '{required}' table.");

        return new TrueTypeFont(data, tables);
    }

    // ---------- the cmap ----------

    /// <summary>The glyph for a code point; <c>0</c> (the notdef glyph) if the font has none.</summary>
    public int GlyphFor(int codePoint) =>
        _glyphFor.TryGetValue(codePoint, out ushort g) ? g : 0;

    /// <summary>Whether the font can show this code point at all.</summary>
    public bool Has(int codePoint) => GlyphFor(codePoint) != 0;

    Dictionary<int, ushort> ReadCmap()
    {
        var cmap = Table("cmap");
        int subtables = BinaryPrimitives.ReadUInt16BigEndian(cmap[2..]);
        int format4 = -1;
        int format12 = -1;

        for (int i = 0; i < subtables; i++)
        {
            int at = 4 + i * 8;
            if (at + 8 > cmap.Length)
                break;
            int platform = BinaryPrimitives.ReadUInt16BigEndian(cmap[at..]);
            int encoding = BinaryPrimitives.ReadUInt16BigEndian(cmap[(at + 2)..]);
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap[(at + 4)..]);
            // A subtable whose header would lie past the cmap table is ignored rather than failing
            // the whole font.
            if (offset + 4 > cmap.Length)
                continue;

            // Unicode proper, or Windows' BMP and full-repertoire encodings.
            bool unicode = platform == 0 || (platform == 3 && (encoding == 1 || encoding == 10));
            if (!unicode)
                continue;

            int format = BinaryPrimitives.ReadUInt16BigEndian(cmap[offset..]);
            // A format 12 subtable wins over format 4, and the last one found is kept; for format
            // 4 only the first one counts.
            if (format == 12)
                format12 = offset;
            else if (format == 4 && format4 < 0)
                format4 = offset;
        }

        var map = new Dictionary<int, ushort>();
        if (format12 >= 0)
            ReadFormat12(cmap[format12..], map);
        else if (format4 >= 0)
            ReadFormat4(cmap[format4..], map);
        return map;
    }

    void ReadFormat4(ReadOnlySpan<byte> t, Dictionary<int, ushort> map)
    {
        int segments = BinaryPrimitives.ReadUInt16BigEndian(t[6..]) / 2;
        int ends = 14;
        // The end-code array is followed by a two-byte reserved pad before the start codes begin.
        int starts = ends + segments * 2 + 2;   // past the reserved pad
        int deltas = starts + segments * 2;
        int rangeOffsets = deltas + segments * 2;
        // A table too short for all four segment arrays yields an empty map instead of an
        // exception.
        if (rangeOffsets + segments * 2 > t.Length)
            return;

        for (int s = 0; s < segments; s++)
        {
            int end = BinaryPrimitives.ReadUInt16BigEndian(t[(ends + s * 2)..]);
            int start = BinaryPrimitives.ReadUInt16BigEndian(t[(starts + s * 2)..]);
            short delta = BinaryPrimitives.ReadInt16BigEndian(t[(deltas + s * 2)..]);
            int rangeOffset = BinaryPrimitives.ReadUInt16BigEndian(t[(rangeOffsets + s * 2)..]);

            // Code 0xFFFF is the end marker the last segment must cover, so it is never mapped.
            for (int c = start; c <= end && c != 0xFFFF; c++)
            {
                int glyph;
                if (rangeOffset == 0)
                {
                    // The sum wraps modulo 65536, so a negative delta maps codes downward; for
                    // example code 0x41 with delta -29 gives glyph 36.
                    glyph = (c + delta) & 0xFFFF;
                }
                else
                {
                    // The range offset counts from its own slot in the table.
                    int at = rangeOffsets + s * 2 + rangeOffset + (c - start) * 2;
                    if (at + 2 > t.Length)
                        continue;
                    glyph = BinaryPrimitives.ReadUInt16BigEndian(t[at..]);
                    // A zero in the glyph array means no glyph and is kept as zero; only non-zero
                    // entries get idDelta added, modulo 65536.
                    if (glyph != 0)
                        glyph = (glyph + delta) & 0xFFFF;
                }
                // Glyph 0 and glyphs past maxp's count are dropped, so every stored glyph indexes
                // the advances array.
                if (glyph > 0 && glyph < GlyphCount)
                    map[c] = (ushort)glyph;
            }
        }
    }

    void ReadFormat12(ReadOnlySpan<byte> t, Dictionary<int, ushort> map)
    {
        long groups = BinaryPrimitives.ReadUInt32BigEndian(t[12..]);
        uint next = 0;   // groups come sorted and apart: the first code point not yet covered
        for (long i = 0; i < groups; i++)
        {
            int at = 16 + (int)i * 12;
            if (at + 12 > t.Length)
                break;
            uint start = BinaryPrimitives.ReadUInt32BigEndian(t[at..]);
            uint end = BinaryPrimitives.ReadUInt32BigEndian(t[(at + 4)..]);
            uint glyph = BinaryPrimitives.ReadUInt32BigEndian(t[(at + 8)..]);
            if (end < start || start > 0x10FFFF)
                continue;
            end = Math.Min(end, 0x10FFFFu);
            // A group lying wholly below the covered point would overlap an earlier one and is
            // skipped; a partly overlapping group is trimmed so its glyphs stay aligned with its
            // codes.
            if (end < next)
                continue;
            if (start < next)
            {
                // Trimming the start by n codes also advances the first glyph by n, e.g. start
                // 0x40, next 0x42, glyph 5 becomes start 0x42, glyph 7.
                glyph += next - start;
                start = next;
            }
            next = end + 1;

            // Mapping stops at the first glyph outside the font; glyph 0 is never stored, so
            // unmapped code points fall back to notdef through GlyphFor.
            for (uint c = start; c <= end && glyph < GlyphCount; c++, glyph++)
                if (glyph > 0)
                    map[(int)c] = (ushort)glyph;
        }
    }

    // ---- widths ----

    /// <summary>The glyph's advance width in font units, from <c>hmtx</c>.</summary>
    public int Advance(int glyph) =>
        glyph >= 0 && glyph < _advances.Length ? _advances[glyph] : 0;

    /// <summary>
    /// A width in thousandths of an em — the unit of PDF's <c>/Widths</c>.
    /// </summary>
    public double Width(int glyph) => Advance(glyph) * 1000.0 / UnitsPerEm;

    /// <summary>
    /// A subset of the font carrying only the given glyphs.
    /// </summary>
    public byte[] Subset(IEnumerable<int> glyphs) => TrueTypeSubset.Make(this, glyphs);

    // ---- the tables, raw — for embedding and subsetting ----

    internal bool HasTable(string tag) => _tables.ContainsKey(tag);

    internal ReadOnlySpan<byte> Table(string tag) =>
        _tables.TryGetValue(tag, out var t) ? _data.AsSpan(t.Offset, t.Length) : [];

    internal IEnumerable<string> TableTags => _tables.Keys;
}
