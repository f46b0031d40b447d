using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using CalraRix.Pdf.Rendering.Printing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Printing on Windows: the system's print dialog chooses the printer, copies and pages, and each
/// page is drawn by the engine straight onto the printer's device context, fitted to the paper.
/// Also says whether a document is on its way to a printer, so the window is held open until it
/// is done.
/// </summary>
internal static class WindowsPrinting
{
    private const uint PD_RETURNDC = 0x100;
    private const uint PD_NOSELECTION = 0x4;
    private const uint PD_PAGENUMS = 0x2;
    private const uint PD_USEDEVMODECOPIESANDCOLLATE = 0x40000;
    private const int HORZRES = 8;
    private const int VERTRES = 10;

    /// <summary>True while a document is being handed to a printer.</summary>
    public static bool IsPrinting { get; internal set; }

    /// <summary>
    /// Asks the system's print dialog, then prints the pages chosen: the status to show when done,
    /// stopped or refused. Null when the dialog was cancelled and there is nothing to say.
    /// </summary>
    public static async Task<string?> PrintAsync(
        Window owner,
        byte[] pdf,
        string? password,
        string title,
        IProgress<(int Done, int Of)> progress,
        CancellationToken stop)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Not printed: this way of printing is for Windows.";
        }

        using var source = new PdfPrintSource(pdf, password);
        var count = source.PageCount;
        if (!Ask(owner.TryGetPlatformHandle()?.Handle ?? 0, count, out var dc, out var first, out var last))
        {
            return null;
        }

        IsPrinting = true;
        try
        {
            // The pages are drawn off the UI thread; the window stays usable, with Stop.
            return await Task.Run(() => PrintPages(dc, source, title, first, last, progress, stop), CancellationToken.None);
        }
        finally
        {
            IsPrinting = false;
            DeleteDC(dc);
        }
    }

    /// <summary>The print dialog: a device context for the chosen printer, and the pages (from 0).</summary>
    [SupportedOSPlatform("windows")]
    private static bool Ask(nint window, int pageCount, out nint dc, out int first, out int last)
    {
        var dialog = new PRINTDLGW
        {
            lStructSize = Marshal.SizeOf<PRINTDLGW>(),
            hwndOwner = window,
            Flags = PD_RETURNDC | PD_NOSELECTION | PD_USEDEVMODECOPIESANDCOLLATE,
            nFromPage = 1,
            nToPage = (ushort)Math.Min(pageCount, ushort.MaxValue),
            nMinPage = 1,
            nMaxPage = (ushort)Math.Min(pageCount, ushort.MaxValue),
            nCopies = 1,
        };

        var chosen = PrintDlgW(ref dialog);
        // The driver settings the dialog allocated are not kept; copies and collation are in the DC.
        if (dialog.hDevMode != 0) GlobalFree(dialog.hDevMode);
        if (dialog.hDevNames != 0) GlobalFree(dialog.hDevNames);

        dc = dialog.hDC;
        var range = (dialog.Flags & PD_PAGENUMS) != 0;
        first = range ? Math.Max(dialog.nFromPage - 1, 0) : 0;
        last = range ? Math.Min(dialog.nToPage, pageCount) - 1 : pageCount - 1;
        if (!chosen || dc == 0)
        {
            if (dc != 0) DeleteDC(dc);
            return false;
        }

        return true;
    }

    [SupportedOSPlatform("windows")]
    private static string PrintPages(
        nint dc,
        PdfPrintSource source,
        string title,
        int first,
        int last,
        IProgress<(int Done, int Of)> progress,
        CancellationToken stop)
    {
        var info = new DOCINFOW { cbSize = Marshal.SizeOf<DOCINFOW>(), lpszDocName = title };
        if (StartDocW(dc, ref info) <= 0)
        {
            return "Not printed: the printer did not take the document.";
        }

        var of = last - first + 1;
        for (var i = first; i <= last; i++)
        {
            if (stop.IsCancellationRequested)
            {
                AbortDoc(dc);
                return $"Printing \"{title}\" was stopped.";
            }

            progress.Report((i - first, of));
            if (StartPage(dc) <= 0)
            {
                AbortDoc(dc);
                return $"Not printed: the printer stopped taking pages at page {i + 1}.";
            }

            source.DrawOnDevice(dc, i, Placement(source.PageSize(i), GetDeviceCaps(dc, HORZRES), GetDeviceCaps(dc, VERTRES)));
            EndPage(dc);
        }

        EndDoc(dc);
        progress.Report((of, of));
        return $"\"{title}\" was sent to the printer.";
    }

    /// <summary>
    /// The page fitted into the printable area and centred in it, turned a quarter when the page
    /// and the paper lie different ways.
    /// </summary>
    internal static PrintPlacement Placement((double Width, double Height) page, int paperWidth, int paperHeight)
    {
        var turned = page.Width > page.Height != paperWidth > paperHeight;
        var (width, height) = turned ? (page.Height, page.Width) : (page.Width, page.Height);
        var scale = Math.Min(paperWidth / width, paperHeight / height);
        var w = (int)Math.Round(width * scale);
        var h = (int)Math.Round(height * scale);
        return new PrintPlacement((paperWidth - w) / 2, (paperHeight - h) / 2, w, h, turned);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTDLGW
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hDevMode;
        public nint hDevNames;
        public nint hDC;
        public uint Flags;
        public ushort nFromPage;
        public ushort nToPage;
        public ushort nMinPage;
        public ushort nMaxPage;
        public ushort nCopies;
        public nint hInstance;
        public nint lCustData;
        public nint lpfnPrintHook;
        public nint lpfnSetupHook;
        public nint lpPrintTemplateName;
        public nint lpSetupTemplateName;
        public nint hPrintTemplate;
        public nint hSetupTemplate;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFOW
    {
        public int cbSize;
        public string lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public uint fwType;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PrintDlgW(ref PRINTDLGW dialog);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartDocW(nint dc, ref DOCINFOW info);

    [DllImport("gdi32.dll")]
    private static extern int StartPage(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int EndPage(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int EndDoc(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int AbortDoc(nint dc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint dc, int index);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);
}
