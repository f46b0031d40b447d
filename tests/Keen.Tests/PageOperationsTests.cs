using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;

namespace Keen.Tests;

/// <summary>
/// Rotating, duplicating, inserting, deleting, extracting, splitting and moving pages as the rail, its page menu and
/// the keyboard ask the document view to, and what the saved file then holds.
/// </summary>
public class PageOperationsTests
{
    /// <summary>Five pages 90 points high, told apart by their widths: 100, 110, 120, 130 and 140 points.</summary>
    private static byte[] FivePages()
    {
        var session = PdfEditSession.TryOpen(CommandPdfs.Pages(1, 100, 90), out _)!;
        for (var k = 1; k < 5; k++)
            Assert.True(session.TryInsert(CommandPdfs.Pages(1, 100 + 10 * k, 90), k, out _));
        return session.CurrentBytes();
    }

    /// <summary>Each page of a file as its width before turning and its rotation.</summary>
    private static (double Width, int Rotation)[] Read(byte[] pdf)
    {
        var rotations = PdfEditSession.TryOpen(pdf, out _)!.Pages.Select(page => page.Rotation).ToArray();
        return PdfPageSizes.Read(pdf).Select((size, i) => (Math.Max(size.WidthPoints, size.HeightPoints), rotations[i])).ToArray();
    }

    private static async Task<(Window Window, PdfView View, ListBox Rail, string Path)> Opened()
    {
        var path = System.IO.Path.Combine(Directory.CreateTempSubdirectory("keen-pages-").FullName, "five.pdf");
        File.WriteAllBytes(path, FivePages());
        var view = new PdfView(new PdfViewSettings());
        var window = new Window { Content = view, Width = 900, Height = 700 };
        window.Show();
        Assert.True(view.ShowPrepared((await view.PrepareFile(path))!));
        Dispatcher.UIThread.RunJobs();
        return (window, view, view.FindControl<ListBox>("ThumbsList")!, path);
    }

    private static void Select(ListBox rail, params int[] indices)
    {
        rail.SelectedItems!.Clear();
        foreach (var i in indices)
            rail.SelectedItems.Add(rail.Items[i]);
    }

    private static PdfView.PageMenuButton Entry(PdfView view, string startsWith)
        => view.BuildPageMenu().Single(b => b.Name.StartsWith(startsWith, StringComparison.Ordinal));

