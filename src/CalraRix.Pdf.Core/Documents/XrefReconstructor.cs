using CalraRix.Pdf.Core.Parsing;
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Reconstructs a cross-reference table by scanning the whole file for object headers, for documents whose
/// <c>startxref</c> pointer or cross-reference tables are missing or wrong.
/// </summary>
internal static class XrefReconstructor
{
    /// <summary>
    /// Scans <paramref name="data"/> for <c>N G obj</c> headers. Where an object appears more than once, the
    /// occurrence latest in the file wins, which by construction is the most recent saved revision.
    /// </summary>
    public static (Dictionary<int, XrefEntry> Entries, PdfDictionary? Trailer) Rebuild(
        byte[] data, out Dictionary<int, List<XrefEntry>> earlier)
    {
        ArgumentNullException.ThrowIfNull(data);

        var entries = new Dictionary<int, XrefEntry>();
        earlier = new Dictionary<int, List<XrefEntry>>();

        // Every occurrence of the three bytes is examined, so the scan costs time linear in the
        // file size.
        for (int index = 0; index + 3 <= data.Length; index++)
        {
            if (data[index] != (byte)'o' || data[index + 1] != (byte)'b' || data[index + 2] != (byte)'j')
            {
                continue;
            }

            // `obj` must follow whitespace, otherwise it is merely a suffix of a longer word somewhere in the
            // file and carries no information about where an object begins.
            if (index == 0 || !PdfCharacters.IsWhitespace(data[index - 1]))
            {
                continue;
            }

            // Generation number: digits immediately preceding `obj`.
            int genEnd = SkipWhitespaceBack(data, index - 1);
            // For "12 0 obj" the generation digits "0" span genStart..genEnd, and the number
            // digits "12" end at objEnd.
            int beforeGeneration = SkipDigitsBack(data, genEnd);

            if (beforeGeneration == genEnd)
            {
                continue; // no generation number, so this is not an object header
            }

            int genStart = beforeGeneration + 1;
            int objEnd = SkipWhitespaceBack(data, beforeGeneration);

            if (objEnd == beforeGeneration)
            {
                continue; // nothing separates the generation from what precedes it
            }

            int numberStart = SkipDigitsBack(data, objEnd);

            if (numberStart == objEnd)
            {
                continue; // no object number before the generation
            }

            int firstDigit = numberStart + 1;

            // A signed object number, or one with more digits than a valid one can have, cannot name an object.
            // It is parsed in full so the error can report the number the file wrote.
            bool signed = firstDigit > 0 &&
                (data[firstDigit - 1] == (byte)'+' || data[firstDigit - 1] == (byte)'-');

            // A sign counts only when it stands alone as the start of a token; a sign glued to a
            // longer word does not.
            bool additive = signed && (firstDigit == 1 ||
                PdfCharacters.IsWhitespace(data[firstDigit - 2]) ||
                PdfCharacters.IsDelimiter(data[firstDigit - 2]));

            // Nine or more digits means the number may be above 999,999,999, which TryReadInt
            // refuses to parse.
            if (additive || objEnd - firstDigit >= 9)
            {
                System.Numerics.BigInteger written = System.Numerics.BigInteger.Parse(
                    System.Text.Encoding.Latin1.GetString(data, firstDigit, objEnd - firstDigit + 1),
                    System.Globalization.CultureInfo.InvariantCulture);

                if (additive && data[firstDigit - 1] == (byte)'-')
                {
                    written = -written;
                }

                // Valid object numbers are 1 to 8,388,607, that is 2^23 - 1.
                if (written < 1 || written > PdfDocument.MaxObjectNumber)
                {
                    throw PdfDocument.ImpossibleObjectNumber(written);
                }
            }

            // The object number must itself stand alone as a token, not be the tail of some longer word.
            if (firstDigit > 0 &&
                !PdfCharacters.IsWhitespace(data[firstDigit - 1]) &&
                !PdfCharacters.IsDelimiter(data[firstDigit - 1]))
            {
                continue;
            }

            if (!TryReadInt(data, firstDigit, objEnd, out int objectNumber) ||
                !TryReadInt(data, genStart, genEnd, out int generation))
            {
                continue;
            }

            // Earlier occurrences of the same number are kept in file order in earlier, so a
            // caller can fall back to them.
            if (entries.TryGetValue(objectNumber, out XrefEntry previous))
            {
                if (!earlier.TryGetValue(objectNumber, out List<XrefEntry>? list))
                {
                    earlier[objectNumber] = list = new List<XrefEntry>();
                }

                list.Add(previous);
            }

            // The offset recorded is the first digit of the object number, where the header
            // begins.
            entries[objectNumber] = XrefEntry.InUse(objectNumber, firstDigit, generation);
        }

        return (entries, MergeTrailers(data));
    }

