using System.Text;
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Navigation;

/// <summary>PDF text strings: how a PDF stores text that is not plain ASCII &#8212; a
/// document's title, an author, the destination a bookmark names or the page a link opens
/// on. A text string is either Unicode, marked at the front by a byte-order mark, or in
/// PDFDocEncoding; this gives back its characters and encodes text back into
/// PDFDocEncoding.</summary>
public static class TextStrings
{
    private const char LanguageMarker = '\u001B';

    /// <summary>The characters a PDF string object reads as.</summary>
    public static string Decode(PdfString value) => Decode(value.Bytes);

    /// <summary>The character a PDF text string or name reads as, from either of its
    /// encodings &#8212; a leading byte-order mark settles which, and with none each byte
    /// reads as PDFDocEncoding. The language marks a Unicode string may carry between its
    /// runs are left out.</summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        // Big-endian UTF-16 mark; the mark itself is not part of the text.
        if (bytes.Length >= 2 && bytes[0] == 254 && bytes[1] == 255)
            return WithoutLanguageMarks(Encoding.BigEndianUnicode.GetString(bytes[2..]));
        // Little-endian UTF-16 mark.
        if (bytes.Length >= 2 && bytes[0] == 255 && bytes[1] == 254)
            return WithoutLanguageMarks(Encoding.Unicode.GetString(bytes[2..]));
        // UTF-8 mark.
        if (bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191)
            return WithoutLanguageMarks(Encoding.UTF8.GetString(bytes[3..]));

        // With no mark every byte is one character, so the length is known in advance.
        var builder = new StringBuilder(bytes.Length);
        foreach (byte b in bytes)
            builder.Append(FromPdfDoc(b));
        return builder.ToString();
    }

    /// <summary>A text value read as a single line: leading and trailing control
    /// characters and blanks are dropped, and any run of them between two words reads as
    /// one separating blank.</summary>
    public static string DecodeLine(PdfString value)
    {
        string text = Decode(value);
        var builder = new StringBuilder(text.Length);
        bool blankPending = false;
        foreach (char c in text)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                // A blank before any text stays unarmed, and one after the last word is never
                // written, so "\t A  B \n" reads as "A B".
                blankPending = builder.Length > 0;
                continue;
            }

            if (blankPending)
                builder.Append(' ');

            builder.Append(c);
            blankPending = false;
        }

        return builder.ToString();
    }

    /// <summary>Takes the language marks out of a text string that carries them &#8212;
    /// each marker opens or closes a hidden run, and everything inside such a run is left
    /// out along with the markers. A string with no marker goes back unchanged.</summary>
    private static string WithoutLanguageMarks(string text)
    {
        // Most strings carry no marker, so they skip the copy.
        if (text.IndexOf(LanguageMarker) < 0) return text;
        var builder = new StringBuilder(text.Length);
        bool hidden = false;
        foreach (char c in text)
        {
            // Markers pair up; an unclosed one hides everything after it to the end.
            if (c == LanguageMarker) hidden = !hidden;
            else if (!hidden) builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>A text value as PDFDocEncoding bytes, each character as one byte; null
    /// where a character is not in the encoding.</summary>
    /// <remarks>The bytes are allocated as SecretBytes and cleared again when the text
    /// cannot be encoded.</remarks>
    public static byte[]? EncodePdfDoc(string text)
    {
        byte[] bytes = Encryption.SecretBytes.New(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // One character outside the table fails the whole string rather than dropping or
            // replacing it.
            if (!PdfDocBytes.Value.TryGetValue(text[i], out byte value))
            {
                // Bytes already written are wiped before giving up, since the buffer came from
                // SecretBytes.
                Encryption.SecretBytes.Clear(bytes);
                return null;
            }
            bytes[i] = value;
        }

        return bytes;
    }

    /// <summary>The character a PDFDocEncoding byte stands for; bytes the encoding shares
    /// with ISO Latin-1 read as that.</summary>
    private static char FromPdfDoc(byte b) => b switch
    {
        0x18 => '˘', 0x19 => 'ˇ', 0x1A => 'ˆ', 0x1B => '˙', 0x1C => '˝', 0x1D => '˛',
        0x1E => '˚', 0x1F => '˜', 0x80 => '•', 0x81 => '†', 0x82 => '‡', 0x83 => '…',
        0x84 => '—', 0x85 => '–', 0x86 => 'ƒ', 0x87 => '⁄', 0x88 => '‹', 0x89 => '›',
        0x8A => '−', 0x8B => '‰', 0x8C => '„', 0x8D => '“', 0x8E => '”', 0x8F => '‘',
        0x90 => '’', 0x91 => '‚', 0x92 => '™', 0x93 => 'ﬁ', 0x94 => 'ﬂ', 0x95 => 'Ł',
        0x96 => 'Œ', 0x97 => 'Š', 0x98 => 'Ÿ', 0x99 => 'Ž', 0x9A => 'ı', 0x9B => 'ł',
        0x9C => 'œ', 0x9D => 'š', 0x9E => 'ž', 0xA0 => '€',
        _ => (char)b
    };

    /// <summary>
    /// The reverse table is built from FromPdfDoc, so decode and encode cannot disagree; byte 0 is
    /// left out, so a NUL character never encodes.
    /// </summary>
    private static readonly Lazy<Dictionary<char, byte>> PdfDocBytes = new(() =>
    {
        var bytes = new Dictionary<char, byte>();
        // A later byte wins where two bytes decode to the same character.
        for (int b = 1; b <= 0xFF; b++)
            bytes[FromPdfDoc((byte)b)] = (byte)b;
        return bytes;
    });
}
