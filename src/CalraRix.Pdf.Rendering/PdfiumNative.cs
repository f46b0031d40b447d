/*
 * Declares the entry points into the native pdfium library for opening documents, reading
 * metadata, rendering pages into pdfium-owned bitmaps, drawing form fields and reading character
 * positions, plus texts for load errors. EnsureInitialised must run before the other calls, and
 * the Lazy ensures FPDF_InitLibrary runs once even when several threads ask at the same moment.
 * Handles come back as nint and are released with the matching close, destroy or exit call.
 */
using System.Runtime.InteropServices;

namespace CalraRix.Pdf.Rendering;

/// <summary>
/// The FPDF_* calls Keen needs — nothing else.
/// </summary>
internal static class PdfiumNative
{
    const string Pdfium = "pdfium";

    /// <summary>
    /// Render flags for the page-drawing calls: FPDF_ANNOT also draws annotations, and
    /// FPDF_PRINTING renders as for printing.
    /// </summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_PRINTING = 0x0800;
    /// <summary>
    /// The FPDF_GetLastError code for a missing or wrong password, which Read turns into
    /// PasswordRequiredException.
    /// </summary>
    public const uint FPDF_ERR_PASSWORD = 4;

    static readonly Lazy<bool> Initialised = new(() =>
    {
        FPDF_InitLibrary();
        return true;
    });

    [DllImport(Pdfium)] private static extern void FPDF_InitLibrary();
    public static void EnsureInitialised() => _ = Initialised.Value;

    /// <summary>
    /// The password is marshalled as UTF-8 and may be null; a zero handle means failure, with the
    /// reason in FPDF_GetLastError.
    /// </summary>
    [DllImport(Pdfium)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(Pdfium)] public static extern void FPDF_CloseDocument(nint document);
    [DllImport(Pdfium)] public static extern uint FPDF_GetLastError();
    [DllImport(Pdfium)] public static extern int FPDF_GetPageCount(nint document);
    /// <summary>
    /// CULong matches C unsigned long, which is 32 bits on Windows and 64 bits on most 64-bit Unix
    /// systems.
    /// </summary>
    [DllImport(Pdfium)] public static extern CULong FPDF_GetDocPermissions(nint document);
    [DllImport(Pdfium)] public static extern int FPDF_GetSecurityHandlerRevision(nint document);
    [DllImport(Pdfium)] public static extern int FPDF_GetFileVersion(nint document, out int version);
    [DllImport(Pdfium)] public static extern int FPDFCatalog_IsTagged(nint document);
    [DllImport(Pdfium)] public static extern int FPDF_GetSignatureCount(nint document);

    [DllImport(Pdfium)] public static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Pdfium)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Pdfium)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Pdfium)] public static extern float FPDF_GetPageHeightF(nint page);
    /// <summary>
    /// Returns the byte count the value needs whatever buffer it is given; the tag is marshalled as
    /// an ANSI string.
    /// </summary>
    [DllImport(Pdfium)] public static extern CULong FPDF_GetMetaText(nint document, [MarshalAs(UnmanagedType.LPStr)] string tag, byte[]? buffer, CULong length);

    [DllImport(Pdfium)]
    public static extern void FPDF_RenderPage(nint hdc, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Pdfium)] public static extern double FPDF_GetPageWidth(nint page);
    [DllImport(Pdfium)] public static extern double FPDF_GetPageHeight(nint page);

    // Draw into a bitmap pdfium owns.
    [DllImport(Pdfium)] public static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    /// <summary>
    /// The buffer is pdfium's memory and lasts until FPDFBitmap_Destroy; rows lie Stride bytes
    /// apart, which can be more than width times bytes per pixel.
    /// </summary>
    [DllImport(Pdfium)] public static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Pdfium)] public static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Pdfium)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Pdfium)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// formInfo points to a caller-built form-fill structure; pages take part in form handling
    /// between FORM_OnAfterLoadPage and FORM_OnBeforeClosePage, and the handle ends with
    /// FPDFDOC_ExitFormFillEnvironment.
    /// </summary>
    [DllImport(Pdfium)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);
    [DllImport(Pdfium)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
    [DllImport(Pdfium)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(Pdfium)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    [DllImport(Pdfium)] public static extern void FPDF_SetFormFieldHighlightAlpha(nint form, byte alpha);
    [DllImport(Pdfium)]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    // Selecting.
    [DllImport(Pdfium)] public static extern nint FPDFText_LoadPage(nint page);
    /// <summary>
    /// A text page belongs to one loaded page and is released with FPDFText_ClosePage; character
    /// indexes run from 0 to FPDFText_CountChars minus 1.
    /// </summary>
    [DllImport(Pdfium)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Pdfium)] public static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Pdfium)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
    // Left, right, bottom, top — as PDF code says it, where y rises from the bottom.
    [DllImport(Pdfium)]
    public static extern int FPDFText_GetCharBox(nint textPage, int index,
        ref double left, ref double right, ref double bottom, ref double top);
    // Page coordinates to device coordinates.
    [DllImport(Pdfium)]
    public static extern int FPDF_PageToDevice(nint page, int startX, int startY,
        int sizeX, int sizeY, int rotate, double pageX, double pageY, ref int deviceX, ref int deviceY);

    /// <summary>
    /// Maps FPDF_GetLastError codes to a clause for an error message; any code not listed gets the
    /// generic text.
    /// </summary>
    public static string WhyNotOpened(uint error) => error switch
    {
        2 => "the file could not be read.",
        3 => "the file is damaged or is not a PDF.",
        FPDF_ERR_PASSWORD => "it needs a password.",
        5 => "it is protected in a way Keen cannot read.",
        _ => "the file could not be read as a PDF."
    };
}
