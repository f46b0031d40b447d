/*
 * Drives real main windows in a headless Avalonia app to check each way files arrive: a list
 * handed over, a drag and drop, many at once needing a confirmation, a second process passing
 * paths to the first, the recent list, a password prompt, and the session restored after closing.
 * The helpers wait by polling the UI dispatcher, find dialogs by the text they show and press
 * buttons by raising click events. Because windows persist the session to a shared settings
 * folder, every window is started and closed through helpers that clear the remembered session.
 * Tests that need the session on a restart bypass that on purpose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Viewer;

namespace Keen.Tests;

/// <summary>
/// Run alone: these tests start and close Keen's windows, which keep the session, places and recent files in the one
/// settings folder the tests share.
/// </summary>
[CollectionDefinition(nameof(OpeningTests), DisableParallelization = true)]
public sealed class OpeningCollection;

/// <summary>
/// Every way a file reaches the window, as the program joins it: handed over (command line, a second start), dropped,
/// many at once, and the session and places brought back; then the tab keys over what was opened.
/// </summary>
[Collection(nameof(OpeningTests))]
public class OpeningTests
{

    /// <summary>
    /// Each call makes a fresh temporary folder, so file names repeat freely across tests.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("keen-open-").FullName;

    private static string Write(string folder, string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A window as Keen starts it, with no session left by an earlier test.</summary>
    private static async Task<MainWindow> Started()
    {
        LastSession.Remember([], null, on: false);
        var window = new MainWindow();
        window.Show();
        // Waiting for either flag is enough, since a headless window may report itself visible
        // without becoming active.
        await Until(() => window.IsActive || window.IsVisible);
        return window;
    }

    /// <summary>Closes a window and forgets the session it kept, so no later window of any test starts with it.</summary>
    private static void Closed(MainWindow window)
    {
        window.Close();
        LastSession.Remember([], null, on: false);
    }

    /// <summary>
    /// The tab strip's items source is cast directly to the tab list. This shows the tabs as the
    /// window holds them, not as they are drawn.
    /// </summary>
    private static List<DocumentTab> Tabs(MainWindow window) =>
        ((IEnumerable<DocumentTab>)window.FindControl<ItemsControl>("TabsList")!.ItemsSource!).ToList();

    private static async Task Until(Func<bool> done)
    {
        // The loop polls up to 1000 times, 10 ms apart, running pending dispatcher jobs each time
        // so UI work can move on. It then asserts, so a condition still false after about ten
        // seconds fails the test.
        for (var i = 0; i < 1000 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>
    /// The dialog the window shows saying <paramref name="saying"/>, once it is up (other tests, run alongside, may leave
    /// a dialog of their own).
    /// </summary>
    private static async Task<Window> Dialog(Window window, string saying)
    {
        // Dialogs are matched by the words they show among the window's owned windows. The first
        // match is taken, so a leftover dialog with other text is ignored.
        await Until(() => window.OwnedWindows.Any(dialog => Words(dialog).Contains(saying)));
        return window.OwnedWindows.First(dialog => Words(dialog).Contains(saying));
    }

    /// <summary>
    /// All text blocks in the dialog are joined with newlines, so one Contains check can look
    /// across every line shown.
    /// </summary>
    private static string Words(Window dialog) =>
        string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));

    /// <summary>
    /// Single throws unless exactly one button carries that caption.
    /// </summary>
    private static void Press(Window dialog, string button) =>
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Key(MainWindow window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // A press and a release are both sent, then the dispatcher runs, so the key's effect is
        // done before the caller asserts.
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Files_handed_over_open_in_tabs_the_refused_are_named_and_one_open_already_is_brought()
    {
        var folder = Folder();
        var a = Write(folder, "a.pdf", CommandPdfs.Pages(2));
        var b = Write(folder, "b.pdf", CommandPdfs.Pages(3, 300, 500));
        var notes = Write(folder, "notes.pdf", "not a PDF"u8.ToArray());
        var empty = Write(folder, "empty.pdf", []);
        var window = await Started();

        // Two valid PDFs, one file of plain text and one empty file arrive as a single hand-over.
        window.OpenFromElsewhere([a, b, notes, empty]);

        // The refusal is one dialog that counts the failures, "2 of 4", and names both rejected
        // files.
        var refused = await Dialog(window, "2 of 4");
        Assert.Contains("notes.pdf", Words(refused));
        Assert.Contains("empty.pdf", Words(refused));
        refused.Close();
        Assert.Equal(["a.pdf", "b.pdf"], Tabs(window).Select(tab => Path.GetFileName(tab.View.FilePath)));
        // Three pages means the front tab is b.pdf, the last file that opened.
        Assert.Equal(3, window.View.PageCount);

        // The same file by another spelling of its path is the tab already open, not a third one.
        window.OpenFromElsewhere([Path.Combine(folder, ".", "a.pdf")]);
        // The path spelled through "." resolves to a.pdf, which is brought to the front instead of
        // opening again.
        await Until(() => window.View.FilePath == a);
        Assert.Equal(2, Tabs(window).Count);
        Closed(window);
    }

    [AvaloniaFact]
    public async Task More_than_twenty_files_are_asked_about_first()
    {
        var folder = Folder();
        var pdf = CommandPdfs.Pages(1);
        // Twenty-one files is one more than the count that opens without a question.
        var files = Enumerable.Range(1, 21).Select(i => Write(folder, $"m{i}.pdf", pdf)).ToList();
        var window = await Started();

        window.OpenFromElsewhere(files);
        var asked = await Dialog(window, "21 documents");
        Press(asked, "Cancel");
        // Cancelling the question opens none of the files.
        await Until(() => !asked.IsVisible);
        Assert.Empty(Tabs(window));

        // Twenty files open straight away, without the dialog.
        window.OpenFromElsewhere(files.Take(20).ToList());
        await Until(() => Tabs(window).Count == 20);
        Closed(window);
    }

    [AvaloniaFact]
    public async Task Files_dropped_on_the_window_open_and_a_folder_dropped_says_why()
    {
        var folder = Folder();
        var a = Write(folder, "a.pdf", CommandPdfs.Pages(2));
        var window = await Started();
        var file = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(a));
        var dir = await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(folder));
        // Each drop sends DragEnter and then Drop at the same point, as a real drag would.
        void Drop(params IStorageItem[] items)
        {
            var data = new DataTransfer();
            foreach (var item in items) data.Add(DataTransferItem.CreateFile(item));
            window.DragDrop(new Point(400, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
            window.DragDrop(new Point(400, 300), RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        }

        // A folder on its own produces only a status message, not a dialog, and opens nothing.
        Drop(dir!);
        Assert.Equal("A folder cannot be opened. Drop the PDFs in it instead.", window.View.Status);
        // With a file and a folder dropped together, the file still opens, as the only tab.
        Drop(file!, dir!);
        await Until(() => window.View.FilePath == a);
        Assert.Single(Tabs(window));
        Closed(window);
    }

    [AvaloniaFact]
    public async Task A_second_start_hands_its_files_to_the_first()
    {
        var folder = Folder();
        // The first acquire must not find another instance running. It returns the handle that
        // owns the folder, disposed at the end of the block.
        Assert.NotEqual(SingleInstance.Outcome.Running, SingleInstance.TryAcquire(folder, out var first));
        using (first)
        {
            var received = new TaskCompletionSource<IReadOnlyList<string>>();
            first!.StartListening(paths => received.TrySetResult(paths));

            // A second acquire in the same folder finds the first running and gets no handle of
            // its own.
            Assert.Equal(SingleInstance.Outcome.Running, SingleInstance.TryAcquire(folder, out var second));
            Assert.Null(second);
            // The paths include a space and a non-ASCII letter, so they must survive the hand-over
            // unchanged.
            Assert.True(await SingleInstance.TrySendAsync(folder, ["/tmp/c.pdf", "/tmp/d é.pdf"], TimeSpan.FromSeconds(5)));
            Assert.Equal<string>(["/tmp/c.pdf", "/tmp/d é.pdf"], await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
    }

    [AvaloniaFact]
    public async Task Tab_keys_step_pick_and_close()
    {
        var folder = Folder();
        var window = await Started();
        var a = Write(folder, "a.pdf", CommandPdfs.Pages(6));
        // A place on page index 4 is stored for a.pdf before it opens. It should be applied once
        // that tab is shown.
        ReadingPositionsStore.Remember(a, new ReadingView(new ReadingPosition(4, 0), ZoomMode.FitWidth, 0));
        window.OpenFromElsewhere([a, .. new[] { "b", "c" }.Select(n => Write(folder, n + ".pdf", CommandPdfs.Pages(1)))]);
        // c.pdf is opened last, so it is in front once all three tabs exist.
        await Until(() => Tabs(window).Count == 3 && window.View.FilePath!.EndsWith("c.pdf"));
        string Front() => Path.GetFileName(window.View.FilePath)!;

        // The first file, opened behind the others, is at its place once shown.
        Key(window, Avalonia.Input.Key.Tab, RawInputModifiers.Control);
        // Ctrl+Tab from the last tab, c, wraps around to the first, a.
        Assert.Equal("a.pdf", Front());
        await Until(() => window.View.CurrentPageIndex == 4);
        // Ctrl+PageUp from the first tab wraps back to the last, c.
        Key(window, Avalonia.Input.Key.PageUp, RawInputModifiers.Control);
        Assert.Equal("c.pdf", Front());
        Key(window, Avalonia.Input.Key.D2, RawInputModifiers.Control);
        Assert.Equal("b.pdf", Front());
        // Ctrl+9 always goes to the last tab, here c.pdf.
        Key(window, Avalonia.Input.Key.D9, RawInputModifiers.Control);
        Assert.Equal("c.pdf", Front());
        // Ctrl+W closes c, and b, the tab before it, comes to the front.
        Key(window, Avalonia.Input.Key.W, RawInputModifiers.Control);
        await Until(() => Tabs(window).Count == 2);
        Assert.Equal("b.pdf", Front());
        Closed(window);
    }

    [AvaloniaFact]
    public async Task Closing_and_starting_again_brings_back_the_files_their_places_and_names_the_gone()
    {
        var folder = Folder();
        var a = Write(folder, "a.pdf", CommandPdfs.Pages(6));
        var b = Write(folder, "b.pdf", CommandPdfs.Pages(2));
        var gone = Write(folder, "gone.pdf", CommandPdfs.Pages(1));
        var window = await Started();
        window.OpenFromElsewhere([gone, a, b]);
        await Until(() => Tabs(window).Count == 3 && window.View.FilePath == b);
        // The tab order is gone, a, b, so Ctrl+2 brings a.pdf forward before its spread and place
        // are changed.
        Key(window, Avalonia.Input.Key.D2, RawInputModifiers.Control);
        window.View.SetSpread(PageSpread.Two);
        Key(window, Avalonia.Input.Key.End);
        await Until(() => window.View.CurrentPageIndex >= 4);
        // Ctrl+3 puts b back in front, so the saved session has b as its front file.
        Key(window, Avalonia.Input.Key.D3, RawInputModifiers.Control);
        // Another window stays up meanwhile: with the last one closed the app would shut down.
        var other = new Window();
        // The extra window keeps the app alive while the main window closes and writes the
        // session.
        other.Show();
        window.Close();
        Assert.Equal(PageSpread.Two, ReadingPositionsStore.For(a)!.Value.Spread);
        // gone.pdf is deleted only after the session is saved, so the restart must report it
        // missing.
        File.Delete(gone);

        // The window is created directly rather than through Started, which would have cleared the
        // session under test.
        var again = new MainWindow();
        again.Show();
        // Work another test left unsaved is asked about before the session opens: it is left for later.
        await Until(() => again.OwnedWindows.Any(dialog => Words(dialog) is var words && (words.Contains("gone.pdf") || words.Contains("without saving"))));
        // Unsaved work from another test produces its own dialog first. Pressing "Later" leaves
        // that work in place and lets the session open.
        if (again.OwnedWindows.FirstOrDefault(dialog => Words(dialog).Contains("without saving")) is { } leftover)
            Press(leftover, "Later");
        var refused = await Dialog(again, "gone.pdf");
        Assert.Contains("no longer where it was", Words(refused));
        refused.Close();
        // The file in front comes back in front; the one opened behind it goes back to its place when shown.
        await Until(() => Tabs(again).Count == 2 && again.View.FilePath == b);
        // After the restart the tabs are a and b, so Ctrl+1 brings a back with its remembered
        // spread and page.
        Key(again, Avalonia.Input.Key.D1, RawInputModifiers.Control);
        Assert.Equal(a, again.View.FilePath);
        Assert.Equal(PageSpread.Two, again.View.Spread);
        await Until(() => again.View.CurrentPageIndex >= 4);
        Closed(again);
        other.Close();
    }

    [AvaloniaFact]
    public async Task The_recent_list_opens_a_file_pins_it_and_clears_the_rest()
    {
        var folder = Folder();
        var a = Write(folder, "a.pdf", CommandPdfs.Pages(1));
        var b = Write(folder, "b.pdf", CommandPdfs.Pages(2));
        var window = await Started();
        window.OpenFromElsewhere([a, b]);
        await Until(() => Tabs(window).Count == 2);
        // Closing the front tab, b, leaves it available in the recent list to reopen from.
        Key(window, Avalonia.Input.Key.W, RawInputModifiers.Control);
        await Until(() => Tabs(window).Count == 1);
        var menu = (MenuFlyout)window.FindControl<SplitButton>("OpenSplitButton")!.Flyout!;
        // Each row of the open menu is found by its tooltip, which holds the full path.
        MenuItem Row(string path) => menu.Items.OfType<MenuItem>().Single(item => ToolTip.GetTip(item) as string == path);

        Row(b).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => window.View.FilePath == b);
        ((Grid)Row(a).Header!).Children.OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal([a], RecentFilesStore.Load().Pinned);
        // Clear recent empties the recent rows but leaves the pinned file.
        menu.Items.OfType<MenuItem>().Single(item => item.Header as string == "Clear recent")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal([a], RecentFilesStore.Load().Pinned);
        Assert.Empty(RecentFilesStore.Load().Recent);
        // The pin is removed again, since the recent store is shared with other tests.
        RecentFilesStore.Unpin(a);
        Closed(window);
    }

    [AvaloniaFact]
    public async Task A_protected_file_asks_until_the_right_password_and_keeps_it_when_saved()
    {
        var path = Write(Folder(), "locked.pdf", CommandPdfs.Locked());
        // A bare view in a plain window is used, so no tab or session logic is involved.
        var view = new PdfView(new PdfViewSettings());
        var window = new Window { Content = view, Width = 900, Height = 700 };
        window.Show();
        async Task Answer(string asked, string password)
        {
            var dialog = await Dialog(window, asked);
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = password;
            Press(dialog, "Open");
            await Until(() => !dialog.IsVisible);
        }

        // Preparing is not awaited yet, because it waits on the password dialogs answered below.
        var preparing = view.PrepareFile(path);
        await Answer("locked.pdf is protected with a password.", "wrong");
        // A wrong password brings the prompt back with different text, and the right one ends it.
        await Answer("That password doesn't open locked.pdf.", "secret");
        Assert.True(view.ShowPrepared((await preparing)!));
        Assert.Equal(1, view.PageCount);

        view.ApplyEdit(session => session.Rotate([0], 90));
        Assert.True(await view.SaveAsync());
        var saved = File.ReadAllBytes(path);
        // The saved file still needs the password: without it, opening fails. With "secret" it
        // opens and shows the 90-degree rotation.
        Assert.Null(PdfEditSession.TryOpen(saved, out _));
        Assert.Equal([90], PdfEditSession.TryOpen(saved, out _, "secret")!.Pages.Select(page => page.Rotation));
        // Printing is handed the pages without the protection.
        Assert.False(PdfDocument.Load(view.UnprotectedBytesForPrinting()).IsEncrypted);
        // The document is closed before the window, so the view lets go of the file first.
        view.CloseDocument();
        window.Close();
    }
}
