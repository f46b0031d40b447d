using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Viewer;

namespace Keen.Tests;

/// <summary>
/// The search pill and copying as a reader uses them in the window: keys in the pill, a drag over
/// a page, Ctrl+C, each answered by the helper child.
/// </summary>
public class SearchAndCopyTests
{
    private static async Task Until(Func<bool> done, [CallerLineNumber] int line = 0)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), $"waited too long (line {line})");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The tab closed first (Ctrl+W), so the next window started is not handed this one's file to reopen.</summary>
    private static void Closed(MainWindow window)
    {
        window.KeyPress(Key.W, RawInputModifiers.Control, PhysicalKey.W, null);
        Assert.Equal(0, window.View.PageCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_search_steps_over_every_page_and_a_passage_dragged_over_after_it_is_copied()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("keen-search-").FullName, "three.pdf");
        File.WriteAllBytes(path, CommandPdfs.Pages(3, 300, 100));
        var window = new MainWindow([path]);
        window.Show();
        await Until(() => window.View.PageCount == 3);

        var search = window.FindControl<TextBox>("SearchBox")!;
        search.Focus();
        search.Text = "page";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Until(() => window.View.SearchSummary == "1 of 3");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal("2 of 3", window.View.SearchSummary);
        window.KeyPress(Key.Enter, RawInputModifiers.Shift, PhysicalKey.Enter, null);
        Assert.Equal("1 of 3", window.View.SearchSummary);
        window.FindControl<MenuItem>("MatchCaseItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => window.View.SearchSummary == "No matches");
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal("", window.View.SearchQuery);
        // A changed text is searched afresh by Shift+Enter too, not stepped through the old hits.
        search.Text = "Page 2";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Until(() => window.View.SearchSummary == "1 of 1");
        search.Text = "Page 3";
        window.KeyPress(Key.Enter, RawInputModifiers.Shift, PhysicalKey.Enter, null);
        await Until(() => window.View.SearchQuery == "Page 3");
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        // "Page 2" sits at the bottom left of the second page; the drag runs from its left to past
        // its end while the pill still has the keyboard.
        Image? second = null;
        var pages = window.View.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "PagesList");
        await Until(() => (second = pages.GetVisualDescendants().OfType<Image>()
            .FirstOrDefault(image => image.DataContext is PageItemViewModel { Index: 1, Image: not null })) is { Bounds.Width: > 0 });
        Point At(double x, double y) => second!.TranslatePoint(new Point(x * second.Bounds.Width, y * second.Bounds.Height), window)!.Value;
        window.MouseDown(At(0.03, 0.72), MouseButton.Left, RawInputModifiers.None);
        window.MouseMove(At(0.2, 0.72), RawInputModifiers.LeftMouseButton);
        window.MouseMove(At(0.5, 0.72), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(0.5, 0.72), MouseButton.Left, RawInputModifiers.None);
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, null);

        await Until(() => window.View.Status?.StartsWith("Copied") == true);
        Assert.Equal("Page 2", await window.Clipboard!.TryGetTextAsync());
        Closed(window);
    }

    [AvaloniaFact]
    public async Task A_suggestion_offered_while_typing_is_searched_for_when_clicked()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("keen-search-").FullName, "three.pdf");
        File.WriteAllBytes(path, CommandPdfs.Pages(3, 300, 100));
        var window = new MainWindow([path]);
        window.Show();
        await Until(() => window.View.PageCount == 3);

        window.FindControl<TextBox>("SearchBox")!.Focus();
        window.KeyTextInput("pa");
        var popup = window.FindControl<Popup>("SuggestionPopup")!;
        // Until the list is laid out under the pill.
        await Until(() => popup.IsOpen && popup.Child!.TranslatePoint(default, window)?.Y > 0);

        // The press moves the keyboard into the list; the word is still taken on the release.
        var item = popup.Child!.GetVisualDescendants().OfType<ListBoxItem>().Single();
        var root = TopLevel.GetTopLevel(item)!;
        var middle = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), root)!.Value;
        root.MouseDown(middle, MouseButton.Left, RawInputModifiers.None);
        root.MouseUp(middle, MouseButton.Left, RawInputModifiers.None);

        await Until(() => window.View.SearchSummary == "1 of 3");
        Assert.Equal("Page", window.View.SearchQuery);
        Assert.False(popup.IsOpen);
        Closed(window);
    }

    [AvaloniaFact]
    public async Task A_document_that_forbids_copying_says_so_and_leaves_the_clipboard()
    {
        var view = new PdfView(new PdfViewSettings());
        var window = new Window { Content = view, Width = 900, Height = 700 };
        window.Show();
        view.ShowDocument(File.ReadAllBytes(NoCopy()), "no-copy.pdf");
        await Until(() => view.PageCount == 1);
        await window.Clipboard!.SetTextAsync("before");

        // Again until the page's text has come back from the helper: before that Ctrl+A has nothing to select, and
        // copying nothing leaves the status line as it was.
        await Until(() =>
        {
            Assert.True(view.HandleKey(new KeyEventArgs { Key = Key.A, KeyModifiers = KeyModifiers.Control }));
            Assert.True(view.HandleKey(new KeyEventArgs { Key = Key.C, KeyModifiers = KeyModifiers.Control }));
            return view.Status == "Whoever made this document set it so its content cannot be copied.";
        });
        Assert.Equal("before", await window.Clipboard.TryGetTextAsync());
        // Closed, the document takes its recovery copy with it, so no later window is offered it.
        view.CloseDocument();
        window.Close();
    }

    /// <summary>
    /// One 300 × 100 page reading "Page 1", no user password, copying refused (made with
    /// <c>qpdf --encrypt "" owner 128 --use-aes=y --extract=n</c>).
    /// </summary>
    private static string NoCopy([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "Files", "no-copy.pdf");
}
