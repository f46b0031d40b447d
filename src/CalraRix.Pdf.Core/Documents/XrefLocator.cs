using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Locates the <c>startxref</c> pointer that every conforming file carries just before its final <c>%%EOF</c>,
/// and confirms that the file really ends where it claims to.
/// </summary>
internal static class XrefLocator
{
    /// <summary>
    /// The pointer must occur in the last kibibyte of the file. PDF 32000-1:2008 7.5.5 places it there, so
    /// searching further would only let us wander into page content and treat a stray string as structure.
    /// </summary>
    private const int TailWindow = 1024;

    private const string Eof = "%%EOF";


    /// <summary>
    /// Returns the byte offset the last <c>startxref</c> names, which is where the document's newest
    /// cross-reference structures begin.
    /// </summary>
    public static long FindStartXref(byte[] data)
    {
        // The search runs backwards from the end of the file, so where several pointers exist the
        // newest one is found first.
        ArgumentNullException.ThrowIfNull(data);

        // For a file shorter than the window the search covers the whole file; Math.Max keeps the
        // start from going negative.
        int windowStart = Math.Max(0, data.Length - TailWindow);
        int keyword = LastIndexOf(data, "startxref", windowStart);

        // A revision that ended its last object mid-write, a truncated download, or a thing that is not a PDF
        // at all: in each case there is no pointer to the end of the document, and without it nothing that
        // follows is trustworthy.
        if (keyword < 0)
        {
            // The second, unbounded search only chooses the message: it separates a file that
            // never had a pointer from one whose tail was cut off.
            throw new PdfFormatException(
                LastIndexOf(data, "startxref", 0) < 0
                    ? "Missing 'startxref', file has no usable cross-reference pointer"
                    : "This file's last 'startxref' is not in its trailer, so the end of the file is missing and any pointer still in it describes an older revision",
                data.Length);
        }

        var lexer = new Lexer(data) { Position = keyword + "startxref".Length };
        Token value = lexer.ReadToken();

        if (value.Type != TokenType.Integer)
        {
            throw new PdfFormatException(
                "Expected the cross-reference offset after 'startxref'", value.Offset);
        }

        // What must follow the offset, allowing for whitespace, is the keyword `%%EOF` that ends the whole
        // document. Another object header or another structure after it means that this pointer, although
        // present and in the tail, is answering for a file whose end was cut off: a revision appended onto the
        // end leaves its own `startxref` behind (PDF 32000-1:2008 7.5.6).
        if (!NothingFollows(data, lexer.Position))
        {
            throw new PdfFormatException(
                "This file continues past its last 'startxref', so a revision was appended whose own pointer " +
                "is gone and this one describes the document as it was before it",
                data.Length);
        }

        // The offset is returned unchecked against the file length; the reader rejects one that is
        // out of range.
        return value.IntegerValue;
    }

    /// <summary>True when there is nothing after <paramref name="after"/> except the closing keyword.</summary>
    private static bool NothingFollows(byte[] data, int after)
    {
        int position = after;
        while (position < data.Length && PdfCharacters.IsWhitespace(data[position]))
        {
            position++;
        }

        // Too few bytes remain to hold the keyword, so the file passes only when nothing at all
        // follows the offset.
        if (position + Eof.Length > data.Length)
        {
            return position >= data.Length;
        }

        for (int index = 0; index < Eof.Length; index++)
        {
            if (data[position + index] != (byte)Eof[index])
            {
                return false;
            }
        }

        // After the keyword, nothing that only a later revision or a damaged file would write may follow.
        return !ContainsStructure(data, position + Eof.Length);
    }

    /// <summary>True when structure that only a revision or a damaged file would have left is present.</summary>
    private static bool ContainsStructure(byte[] data, int from)
    {
        ReadOnlySpan<string> keywords = ["obj", "stream", "xref", "trailer", "startxref"];

        foreach (string keyword in keywords)
        {
            // Any of these keywords after the end marker counts, even inside trailing bytes that
            // are not structure.
            if (from < data.Length && LastIndexOf(data, keyword, from) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Index of the last occurrence of <paramref name="needle"/> at or after <paramref name="from"/>, or -1.</summary>
    private static int LastIndexOf(byte[] data, string needle, int from)
    {
        // Scanning from the end means the first hit is the last occurrence; a needle longer than
        // the data gives a negative start and returns -1 at once.
        for (int index = data.Length - needle.Length; index >= from; index--)
        {
            var found = true;
            for (int offset = 0; offset < needle.Length; offset++)
            {
                if (data[index + offset] != (byte)needle[offset])
                {
                    found = false;
                    break;
                }
            }

            if (found)
            {
                return index;
            }
        }

        return -1;
    }
}
