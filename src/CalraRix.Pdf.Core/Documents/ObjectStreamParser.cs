/*
 * Unpacks an object stream by reading its /N and /First integers, decoding the stream within the
 * caller's budget, and then reading a header of N number/offset pairs with one parser. Each object
 * is parsed afterwards by a fresh parser starting at /First plus its offset. The objects come back
 * as generation-0 indirect objects in header order, and any malformed header or out-of-range
 * offset throws PdfFormatException.
 */
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>Unpacks ObjectStreams (1.5+): compressed bundles of COS objects.</summary>
internal static class ObjectStreamParser
{
    public static IReadOnlyList<PdfIndirectObject> Parse(PdfStream stream, DecodeBudget budget)
    {
        var count = RequireInt(stream, "N");
        var first = RequireInt(stream, "First");
        if (count < 0 || first < 0)
            throw new PdfFormatException($"Object stream has /N {count} and /First {first}", 0);

        var data = StreamDecoder.Decode(stream, budget);
        if (first > data.Length)
            throw new PdfFormatException(
                $"Object stream's /First {first} is past its end ({data.Length} bytes)", 0);
        // Reject counts the stream can't hold before allocating N slots.
        if (count > (first + 1) / 2)
            throw new PdfFormatException(
                $"Object stream claims {count} objects in a header of {first} bytes", 0);

        var index = new Parser(new Lexer(data)) { Budget = budget };
        var entries = new (int Number, int Offset)[count];
        for (var i = 0; i < count; i++)
        {
            var number = ExpectInteger(index.ParseValue());
            var offset = ExpectInteger(index.ParseValue());
            // The sum is widened to long so a large offset cannot wrap past int.MaxValue and slip
            // under data.Length.
            if (offset < 0 || (long)first + offset > data.Length)
                throw new PdfFormatException(
                    $"Object {number} in an object stream is at {offset}, outside it", 0);
            entries[i] = (number, offset);
        }

        var objects = new List<PdfIndirectObject>(count);
        foreach (var (number, offset) in entries)
        {
            // Header offsets are relative to /First, so /First 20 with offset 7 starts parsing at
            // byte 27.
            var parser = new Parser(new Lexer(data) { Position = first + offset }) { Budget = budget };
            objects.Add(new PdfIndirectObject(number, 0, parser.ParseValue()));
        }
        return objects;
    }

    private static int RequireInt(PdfStream stream, string key)
    {
        if (stream.Get(new PdfName(key)) is not PdfInteger value)
            throw new PdfFormatException($"Object stream is missing /{key}", 0);
        return (int)value.Value;
    }

    private static int ExpectInteger(PdfObject value)
    {
        // The range check guarantees the narrowing cast below cannot truncate.
        if (value is not PdfInteger { Value: >= int.MinValue and <= int.MaxValue } integer)
            throw new PdfFormatException("Malformed object-stream header", 0);
        return (int)integer.Value;
    }
}
