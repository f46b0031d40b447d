/*
 * Drives PdfView through a document's whole life in a headless window. PrepareFile reads and
 * checks the file, and ShowPrepared puts it on screen. ApplyEdit marks it dirty, SaveAsync writes
 * it back over its path, and CloseDocument clears it. A file that is not a PDF is turned away with
 * its reason before anything is shown.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Editing;

namespace Keen.Tests;

/// <summary>
/// The document view as the window drives it: a file prepared off the UI thread (read, measured by the helper child,
/// its working copy opened), then shown, edited and saved over itself.
/// </summary>
public class PdfViewTests
{
    /// <summary>
    /// Each test shows the view in a window of its own and closes that window at its end.
    /// </summary>
    private static (Window Window, PdfView View) Shown()
    {
        var view = new PdfView(new PdfViewSettings());
        var window = new Window { Content = view, Width = 900, Height = 700 };
        window.Show();
        return (window, view);
    }

    [AvaloniaFact]
    public async Task A_file_opens_to_its_pages_and_an_edit_saved_over_it_is_in_the_file()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("keen-view-").FullName, "three.pdf");
        File.WriteAllBytes(path, CommandPdfs.Pages(3));
        var (window, view) = Shown();

        var prepared = await view.PrepareFile(path);
        Assert.NotNull(prepared);
        Assert.True(view.ShowPrepared(prepared));
        Assert.Equal(3, view.PageCount);
        Assert.Equal(path, view.FilePath);
        Assert.True(view.CanEdit);
        Assert.False(view.IsDirty);

        // Page indices are zero-based: rotating index 1 turns only the second page, as the
        // rotations read back from disk, [0, 90, 0], confirm.
        view.ApplyEdit(session => session.Rotate([1], 90));
        Assert.True(view.IsDirty);
        Assert.True(await view.SaveAsync());
        Assert.False(view.IsDirty);
        var saved = PdfEditSession.TryOpen(File.ReadAllBytes(path), out _);
        Assert.Equal([0, 90, 0], saved!.Pages.Select(page => page.Rotation));

        view.CloseDocument();
        Assert.Equal(0, view.PageCount);
        Assert.Null(view.FilePath);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_file_that_is_not_a_pdf_is_refused_with_the_reason()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("keen-view-").FullName, "notes.pdf");
        File.WriteAllText(path, "These are notes, not a PDF.");
        var (window, view) = Shown();

        // A refused file gives null rather than an exception. The same reason appears in
        // OpenFailure and, with a prefix, in Status.
        Assert.Null(await view.PrepareFile(path));
        Assert.False(string.IsNullOrEmpty(view.OpenFailure));
        Assert.Equal($"Cannot open: {view.OpenFailure}", view.Status);
        window.Close();
    }
}