    private static void Click(PdfView view, string entry)
        => Entry(view, entry).Button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Page_menu_and_delete_key_act_on_the_selected_pages_and_the_save_holds_them()
    {
        var (window, view, rail, path) = await Opened();

        // Pages 2 and 4 picked in the rail, as Ctrl+click picks them.
        Select(rail, 1, 3);
        // The menu open as a right-click leaves it: a command chosen in it closes it.
        var menu = (Flyout)typeof(PdfView).GetField("_pageMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        menu.ShowAt(rail);
        Click(view, "Rotate right");
        Assert.False(menu.IsOpen);
        Click(view, "Duplicate");
        // The selection follows its pages: now 2 and 5 of 7; the blank page goes after the last of them.
        Click(view, "Insert a blank page after page 5");
        Click(view, "Rotate left");
        Assert.True(view.HandleKey(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Delete }));

        Assert.True(await view.SaveAsync());
        Assert.Equal([(100d, 0), (110, 90), (120, 0), (130, 90), (130, 90), (140, 0)], Read(File.ReadAllBytes(path)));
        // The properties dialog reads the saved file, not the bytes from before the save.
        Assert.Equal(File.ReadAllBytes(path), view.DocumentBytes);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_pdf_is_inserted_before_the_selection_and_one_that_is_not_is_refused()
    {
        var (window, view, rail, path) = await Opened();
        Select(rail, 2);

        // As InsertPages runs it once the file is picked: before the first selected page.
        view.ApplyEdit(session => Assert.True(session.TryInsert(CommandPdfs.Pages(2, 200, 90), 2, out _)));
        view.ApplyEdit(session => Assert.False(session.TryInsert("no PDF"u8.ToArray(), 2, out var why) || why is null));

        Assert.True(await view.SaveAsync());
        Assert.Equal([100d, 110, 200, 200, 120, 130, 140], Read(File.ReadAllBytes(path)).Select(p => p.Width));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Extract_and_split_open_new_documents_named_from_the_original()
    {
        var (window, view, rail, _) = await Opened();
        var opened = new List<DerivedDocumentEventArgs>();
        view.DocumentDerived += (_, e) => opened.Add(e);

        Select(rail, 3, 1);
        Click(view, "Extract");
        Select(rail, 2);
        Click(view, "Split");
        // Splitting above the first page would leave a document with none: the menu offers it disabled.
        Select(rail, 0);
        Assert.False(Entry(view, "Split").Enabled);
        view.SplitAtSelection();

        Assert.Equal(["five (pages 2,4)", "five (pages 1-2)", "five (pages 3-5)"], opened.Select(e => e.DisplayName));
        Assert.Equal([[110d, 130], [100, 110], [120, 130, 140]],
            opened.Select(e => Read(e.Pdf).Select(p => p.Width).ToArray()));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_page_menu_offers_only_what_the_selection_can_take()
    {
        var (window, view, rail, _) = await Opened();
        var exported = 0;
        view.ExportSelectedPagesRequested += (_, _) => exported++;

        Select(rail, 0, 1, 2, 3, 4);
        var all = view.BuildPageMenu().ToDictionary(b => b.Name, b => b.Enabled);
        // Every page selected: none can go, and a bookmark needs a single page.
        Assert.False(all["Delete 5 pages"]);
        Assert.False(all["Add a bookmark to this page…"]);
        Assert.True(all["Rotate left"] && all["Duplicate 5 pages"] && all["Export 5 pages as images…"]);
        Assert.True(view.HandleKey(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Delete }));
        Assert.Equal(5, view.PageCount);

        Select(rail, 4);
        Assert.True(Entry(view, "Add a bookmark").Enabled);
        Click(view, "Export page as image");
        Assert.Equal(1, exported);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Dragging_a_thumbnail_moves_its_page_to_the_gap_it_is_dropped_in()
    {
        var (window, view, rail, path) = await Opened();
        Point Centre(int i) => rail.ContainerFromIndex(i)!.TranslatePoint(
            new Point(rail.ContainerFromIndex(i)!.Bounds.Width / 2, rail.ContainerFromIndex(i)!.Bounds.Height / 2), window)!.Value;
        Point Top(int i) => rail.ContainerFromIndex(i)!.TranslatePoint(new Point(10, 1), window)!.Value;

        // Page 4 pressed, carried up and let go at the top edge of page 2.
        var from = Centre(3);
        var to = Top(1);
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Point(0, -20));
        window.MouseMove(to);
        var caret = view.FindControl<Avalonia.Controls.Shapes.Rectangle>("DropCaret")!;
        Assert.True(caret.IsVisible);
        window.MouseUp(to, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.True(await view.SaveAsync());
        Assert.Equal([100d, 130, 110, 120, 140], Read(File.ReadAllBytes(path)).Select(p => p.Width));
        window.Close();
    }

    [Fact]
    public void A_drop_goes_to_the_nearest_gap_of_the_flow()
    {
        // One column: the gap is the nearest top or bottom edge, wherever the pointer is across.
        Rect[] column = [new(0, 0, 100, 150), new(0, 160, 100, 150), new(0, 320, 100, 150)];
        Assert.True(DropTargets.IsStacked(column));
        Assert.Equal(1, DropTargets.Choose(column, new Point(500, 152)).Gap);
        Assert.Equal(3, DropTargets.Choose(column, new Point(50, 460)).Gap);
        var caret = DropTargets.Choose(column, new Point(50, 318)).Caret;
        Assert.Equal(new Rect(3, 318.5, 94, 3), caret);

        // Side by side, wrapped in two rows: the row under the pointer counts for more than the distance across.
        Rect[] grid = [new(0, 0, 100, 150), new(110, 0, 100, 150), new(0, 160, 100, 150), new(110, 160, 100, 150)];
        Assert.False(DropTargets.IsStacked(grid));
        Assert.Equal(1, DropTargets.Choose(grid, new Point(103, 75)).Gap);
        Assert.Equal(4, DropTargets.Choose(grid, new Point(215, 240)).Gap);
        Assert.Equal(2, DropTargets.Choose(grid, new Point(190, 100)).Gap);

        // Cells not laid out yet offer nothing; with none the drop goes nowhere.
        Assert.Equal(2, DropTargets.Choose([new(0, 0, 100, 0), new(0, 160, 100, 150)], new Point(50, 400)).Gap);
        Assert.False(DropTargets.Choose([], new Point(0, 0)).Exists);
    }
}