    /// <summary>
    /// Collects every standalone <c>trailer</c> dictionary in the file and merges them, the latest taking
    /// precedence.
    /// </summary>
    /// <remarks>
    /// Without this, a rebuilt table has no trailer at all, so <c>/Root</c> is lost. The classic reader always
    /// supplies one (PDF 32000-1:2008 7.5.6).
    ///
    /// A trailer with an unparseable dictionary is skipped rather than failing the whole reconstruction: one
    /// damaged trailer does not make the file unrecoverable when another supplies the same information.
    /// </remarks>
    private static PdfDictionary? MergeTrailers(byte[] data)
    {
        const string keyword = "trailer";
        PdfDictionary? merged = null;

        // Keyword matches are not checked against word boundaries; a parse that does not yield a
        // trailer-like dictionary discards a false hit.
        for (int index = 0; index + keyword.Length <= data.Length; index++)
        {
            var matches = true;
            for (int offset = 0; offset < keyword.Length; offset++)
            {
                if (data[index + offset] != (byte)keyword[offset])
                {
                    matches = false;
                    break;
                }
            }

            if (!matches)
            {
                continue;
            }

            try
            {
                var parser = new Parser(new Lexer(data) { Position = index + keyword.Length });
                if (parser.ParseValue() is PdfDictionary trailer && LooksLikeATrailer(trailer))
                {
                    // Later trailers overwrite earlier keys because Set replaces entries.
                    merged ??= new PdfDictionary();
                    foreach (PdfName key in trailer.Keys)
                    {
                        PdfObject? value = trailer.Get(key);
                        if (value is not null)
                        {
                            merged.Set(key, value);
                        }
                    }
                }
            }
            catch
            {
                // A damaged trailer is skipped; another may carry the same information.
            }
        }

        // A trailer is accepted without /Root; any one of the keys LooksLikeATrailer checks is enough.
        return merged;
    }

    private static bool LooksLikeATrailer(PdfDictionary dictionary) =>
        dictionary.ContainsKey(PdfName.Root) || dictionary.ContainsKey(new PdfName("Size")) ||
        dictionary.ContainsKey(new PdfName("Encrypt")) ||
        dictionary.ContainsKey(new PdfName("Info")) || dictionary.ContainsKey(new PdfName("ID"));

    private static int SkipWhitespaceBack(byte[] data, int index)
    {
        while (index >= 0 && PdfCharacters.IsWhitespace(data[index]))
        {
            index--;
        }

        return index;
    }

    private static int SkipDigitsBack(byte[] data, int index)
    {
        while (index >= 0 && data[index] >= (byte)'0' && data[index] <= (byte)'9')
        {
            index--;
        }

        return index;
    }

    private static bool TryReadInt(byte[] data, int start, int end, out int value)
    {
        value = 0;

        // Nine or more digits are refused, so the value is at most 999,999,999 and the int cannot
        // overflow.
        if (end - start >= 9)
        {
            return false; // more digits than any object number can have
        }

        for (int index = start; index <= end; index++)
        {
            value = value * 10 + (data[index] - (byte)'0');
        }

        return true;
    }
}
