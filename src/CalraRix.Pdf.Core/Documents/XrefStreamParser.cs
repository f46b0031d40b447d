/*
 * Turns a cross-reference stream into XrefEntry rows. /W fixes the byte layout of each row, the
 * stream is decoded under the shared budget, and /Index (or 0 up to /Size) names the object
 * numbers the rows describe. Rows go in with TryAdd, so an object number already present keeps its
 * entry.
 */
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Parses a cross-reference stream (PDF 32000-1:2008 7.5.8) into cross-reference entries.
/// </summary>
internal static class XrefStreamParser
{
    public static void Parse(PdfStream stream, Dictionary<int, XrefEntry> entries, DecodeBudget budget)
    {
        if (stream.Get(new PdfName("W")) is not PdfArray widthsArray || widthsArray.Count < 3)
        {
            throw new PdfFormatException("Cross-reference stream is missing a valid /W", 0);
        }

        int type = FieldWidth(widthsArray, 0);
        int field2 = FieldWidth(widthsArray, 1);
        int field3 = FieldWidth(widthsArray, 2);
        // Summed as long so that three widths, each up to int.MaxValue, cannot overflow; a zero
        // width means that field is absent from every row, and /W [1 2 1] makes 4-byte rows.
        long totalWidth = (long)type + field2 + field3;

        if (totalWidth == 0)
        {
            throw new PdfFormatException("Cross-reference stream has a zero-width row", 0);
        }

        if (totalWidth > int.MaxValue)
        {
            throw new PdfFormatException("Cross-reference stream row is too wide", 0);
        }

        int rowWidth = (int)totalWidth;

        byte[] rows = StreamDecoder.Decode(stream, budget);

        int cursor = 0;
        // The cursor runs on across subsections: for /Index [0 3 10 2] the first three rows become
        // objects 0 to 2, and the next two become objects 10 and 11.
        foreach ((int first, int count) in ReadIndex(stream))
        {
            for (int i = 0; i < count; i++)
            {
                if (rows.Length - cursor < rowWidth)
                {
                    return; // a truncated stream yields whatever complete rows it holds
                }

                // With no type field, every row is type 1, an in-use object.
                long entryType = type == 0 ? 1 : ReadBigEndian(rows, cursor, type);
                long field2Value = ReadBigEndian(rows, cursor + type, field2);
                long field3Value = ReadBigEndian(rows, cursor + type + field2, field3);
                cursor += rowWidth;

                // The limit counts every entry already in the passed dictionary and is checked
                // before each row, whether or not that row ends up added.
                if (entries.Count >= budget.MaxXrefEntries)
                {
                    throw budget.TooManyXrefEntries();
                }

                int objectNumber = first + i;

                switch (entryType)
                {
                    case 0:
                        entries.TryAdd(objectNumber, XrefEntry.Free(objectNumber, (int)field3Value));
                        break;
                    case 1:
                        entries.TryAdd(
                            objectNumber, XrefEntry.InUse(objectNumber, field2Value, (int)field3Value));
                        break;
                    case 2:
                        entries.TryAdd(
                            objectNumber, XrefEntry.Compressed(objectNumber, (int)field2Value, (int)field3Value));
                        break;
                        // Types 3 and above are reserved by the specification and ignored.
                }
            }
        }
    }

    private static IEnumerable<(int First, int Count)> ReadIndex(PdfStream stream)
    {
        PdfObject? indexValue = stream.Get(new PdfName("Index"));

        if (indexValue is PdfArray index)
        {
            // Reads /Index as first/count pairs; an odd trailing element, or a pair that is not
            // two integers, is skipped.
            for (int i = 0; i + 1 < index.Count; i += 2)
            {
                if (index[i] is PdfInteger first && index[i + 1] is PdfInteger count)
                {
                    yield return ((int)first.Value, (int)count.Value);
                }
            }

            yield break;
        }

        // Without /Index the rows cover objects 0 up to /Size; a missing /Size gives no rows.
        int size = stream.Get(PdfName.Size) is PdfInteger sizeValue ? (int)sizeValue.Value : 0;
        yield return (0, size);
    }

    private static int FieldWidth(PdfArray w, int index)
    {
        if (w[index] is not PdfInteger number || number.Value < 0 || number.Value > int.MaxValue)
        {
            throw new PdfFormatException("Invalid /W entry in cross-reference stream", 0);
        }

        return (int)number.Value;
    }

    /// <summary>
    /// Reads width bytes most significant first: bytes 0x01 0x2C with width 2 give 300, and width 0
    /// gives 0.
    /// </summary>
    private static long ReadBigEndian(byte[] data, int offset, int width)
    {
        long value = 0;
        for (int i = 0; i < width; i++)
        {
            value = (value << 8) | data[offset + i];
        }

        return value;
    }
}
