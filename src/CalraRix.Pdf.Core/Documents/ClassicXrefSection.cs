using System.Collections.Generic;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>Reads a classic <c>xref</c> section and its <c>trailer</c> dictionary at a known offset.</summary>
internal static class ClassicXrefSection
{
    /// <summary>
    /// Reads the section at <paramref name="offset"/>, adding its entries to
    /// <paramref name="entries"/> without replacing ones already present. The first writer wins
    /// because the caller walks the section chain from the newest section to the oldest.
    /// </summary>
    public static PdfDictionary Read(
        byte[] data,
        int offset,
        Dictionary<int, XrefEntry> entries)
    {
        var lexer = new Lexer(data) { Position = offset };
        var keyword = lexer.ReadToken();
        if (keyword.Type != TokenType.Keyword || keyword.Text != "xref")
        {
            throw new PdfFormatException("Expected the 'xref' keyword", keyword.Offset);
        }

        ReadSubsections(lexer, entries);

        var trailerKeyword = lexer.ReadToken();
        if (trailerKeyword.Type != TokenType.Keyword || trailerKeyword.Text != "trailer")
        {
            throw new PdfFormatException("Expected the 'trailer' keyword", trailerKeyword.Offset);
        }

        if (new Parser(lexer).ParseValue() is not PdfDictionary trailer)
        {
            throw new PdfFormatException("Trailer is not a dictionary", lexer.Position);
        }

        return trailer;
    }

    private static void ReadSubsections(Lexer lexer, Dictionary<int, XrefEntry> entries)
    {
        // A section ends at "trailer". Anything that cannot be a subsection header is an error;
        // classic sections have no other way to continue.
        while (true)
        {
            int start = lexer.Position;
            var first = lexer.ReadToken();
            if (first.Type == TokenType.Keyword && first.Text == "trailer")
            {
                // The position is rewound so Read can consume "trailer" itself and check it.
                lexer.Position = start;
                return;
            }

            if (first.Type != TokenType.Integer)
            {
                throw new PdfFormatException("Expected a subsection header or 'trailer'", first.Offset);
            }

            var countToken = lexer.ReadToken();
            if (countToken.Type != TokenType.Integer)
            {
                throw new PdfFormatException("Expected the subsection object count", countToken.Offset);
            }

            // The header's first integer is the number of the subsection's first object; entries
            // then run consecutively from it.
            int number = (int)first.IntegerValue;
            int count = (int)countToken.IntegerValue;
            // A count of zero gives an empty subsection; a negative count also reads no entries.
            for (int i = 0; i < count; i++)
            {
                var offsetToken = lexer.ReadToken();
                var generation = lexer.ReadToken();
                var type = lexer.ReadToken();
                if (offsetToken.Type != TokenType.Integer
                    || generation.Type != TokenType.Integer
                    || type.Type != TokenType.Keyword)
                {
                    // Each entry is exactly three tokens: offset, generation and an "n" or "f"
                    // keyword.
                    throw new PdfFormatException("Malformed cross-reference entry", offsetToken.Offset);
                }

                int objectNumber = number + i;
                int gen = (int)generation.IntegerValue;
                XrefEntry entry;
                switch (type.Text)
                {
                    case "n": entry = XrefEntry.InUse(objectNumber, offsetToken.IntegerValue, gen); break;
                    // A free entry's first field is the next free object number, not an offset, so
                    // it is not kept.
                    case "f": entry = XrefEntry.Free(objectNumber, gen); break;
                    default:
                        throw new PdfFormatException(
                            $"Invalid cross-reference entry type '{type.Text}'",
                            type.Offset);
                }

                // TryAdd keeps the entry from the newer section that was read first; older
                // sections cannot overwrite it.
                entries.TryAdd(objectNumber, entry);
            }
        }
    }
}
