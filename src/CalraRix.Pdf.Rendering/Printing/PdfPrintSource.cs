using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CalraRix.Pdf.Rendering.Printing;

/// <summary>
/// A document held open for printing. Its bytes stay pinned while it is open, and are released
/// when it is disposed.
/// </summary>
public sealed class PdfPrintSource : IDisposable
{
    private const uint PrintPermission = 4;

    private GCHandle _bytes;
    private nint _document;

    public PdfPrintSource(byte[] pdf, string? password)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        PdfiumNative.EnsureInitialised();

        // Pinned, not copied: the engine reads the array where it is.
        _bytes = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        _document = PdfiumNative.FPDF_LoadMemDocument64(_bytes.AddrOfPinnedObject(), (nuint)pdf.Length, password);

        // On failure the error is read before the pin is freed, and no document exists to close.
        if (_document == nint.Zero)
        {
            var code = PdfiumNative.FPDF_GetLastError();
            _bytes.Free();
            throw new InvalidOperationException(PdfiumNative.WhyNotOpened(code));
        }
    }

    public int PageCount => PdfiumNative.FPDF_GetPageCount(Handle);

    /// <summary>
    /// Whether the document's own permissions allow printing at all.
    /// </summary>
    public bool AllowsPrinting => (PdfiumNative.FPDF_GetDocPermissions(Handle).Value & PrintPermission) != 0;

    /// <summary>
    /// Page width and height, in points.
    /// </summary>
    public (double Width, double Height) PageSize(int index)
    {
        var page = LoadPage(index);
        try
        {
            return (
                Width: PdfiumNative.FPDF_GetPageWidthF(page),
                Height: PdfiumNative.FPDF_GetPageHeightF(page));
        }
        finally
        {
            PdfiumNative.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// Draws a page into a device context — the spooler's, in the print path — with its
    /// annotations, in the engine's print mode.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void DrawOnDevice(nint hdc, int index, PrintPlacement at)
    {
        var page = LoadPage(index);
        try
        {
            // Turned asks the engine for a quarter turn when placing the page.
            PdfiumNative.FPDF_RenderPage(hdc, page, at.X, at.Y, at.Width, at.Height, at.Turned ? 1 : 0,
                PdfiumNative.FPDF_PRINTING | PdfiumNative.FPDF_ANNOT);
        }
        finally
        {
            PdfiumNative.FPDF_ClosePage(page);
        }
    }

    private nint Handle => _document == nint.Zero ? throw new ObjectDisposedException(nameof(PdfPrintSource)) : _document;

    private nint LoadPage(int index)
    {
        var page = PdfiumNative.FPDF_LoadPage(Handle, index);
        // Page indices are from 0, the message counts from 1.
        return page == nint.Zero ? throw new InvalidOperationException($"page {index + 1} could not be read.") : page;
    }

    public void Dispose()
    {
        // Disposing again does nothing, and the pin is freed once, after the document that reads
        // it is closed.
        if (_document == nint.Zero)
        {
            return;
        }

        PdfiumNative.FPDF_CloseDocument(_document);
        _document = nint.Zero;
        _bytes.Free();
    }
}
