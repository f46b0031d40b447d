/*
 * Opens a PDF held in memory through pdfium and reads its info-dictionary strings, file version,
 * security revision, permission bits, tagging flag and signature count into an immutable record.
 * The document is closed before the pin on the caller's byte array is released. Date strings are
 * kept raw and also parsed by ParseDate, which returns null rather than throwing on text it cannot
 * read.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CalraRix.Pdf.Rendering;

/// <summary>
/// The document's own metadata.
/// </summary>
public sealed record PdfDocumentInfo
{
    /// <summary>
    /// Matches D:YYYYMMDDHHmmSS with an optional Z or a signed hours'minutes' offset; every part
    /// after the year is optional, and the pattern is not anchored at the end, so trailing text is
    /// ignored.
    /// </summary>
    static readonly Regex PdfDate = new(
        @"^(?:D:)?(?<y>\d{4})(?<mo>\d{2})?(?<d>\d{2})?(?<h>\d{2})?(?<mi>\d{2})?(?<s>\d{2})?(?:(?<z>Z)|(?<sign>[+-])(?<zh>\d{2})'?(?<zm>\d{2})?'?)?",
        RegexOptions.CultureInvariant);

    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Subject { get; init; }
    public string? Keywords { get; init; }
    public string? Creator { get; init; }
    public string? Producer { get; init; }

    /// <summary>The raw PDF date string, exactly as the file stored it.</summary>
    public string? CreatedText { get; init; }
    public DateTimeOffset? Created { get; init; }
    public string? ModifiedText { get; init; }
    public DateTimeOffset? Modified { get; init; }

    /// <summary>"1.7" or similar — null where it cannot be read.</summary>
    public string? Version { get; init; }

    /// <summary>
    /// 2 for 40-bit RC4, 3 for 128-bit RC4, 4 for 128-bit, 5 / 6 for AES-256.
    /// Null when the document is not encrypted at all.
    /// </summary>
    public int? SecurityRevision { get; init; }

    /// <summary>Raw permission flags, bit numbering as in the 32000-1 spec (bit 3 = 4).</summary>
    public uint Permissions { get; init; }

    public bool IsTagged { get; init; }
    public int SignatureCount { get; init; }

    public bool IsProtected => SecurityRevision is not null;

    /// <summary>
    /// A revision not listed here still reports its number, so null means only that the document is
    /// unencrypted.
    /// </summary>
    public string? Encryption => SecurityRevision switch
    {
        2 => "RC4 40-bit",
        3 => "RC4 128-bit",
        4 => "128-bit",
        5 or 6 => "AES 256-bit",
        null => null,
        var rev => $"security handler revision {rev}"
    };

    /// <summary>
    /// Bit n of the spec is mask 1 &lt;&lt; (n - 1), so bit 3, printing, is 1u &lt;&lt; 2 = 4.
    /// </summary>
    public bool AllowsPrinting => (Permissions & 1u << 2) != 0;
    public bool AllowsChanging => (Permissions & 1u << 3) != 0;
    public bool AllowsCopying => (Permissions & 1u << 4) != 0;
    public bool AllowsComments => (Permissions & 1u << 5) != 0;
    /// <summary>
    /// Bit 9 (1u &lt;&lt; 8) grants form filling on its own only from revision 3 up, while the
    /// comments bit grants it at any revision.
    /// </summary>
    public bool AllowsFillingForms => AllowsComments ||
        (SecurityRevision is >= 3 && (Permissions & 1u << 8) != 0);

    /// <summary>Reads the document's own metadata.</summary>
    public static PdfDocumentInfo Read(byte[] pdf, string? password)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        PdfiumNative.EnsureInitialised();

        // pdfium reads the array in place while the document is open, so the pin must outlive the
        // FPDF_CloseDocument call in the inner finally.
        GCHandle pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            nint document = PdfiumNative.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)pdf.Length, password);
            if (document == nint.Zero)
            {
                uint error = PdfiumNative.FPDF_GetLastError();
                // A null or empty password gets the needs-a-password message and any other
                // password the wrong-password one; every other error code becomes a plain
                // InvalidOperationException.
                throw error == PdfiumNative.FPDF_ERR_PASSWORD
                    ? new PasswordRequiredException(string.IsNullOrEmpty(password)
                        ? "This document needs a password to open."
                        : "That password does not open this document.")
                    : new InvalidOperationException(PdfiumNative.WhyNotOpened(error));
            }

            try
            {
                // pdfium returns -1 for an unencrypted document, which becomes a null
                // SecurityRevision below.
                int revision = PdfiumNative.FPDF_GetSecurityHandlerRevision(document);
                string? created = Meta(document, "CreationDate");
                string? modified = Meta(document, "ModDate");
                // The file version arrives as an integer such as 17 and becomes "1.7"; a failed
                // call or zero gives null. A negative signature count is clamped to 0.
                return new PdfDocumentInfo
                {
                    Title = Meta(document, "Title"),
                    Author = Meta(document, "Author"),
                    Subject = Meta(document, "Subject"),
                    Keywords = Meta(document, "Keywords"),
                    Creator = Meta(document, "Creator"),
                    Producer = Meta(document, "Producer"),
                    CreatedText = created,
                    Created = ParseDate(created),
                    ModifiedText = modified,
                    Modified = ParseDate(modified),
                    Version = PdfiumNative.FPDF_GetFileVersion(document, out int version) != 0 && version > 0
                        ? string.Create(CultureInfo.InvariantCulture, $"{version / 10}.{version % 10}")
                        : null,
                    SecurityRevision = revision < 0 ? null : revision,
                    Permissions = (uint)PdfiumNative.FPDF_GetDocPermissions(document).Value,
                    IsTagged = PdfiumNative.FPDFCatalog_IsTagged(document) != 0,
                    SignatureCount = Math.Max(0, PdfiumNative.FPDF_GetSignatureCount(document)),
                };
            }
            finally { PdfiumNative.FPDF_CloseDocument(document); }
        }
        finally { pin.Free(); }
    }

    static string? Meta(nint document, string tag)
    {
        // The first call passes no buffer and gets back the size in bytes of UTF-16LE text
        // including a two-byte terminator, so 2 or fewer means an empty value.
        ulong bytes = PdfiumNative.FPDF_GetMetaText(document, tag, null, new CULong(0)).Value;
        if (bytes <= 2) return null;
        byte[] buffer = new byte[bytes];
        PdfiumNative.FPDF_GetMetaText(document, tag, buffer, new CULong((nuint)bytes));
        // The terminator is dropped before decoding: a title "Ab" is 6 bytes and 4 are decoded.
        // Whitespace-only values also end up null.
        string text = Encoding.Unicode.GetString(buffer, 0, (int)bytes - 2).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>Parses a PDF date string, or returns null where it cannot.</summary>
    public static DateTimeOffset? ParseDate(string? text)
    {
        if (text is null) return null;
        Match match = PdfDate.Match(text.Trim());
        if (!match.Success) return null;

        // A Z suffix or no zone at all leaves the offset at zero; "-05'30'" gives minus five hours
        // thirty.
        TimeSpan offset = TimeSpan.Zero;
        if (match.Groups["sign"].Success)
        {
            offset = new TimeSpan(Group(match, "zh", 0), Group(match, "zm", 0), 0);
            if (match.Groups["sign"].Value == "-") offset = -offset;
        }

        try
        {
            // Missing month and day default to 1 and missing time fields to 0; an out-of-range
            // field such as month 13 or hour 25 throws and becomes null.
            return new DateTimeOffset(
                Group(match, "y", 0), Group(match, "mo", 1), Group(match, "d", 1),
                Group(match, "h", 0), Group(match, "mi", 0), Group(match, "s", 0), offset);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null; // a field that is sometimes a date is sometimes not.
        }
    }

    /// <summary>
    /// Returns the named group's digits as an integer, or the fallback when that optional group did
    /// not match.
    /// </summary>
    internal static int Group(Match m, string name, int fallback) =>
        m.Groups[name].Success ? int.Parse(m.Groups[name].Value, CultureInfo.InvariantCulture) : fallback;
}
