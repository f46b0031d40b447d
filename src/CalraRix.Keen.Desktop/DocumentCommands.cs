using System.Globalization;
using Avalonia.Controls;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Print and Document properties, for the document in front: both read the open document
/// through the helper and answer in a dialog, or in the view's status line when there is nothing
/// to ask.
/// </summary>
internal sealed class DocumentCommands(Window owner, Func<PdfView> view)
{
    /// <summary>What a missing value reads as.</summary>
    private const string NotGiven = "Not given";

    /// <summary>
    /// Prints the open document: on Linux through CUPS, after Keen's own dialog; on Windows through
    /// the system's print dialog and spooler.
    /// </summary>
    public async Task Print()
    {
        // Read once: every step after an await uses this same view.
        var shown = view();
        if (shown.DocumentBytes is not { } pdf || shown.PageCount == 0)
        {
            return;
        }

        var title = shown.DisplayName ?? "Keen";
        try
        {
            var info = await PdfHelper.Shared.InfoAsync(pdf, shown.Password);
            if (!info.AllowsPrinting)
            {
                shown.Status = "Not printed: whoever made this document set it so it cannot be printed.";
                return;
            }
        }
        catch (Exception x)
        {
            shown.Status = "Not printed: " + x.Message;
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            await PrintOnWindows(shown, title);
            return;
        }

        // lpstat can take up to its budget; asked off the UI thread.
        var (queues, late) = await Task.Run(Cups.Ask);
        if (late)
        {
            shown.Status = "Not printed: the printing system did not answer. Try again in a moment.";
            return;
        }

        if (queues.Count == 0)
        {
            shown.Status = "Not printed: there is no printer set up on this computer.";
            return;
        }

        var request = await LinuxPrintDialog.Ask(owner, queues, shown.PageCount, shown.CurrentPageIndex);
        if (request is null)
        {
            return;
        }

        string? problem;
        using var stop = new CancellationTokenSource();
        shown.BeginPrinting(title, stop);
        WindowsPrinting.IsPrinting = true;
        try
        {
            // The spooler cannot open a password-protected file, so it is given the pages unprotected.
            var bytes = shown.UnprotectedBytesForPrinting();
            problem = await Cups.Print(bytes, request.Printer, request.Copies,
                request.Pages is null ? null : PageRange.Format(request.Pages), title);
        }
        catch (Exception x)
        {
            problem = x.Message;
        }
        finally
        {
            WindowsPrinting.IsPrinting = false;
            shown.EndPrinting();
        }

        shown.Status = problem is null
            ? $"\"{title}\" was sent to {request.Printer}."
            : "Not printed: " + problem;
    }

    private async Task PrintOnWindows(PdfView shown, string title)
    {
        using var stop = new CancellationTokenSource();
        var progress = shown.BeginPrinting(title, stop);
        try
        {
            // Null when the system's dialog was cancelled: nothing to say.
            if (await WindowsPrinting.PrintAsync(owner, shown.UnprotectedBytesForPrinting(), null, title, progress, stop.Token) is { } said)
            {
                shown.Status = said;
            }
        }
        catch (Exception x)
        {
            shown.Status = "Not printed: " + x.Message;
        }
        finally
        {
            shown.EndPrinting();
        }
    }

    /// <summary>Shows what the open document says about itself, in sections.</summary>
    public async Task ShowProperties()
    {
        var shown = view();
        if (shown.DocumentBytes is not { } pdf)
        {
            return;
        }

        PdfDocumentInfo info;
        try
        {
            info = await PdfHelper.Shared.InfoAsync(pdf, shown.Password);
        }
        catch (Exception x)
        {
            shown.Status = "The document's properties could not be read: " + x.Message;
            return;
        }

        var sections = Sections(info, shown.FilePath, shown.DisplayName, pdf.Length, shown.PageSizes);
        await DocumentPropertiesDialog.Show(owner, shown.DisplayName ?? "Untitled", sections);
    }

    /// <summary>The sections the properties dialog shows, in order.</summary>
    internal static IReadOnlyList<PropertySection> Sections(
        PdfDocumentInfo info,
        string? path,
        string? displayName,
        long size,
        IReadOnlyList<(double Width, double Height)> pageSizes)
    {
        var folder = path is null ? null : Path.GetDirectoryName(Path.GetFullPath(path));
        var sections = new List<PropertySection>
        {
            new("Description",
            [
                Row("Title", info.Title),
                Row("Author", info.Author),
                Row("Subject", info.Subject),
                Row("Keywords", info.Keywords),
            ]),
            new("File",
            [
                Row("Name", path is null ? displayName : Path.GetFileName(path)),
                folder is null ? new PropertyRow("Folder", "Not saved yet", Missing: true) : new PropertyRow("Folder", folder),
                new("Size", EditCost.Words(size)),
                new("Pages", pageSizes.Count.ToString("N0", CultureInfo.CurrentCulture)),
                Row("Page size", PageSize(pageSizes)),
                Row("PDF version", info.Version),
                new("Tagged", info.IsTagged ? "Yes" : "No"),
            ]),
            new("Dates",
            [
                Row("Created", When(info.Created, info.CreatedText)),
                Row("Modified", When(info.Modified, info.ModifiedText)),
            ]),
            new("Made with",
            [
                Row("Creator", info.Creator),
                Row("Producer", info.Producer),
            ]),
            new("Security",
            [
                new("Password protection", info.Encryption ?? "None"),
                Allowed("Printing", info.AllowsPrinting),
                Allowed("Changing", info.AllowsChanging),
                Allowed("Copying text and pictures", info.AllowsCopying),
                Allowed("Comments", info.AllowsComments),
                Allowed("Filling in forms", info.AllowsFillingForms),
            ], info.IsProtected
                ? "These are the limits the document's author set. Saving in Keen keeps the protection as it is."
                : null),
            new("Signatures",
            [
                new("Digital signatures", info.SignatureCount == 0 ? "None" : info.SignatureCount.ToString("N0", CultureInfo.CurrentCulture)),
            ], info.SignatureCount > 0 ? "Keen shows that the document is signed, but does not check the signatures." : null),
        };
        return sections;
    }

    private static PropertyRow Row(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? new PropertyRow(label, NotGiven, Missing: true) : new PropertyRow(label, value);

    private static PropertyRow Allowed(string label, bool allowed) => new(label, allowed ? "Allowed" : "Not allowed");

    /// <summary>The date in the reader's time, or the file's own text when it does not read as a date.</summary>
    private static string? When(DateTimeOffset? parsed, string? raw) =>
        parsed?.ToLocalTime().ToString("d MMMM yyyy 'at' HH:mm", CultureInfo.CurrentCulture) ?? raw;

    /// <summary>The size of every page when they agree, else the first page's, said to be the first.</summary>
    private static string? PageSize(IReadOnlyList<(double Width, double Height)> sizes)
    {
        if (sizes.Count == 0)
        {
            return null;
        }

        var (width, height) = sizes[0];
        var first = PageSizeNames.Describe(width, height);
        return sizes.All(s => PageSizeNames.SameSize(s.Width, s.Height, width, height))
            ? first
            : first + " (the first page; the pages differ in size)";
    }
}
