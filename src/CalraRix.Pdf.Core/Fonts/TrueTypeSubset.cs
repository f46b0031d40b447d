/*
 * Cuts a TrueType font down to a set of glyphs while every glyph keeps its number. Make first
 * gathers the requested glyphs, glyph 0, and every component that composite glyphs pull in. It
 * then rebuilds glyf with the slots of unkept glyphs left empty and writes a long-format loca over
 * it. Next it patches head, shrinks post to a version 3 header and copies the other listed tables.
 * Assemble lays these out as an sfnt in tag order, and the checksum adjustment in head is then
 * worked out over the finished file.
 */
using System.Buffers.Binary;

namespace CalraRix.Pdf.Core.Fonts;

/// <summary>Cuts a TrueType font down to the glyphs actually used.</summary>
internal static class TrueTypeSubset
{
    /// <summary>
    /// Only these tables go into the subset. A listed tag the font lacks is skipped, and any table
    /// not listed is dropped.
    /// </summary>
    private static readonly string[] Kept =
        ["OS/2", "cmap", "cvt ", "fpgm", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name", "post", "prep"];

    /// <summary>A rebuilt sfnt holding only these glyphs (plus everything they are built from).</summary>
    public static byte[] Make(TrueTypeFont font, IEnumerable<int> glyphs)
    {
        if (!font.HasTable("glyf") || !font.HasTable("loca"))
            throw new FormatException("This font has no TrueType outlines to cut a subset from.");

        // This has GlyphCount+1 entries, each clamped into glyf and never decreasing, so every
        // slice taken below stays inside the table.
        var offsets = Loca(font);
        var glyf = font.Table("glyf");

        // Keeping a glyph drags in anything it is built from, so think it all through first.
        var kept = new SortedSet<int> { 0 };
        // Numbers outside 1..GlyphCount-1 are dropped, since glyph 0 is already kept. Duplicates
        // do no harm because kept.Add refuses a second visit.
        var waiting = new Stack<int>(glyphs.Where(g => g > 0 && g < font.GlyphCount));
        while (waiting.Count > 0)
        {
            var glyph = waiting.Pop();
            if (!kept.Add(glyph)) continue;
            // A component is pushed only if it is not yet kept, so composites that refer to each
            // other in a cycle still end.
            foreach (var below in Components(glyf, offsets, glyph))
                if (below > 0 && below < font.GlyphCount && !kept.Contains(below)) waiting.Push(below);
        }

        // Every glyph keeps its slot, so the glyph numbers stay as they are;
        // a glyph that is not kept is left empty.
        var bodies = new MemoryStream();
        var positions = new int[font.GlyphCount + 1];

        for (var g = 0; g < font.GlyphCount; g++)
        {
            positions[g] = (int)bodies.Length;
            if (kept.Contains(g) && offsets[g + 1] > offsets[g])
            {
                bodies.Write(glyf.Slice(offsets[g], offsets[g + 1] - offsets[g]));
                // Each body is padded to an even length, so every position written to loca is
                // even.
                if (bodies.Length % 2 != 0) bodies.WriteByte(0);
            }
        }
        positions[font.GlyphCount] = (int)bodies.Length;

        var newLoca = new byte[(font.GlyphCount + 1) * 4];
        for (var g = 0; g <= font.GlyphCount; g++)
            BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(g * 4), (uint)positions[g]);

        // The new loca is the long kind, and the checksum adjustment is worked out again below.
        var head = font.Table("head").ToArray();
        // Offset 50 is indexToLocFormat, and 1 matches newLoca's four-byte entries. Offset 8 is
        // checkSumAdjustment, which is zeroed so head's record checksum and the whole-file sum are
        // taken without it.
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0);

        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var tag in Kept)
        {
            if (!font.HasTable(tag)) continue;
            tables[tag] = tag switch
            {
                "glyf" => bodies.ToArray(),
                "loca" => newLoca,
                "head" => head,
                "post" => PostWithoutNames(font.Table("post")),
                _ => font.Table(tag).ToArray()
            };
        }

        var file = Assemble(tables);
        var whole = Checksum(file);
        var headAt = TableOffset(file, "head");
        // The adjustment is 0xB1B0AFBA minus the sum of the whole file, wrapping on underflow.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(headAt + 8), unchecked(0xB1B0AFBA - whole));
        return file;
    }

    private static byte[] PostWithoutNames(ReadOnlySpan<byte> post)
    {
        // post version 3 names no glyphs, so only the fixed header is kept.
        var small = new byte[32];
        post.Slice(0, Math.Min(32, post.Length)).CopyTo(small);
        // 0x00030000 is version 3.0 in 16.16 fixed point. A source shorter than 32 bytes leaves
        // the rest zero.
        BinaryPrimitives.WriteUInt32BigEndian(small, 0x00030000);
        return small;
    }

    private static int[] Loca(TrueTypeFont font)
    {
        var loca = font.Table("loca");
        var result = new int[font.GlyphCount + 1];
        var glyfLength = font.Table("glyf").Length;
        for (var g = 0; g <= font.GlyphCount; g++)
        {
            var at = font.LongLoca ? g * 4 : g * 2;
            // An entry past the end of loca reads as the end of glyf. Short entries hold half the
            // offset, so 0x0010 means byte 32.
            var value = at + (font.LongLoca ? 4 : 2) > loca.Length ? glyfLength
                      : font.LongLoca ? (int)BinaryPrimitives.ReadUInt32BigEndian(loca.Slice(at))
                      : BinaryPrimitives.ReadUInt16BigEndian(loca.Slice(at)) * 2;
            result[g] = Math.Clamp(value, 0, glyfLength);
        }
        // An entry that goes backwards is raised to its predecessor, which turns it into an empty
        // glyph rather than a negative length.
        for (var g = 1; g <= font.GlyphCount; g++) result[g] = Math.Max(result[g], result[g - 1]);
        return result;
    }

    /// <summary>The glyphs a composite glyph is built from. Nothing for any other kind.</summary>
    private static IEnumerable<int> Components(ReadOnlySpan<byte> glyf, int[] offsets, int glyph)
    {
        var found = new List<int>();
        var at = offsets[glyph];
        var end = offsets[glyph + 1];
        // Only a glyph with a negative contour count in its first two bytes is composite. Anything
        // shorter than the 10-byte glyph header has no components.
        if (end - at < 10 || BinaryPrimitives.ReadInt16BigEndian(glyf.Slice(at)) >= 0) return found;

        var position = at + 10;
        while (position + 4 <= end)
        {
            var flags = BinaryPrimitives.ReadUInt16BigEndian(glyf.Slice(position));
            found.Add(BinaryPrimitives.ReadUInt16BigEndian(glyf.Slice(position + 2)));
            // Flag 0x0001 makes the two arguments words, not bytes. The scale then takes 2, 4 or 8
            // bytes. For example, flags 0x0021 with no scale step 8 bytes, and the loop continues
            // because 0x0020 is set.
            position += 4 + ((flags & 0x0001) != 0 ? 4 : 2);
            if ((flags & 0x0008) != 0) position += 2;
            else if ((flags & 0x0040) != 0) position += 4;
            else if ((flags & 0x0080) != 0) position += 8;
            if ((flags & 0x0020) == 0) break;
        }
        return found;
    }

    /// <summary>Puts the tables together under their sfnt header and records.</summary>
    private static byte[] Assemble(SortedDictionary<string, byte[]> tables)
    {
        var count = tables.Count;
        var power = 1;
        var exponent = 0;
        // For 13 tables this gives power 8 and exponent 3. Those become searchRange 128 and
        // rangeShift 13*16-128 = 80.
        while (power * 2 <= count) { power *= 2; exponent++; }

        var file = new MemoryStream();
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(header, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], (ushort)count);
        BinaryPrimitives.WriteUInt16BigEndian(header[6..], (ushort)(power * 16));
        BinaryPrimitives.WriteUInt16BigEndian(header[8..], (ushort)exponent);
        BinaryPrimitives.WriteUInt16BigEndian(header[10..], (ushort)(count * 16 - power * 16));
        file.Write(header);

        // Bodies start after the 12-byte header and one 16-byte record per table. Each body is
        // padded to four bytes so the next offset is aligned, while the length recorded stays
        // unpadded.
        var bodyStart = 12 + count * 16;
        var records = new MemoryStream();
        var bodies = new MemoryStream();
        // The ordinal SortedDictionary yields ascending tags, which the directory's binary-search
        // fields assume. "OS/2" comes before the lowercase tags.
        foreach (var (tag, data) in tables)
        {
            Span<byte> record = stackalloc byte[16];
            System.Text.Encoding.ASCII.GetBytes(tag.AsSpan(), record);
            BinaryPrimitives.WriteUInt32BigEndian(record[4..], Checksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(record[8..], (uint)(bodyStart + bodies.Length));
            BinaryPrimitives.WriteUInt32BigEndian(record[12..], (uint)data.Length);
            records.Write(record);
            bodies.Write(data);
            while (bodies.Length % 4 != 0) bodies.WriteByte(0);
        }

        file.Write(records.ToArray());
        file.Write(bodies.ToArray());
        return file.ToArray();
    }

    /// <summary>The sum of the data, taken four bytes at a time. A checksum adjustment is built from this.</summary>
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        unchecked
        {
            uint sum = 0;
            for (var i = 0; i < data.Length; i += 4)
            {
                uint word = 0;
                // A final partial word is zero-filled on the right, so trailing bytes 0x12 0x34
                // add 0x12340000.
                for (var b = 0; b < 4; b++) word = (word << 8) | (i + b < data.Length ? data[i + b] : 0u);
                sum += word;
            }
            return sum;
        }
    }

    private static int TableOffset(byte[] file, string tag)
    {
        // This reads back the directory Assemble wrote: the count at byte 4, the records from byte
        // 12 and each offset at record+8.
        var count = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(4));
        for (var t = 0; t < count; t++)
        {
            var at = 12 + t * 16;
            if (System.Text.Encoding.ASCII.GetString(file, at, 4) == tag)
                return (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 8));
        }
        throw new InvalidOperationException("No '" + tag + "' table was written.");
    }

}
