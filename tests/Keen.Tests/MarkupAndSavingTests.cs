using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Tests;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Viewer;
using SkiaSharp;

using static Keen.Tests.ViewHarness;

namespace Keen.Tests;

/// <summary>
/// Marks, notes and signatures made on the page through the document view as a reader makes them, and saving them:
/// what lands in the file, undo, the refusals over a file changed or gone on disk, and the recovery copy.
/// </summary>
public class MarkupAndSavingTests
{
    /// <summary>One 612 × 792 page with three lines of text at y = 700, 650 and 600; signed when asked.</summary>
    private static byte[] ThreeLines(bool signed = false)
    {
        const string text = "BT /F1 20 Tf 72 700 Td (Highlight this line) Tj 0 -50 Td (Underline this line) Tj 0 -50 Td (Strike this line) Tj ET";
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
        };
        if (signed) objects.Add("<< /Type /Sig /ByteRange [0 10 20 10] /Contents <00> >>");
        return TestPdfs.Write(objects);
    }

    /// <summary>Drags across a line of text, from just before its first letter to past its last; again until the
    /// page's text has come back from the helper after an edit and there is something selected.</summary>
    private static async Task Select(Window window, PdfView view, double y)
    {
        var selection = typeof(PdfView).GetField("_textSelection", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (var tries = 0; tries < 200 && selection.GetValue(view) is not TextSelection { IsEmpty: false }; tries++)
        {
            await Task.Delay(25);
            var from = await At(window, view, 0, 70, y + 6);
            var to = await At(window, view, 0, 260, y + 6);
            window.MouseMove(from);
            window.MouseDown(from, MouseButton.Left);
            window.MouseMove(to, RawInputModifiers.LeftMouseButton);
            window.MouseUp(to, MouseButton.Left);
            Settle();
        }
    }

    /// <summary>Right-clicks a page point and picks from the text menu it opens, down the given items.</summary>
    private static async Task Choose(Window window, PdfView view, double x, double y, params string[] path)
    {
        var at = await At(window, view, 0, x, y);
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        Settle();
        var menu = (MenuFlyout)typeof(PdfView).GetField("_textMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        IEnumerable<object?> items = menu.Items;
        foreach (var header in path)
        {
            var item = items.OfType<MenuItem>().Single(i => Equals(i.Header, header));
            if (header == path[^1]) item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            items = item.Items;
        }
        // A pick closes the menu, as a click on it does.
        menu.Hide();
        Settle();
    }

    /// <summary>The dialog called <paramref name="title"/>, once it is up (a save asks only after writing and checking).</summary>
    private static async Task<Window> Dialog(string title)
    {
        for (var tries = 0; ; tries++)
        {
            Settle();
            var windows = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows;
            if (windows.Any(w => w.Title == title) || tries == 400)
                return windows.Single(w => w.Title == title);
            await Task.Delay(25);
        }
    }

    private static void Press(Window dialog, string button)
    {
        dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, button))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();
    }

    /// <summary>Writes <paramref name="text"/> into the note dialog called <paramref name="title"/> and confirms it.</summary>
    private static async Task Write(string title, string text, string confirm)
    {
        var dialog = await Dialog(title);
        dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = text;
        Press(dialog, confirm);
    }

    private static IReadOnlyList<PageAnnotation> Saved(string path) =>
        PdfEditSession.TryOpen(File.ReadAllBytes(path), out _)!.AnnotationsOn(0);

    [AvaloniaFact]
    public async Task Marks_a_commented_highlight_and_a_note_are_saved_in_the_file_and_undo_takes_each_away()
    {
        var (window, view, path) = await Shown(ThreeLines(), author: "Ada");

        await Select(window, view, 700);
        Assert.True(Key(view, Avalonia.Input.Key.H, KeyModifiers.Control));
        await Select(window, view, 650);
        await Choose(window, view, 150, 656, "Underline", "Blue");
        await Select(window, view, 600);
        await Choose(window, view, 150, 606, "Strike out", "Red");
        // A comment on the highlight, and a note of its own on an empty spot.
        await Choose(window, view, 150, 706, "Add a note to the highlight…");
        await Write("Note on the highlight", "Why this matters", "Save");
        await Choose(window, view, 400, 300, "Add a note here…");
        await Write("Add a note", "Call Bob", "Add");
        Assert.True(await view.SaveAsync());

        var marks = Saved(path).ToDictionary(a => a.Kind);
        Assert.Equal(["Highlight", "StrikeOut", "Text", "Underline"], marks.Keys.Order());
        Assert.Equal(("Why this matters", "Call Bob", "Ada"), (marks["Highlight"].Note, marks["Text"].Note, marks["Text"].Author));
        Assert.Equal(MarkColours.Lines.Single(c => c.Name == "Blue").Colour, marks["Underline"].Colour);
        Assert.Equal(MarkColours.Lines.Single(c => c.Name == "Red").Colour, marks["StrikeOut"].Colour);

        // Each undo takes one step away, the last of them the first highlight, and the file is as it was.
        var edit = (PdfEditSession)typeof(PdfView).GetField("_edit", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        foreach (var left in new[] { 3, 3, 2, 1, 0 })
        {
            view.UndoEdit();
            Assert.Equal(left, edit.AnnotationsOn(0).Count);
        }
        Assert.False(view.CanUndo);
        Assert.True(await view.SaveAsync());
        Assert.Empty(Saved(path));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_signature_placed_on_a_signed_file_is_appended_after_its_original_bytes()
    {
        var original = ThreeLines(signed: true);
        var (window, view, path) = await Shown(original);
        var picture = Path.Combine(Path.GetDirectoryName(path)!, "me.png");
        using (var bitmap = new SKBitmap(40, 20))
        {
            bitmap.Erase(SKColors.DarkBlue);
            File.WriteAllBytes(picture, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        view.ArmSignature("me", picture);
        var at = await At(window, view, 0, 300, 400);
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Settle();
        Assert.True(Key(view, Avalonia.Input.Key.Return));
        Assert.True(view.IsDirty);
        Assert.True(await view.SaveAsync());

        var saved = File.ReadAllBytes(path);
        Assert.Equal(original, saved[..original.Length]);
        Assert.Contains("/Subtype /Image", Encoding.Latin1.GetString(saved, original.Length, saved.Length - original.Length));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_file_changed_or_gone_on_disk_is_asked_about_and_not_written_over_unasked()
    {
        var (window, view, path) = await Shown(ThreeLines());
        view.ApplyEdit(session => session.Rotate([0], 90));

        // Changed by another program: cancelling leaves its bytes alone, and the work unsaved.
        File.AppendAllText(path, "% another program\n");
        var changed = File.ReadAllBytes(path);
        var save = view.SaveAsync();
        Press(await Dialog("File changed by another program"), "Cancel");
        Assert.False(await save);
        Assert.Equal(changed, File.ReadAllBytes(path));
        Assert.True(view.IsDirty);

        // Gone: saving it there again is the reader's choice.
        File.Delete(path);
        save = view.SaveAsync();
        Press(await Dialog("File no longer there"), "Save it there");
        Assert.True(await save);
        Assert.Equal([90], PdfEditSession.TryOpen(File.ReadAllBytes(path), out _)!.Pages.Select(p => p.Rotation));
        Assert.False(view.IsDirty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Unsaved_work_is_kept_and_found_again_after_the_keeping_Keen_is_gone()
    {
        var (window, view, path) = await Shown(ThreeLines());
        view.ApplyEdit(session => session.Rotate([0], 180));
        // The Keen that kept it stops without saving: its copy stays, and its claim on it goes.
        var recovery = typeof(PdfView).GetField("_recovery", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        await (Task)recovery.GetType().GetProperty("Written", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(recovery)!;
        recovery.GetType().GetMethod("LetGo")!.Invoke(recovery, null);

        var left = Recovery.Left();
        var kept = left.Single(k => k.OriginalPath == path);
        Recovery.LetGo(left.Where(k => k != kept));
        Assert.Equal("doc", kept.DisplayName);

        var (again, recovered, _) = await Shown(ThreeLines());
        var content = Recovery.Read(kept, out _)!;
        var prepared = await recovered.PrepareRecovered(content, kept.OriginalPath, kept.DisplayName, kept.OnDiskFingerprint, kept.Claim!);
        Assert.True(recovered.ShowPrepared(prepared!));
        Assert.True(recovered.IsDirty);
        Assert.Equal(path, recovered.FilePath);
        Assert.Equal([180], PdfEditSession.TryOpen(recovered.DocumentBytes!, out _)!.Pages.Select(p => p.Rotation));
        // Closed, the document takes its copy with it, so no later start finds it.
        recovered.CloseDocument();
        Assert.DoesNotContain(Recovery.OnDisk(), k => k.OriginalPath == path);
        again.Close();
        window.Close();
    }
}
