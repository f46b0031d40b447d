using System.Text;
using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>
/// Turns a caller's password string into the spelling a PDF library's own string-to-bytes conversion will
/// reproduce.
/// </summary>
public static class PasswordSpelling
{
    /// <summary>
    /// The string whose code units, copied byte by byte, give the PDFDoc-Encoding bytes of
    /// <paramref name="password"/> — that is, those bytes read as Latin-1. Null when the password has no
    /// PDFDoc-Encoding, or when that spelling equals the password itself. The intermediate bytes are cleared.
    /// </summary>
    /// <param name="password">The password exactly as typed.</param>
    public static string? ForPdfium(string password)
    {
        // Null from EncodePdfDoc means a character has no PDFDoc byte, so no alternative spelling
        // exists.
        byte[]? bytes = TextStrings.EncodePdfDoc(password);
        if (bytes is null)
            return null;
        // Latin-1 maps each byte 0 to 255 to the code unit of the same value, so for example byte
        // 0x80 becomes U+0080.
        string wideSpelling = Encoding.Latin1.GetString(bytes);
        SecretBytes.Clear(bytes);
        // Returning null when the spellings match tells the caller there is no second candidate
        // worth trying.
        return wideSpelling != password ? wideSpelling : null;
    }
}
