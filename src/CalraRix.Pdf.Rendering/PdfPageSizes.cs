using System.Runtime.InteropServices;

namespace CalraRix.Pdf.Rendering;

/// <summary>The page sizes of a PDF, read without drawing a single page.</summary>
public static class PdfPageSizes
{
    /// <summary>
    ///     Page sizes are cut down to a ten-thousandth of a point, so that pages measured alike
    ///     report the same size.
    /// </summary>
    private const double MeasuringScale = 10000;

    /// <summary>
    ///     How large the pages of this file are, in PDF points, each one kept to the measure
    ///     <see cref="MeasuringScale" /> gives.
    /// </summary>
    public static IReadOnlyList<PdfPageSize> Read(byte[] pdf, string? password = null)
    {
        // The pinned bytes must outlive the document, because PDFium reads from this buffer for as
        // long as the document stays open.
        ArgumentNullException.ThrowIfNull(pdf);
        PdfiumNative.EnsureInitialised();

        // The array is pinned so that the garbage collector cannot move it while PDFium holds its
        // address.
        GCHandle pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            IntPtr document = PdfiumNative.FPDF_LoadMemDocument64(
                pinned.AddrOfPinnedObject(), (nuint)pdf.Length,
                string.IsNullOrEmpty(password) ? null : password);
            if (document == IntPtr.Zero)
            {
                // The error is read straight after the failed load, before any other PDFium call
                // can replace it.
                uint why = PdfiumNative.FPDF_GetLastError();
                throw why == PdfiumNative.FPDF_ERR_PASSWORD
                    ? new PasswordRequiredException(string.IsNullOrEmpty(password)
                        ? "This document needs a password to open."
                        : "That password does not open this document.")
                    : new InvalidOperationException(PdfiumNative.WhyNotOpened(why));
            }

            try
            {
                int count = PdfiumNative.FPDF_GetPageCount(document);
                // A negative count would make the List constructor throw, so the capacity is kept
                // at zero or above, and the loop then adds nothing.
                List<PdfPageSize> sizes = new(Math.Max(0, count));
                for (int index = 0; index < count; index++)
                {
                    IntPtr page = PdfiumNative.FPDF_LoadPage(document, index);
                    if (page == IntPtr.Zero)
                        throw new InvalidOperationException($"page {index + 1} could not be read.");
                    try
                    {
                        sizes.Add(new PdfPageSize(
                            Measured(PdfiumNative.FPDF_GetPageWidth(page)),
                            Measured(PdfiumNative.FPDF_GetPageHeight(page))));
                    }
                    finally
                    {
                        PdfiumNative.FPDF_ClosePage(page);
                    }
                }

                return sizes;
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }
        finally
        {
            // This runs only after the document is closed, because PDFium may touch the buffer
            // until then.
            pinned.Free();
        }
    }

    /// <summary>A length in points, cut down to a ten-thousandth of a point.</summary>
    private static double Measured(double points) =>
        (int)(points * MeasuringScale) / MeasuringScale;

    /// <summary>How many pixels a length in points is, when the page is drawn at a certain scale.</summary>
    /// <param name="points">A length in PDF points, exactly as <see cref="PdfPageSizes" /> reports it.</param>
    /// <param name="scale">The scale factor the page is drawn at.</param>
    public static int PixelsFor(double points, double scale) => (int)(points * scale);
}
