/*
 * Opens hand-written three-page PDFs in the document view on a headless Avalonia window and works
 * them as a reader would: clicks at points of page 1 inside a link's or field's /Rect, key
 * presses, and dialog buttons found by title and label. One test follows an in-document link, goes
 * back with Alt+Left, and checks that a launch link only sets a status while a web link asks
 * first. Another reads the outline into the bookmarks rail, follows a bookmark and saves a new
 * one. The last fills a text field, a checkbox and a choice list, saves and reopens the file to
 * check the values, then clears the form.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Tests;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Viewer;

using static Keen.Tests.ViewHarness;

namespace Keen.Tests;

/// <summary>
/// Links, bookmarks and form fields used through the document view on a headless window, as a reader
/// clicks and types: the pointer lands on the page where the PDF puts the link or field.
/// </summary>
public class LinksAndFormsTests
{
    /// <summary>
    /// This is object 6 of ThreePages; the form test's /DR names it /Helv.
    /// </summary>
    private const string Font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>";

    /// <summary>Three 612 × 792 pages (objects 3–5, font 6); page 1 carries <paramref name="annots"/>.</summary>
    private static List<string> ThreePages(string catalogExtra, string annots) =>
    [
        $"<< /Type /Catalog /Pages 2 0 R {catalogExtra} >>",
        "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 >>",
        $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [{annots}] >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        Font,
    ];

    /// <summary>
    /// Moves, presses and releases at one point, then Settle runs before the caller checks what the
    /// click did.
    /// </summary>
    private static void Click(Window window, Point point)
    {
        window.MouseMove(point);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Settle();
    }

    /// <summary>
    /// Single fails the test if no open window, or more than one, carries that title.
    /// </summary>
    private static Window Dialog(string title) =>
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows.Single(w => w.Title == title);

    /// <summary>
    /// Raises Click on the button directly; the label must name exactly one button in the dialog.
    /// </summary>
    private static void Press(Window dialog, string button) =>
        dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, button))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task A_click_on_a_link_follows_it_back_returns_and_a_web_link_asks_first()
    {
        // Page 1 carries three links: one to object 5 (the third page), one to a web address, and
        // one that launches a program.
        var (window, view, _) = await Shown(TestPdfs.Write(ThreePages("",
            "<< /Type /Annot /Subtype /Link /Rect [100 700 300 740] /Dest [5 0 R /XYZ 0 792 0] >> " +
            "<< /Type /Annot /Subtype /Link /Rect [100 600 300 640] /A << /S /URI /URI (https://example.org/) >> >> " +
            "<< /Type /Annot /Subtype /Link /Rect [100 500 300 540] /A << /S /Launch /F (x.exe) >> >>")));

        // (200, 720) lies inside [100 700 300 740], the first link, so the view moves to page
        // index 2.
        Click(window, await At(window, view, 0, 200, 720));
        Assert.Equal(2, view.CurrentPageIndex);
        Assert.True(Key(view, Avalonia.Input.Key.Left, KeyModifiers.Alt));
        Settle();
        Assert.Equal(0, view.CurrentPageIndex);

        // This point is inside the launch link's rect [100 500 300 540]; only a status explains
        // that nothing is started.
        Click(window, await At(window, view, 0, 200, 520));
        Assert.Equal("This link starts another program or file, which Keen does not do.", view.Status);

        // This point is inside the web link's rect; the dialog shows the address, and Cancel
        // leaves the view on page 0.
        Click(window, await At(window, view, 0, 200, 620));
        var ask = Dialog("Open this address?");
        Assert.Contains(ask.GetVisualDescendants().OfType<SelectableTextBlock>(), t => t.Text == "https://example.org/");
        Press(ask, "Cancel");
        Settle();
        Assert.Equal(0, view.CurrentPageIndex);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_rail_lists_the_outline_a_tap_goes_there_and_a_bookmark_added_is_saved()
    {
        // Outline objects 7–9 follow the font, which is object 6.
        var objects = ThreePages("/Outlines 7 0 R /PageMode /UseOutlines", "");
        objects.Add("<< /Type /Outlines /First 8 0 R /Last 8 0 R /Count 2 >>");
        // Outline flags /F 2 mean bold, shown as SemiBold, and a positive /Count 1 means open, so
        // Intro starts expanded.
        objects.Add("<< /Title (Intro) /Parent 7 0 R /First 9 0 R /Last 9 0 R /Count 1 /F 2 /Dest [3 0 R /Fit] >>");
        // /F 1 means italic, and the /Dest is object 5, the third page.
        objects.Add("<< /Title (Three) /Parent 8 0 R /F 1 /Dest [5 0 R /Fit] >>");
        var (window, view, path) = await Shown(TestPdfs.Write(objects));

        var tree = view.FindControl<TreeView>("BookmarksTree")!;
        var intro = Assert.Single(tree.ItemsSource!.Cast<BookmarkItem>());
        var three = Assert.Single(intro.Children);
        Assert.Equal(("Intro", FontWeight.SemiBold, true), (intro.Title, intro.Weight, intro.IsExpanded));
        Assert.Equal(("Three", FontStyle.Italic), (three.Title, three.Style));
        // The rail is shown for a catalog with /PageMode /UseOutlines.
        Assert.True(tree.IsVisible);

        var row = tree.GetVisualDescendants().OfType<TreeViewItem>().Single(i => i.DataContext == three);
        var header = row.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Three");
        // Clicks the centre of the "Three" header, translated from the header's own coordinates to
        // the window's.
        Click(window, header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window)!.Value);
        Assert.Equal(2, view.CurrentPageIndex);

        // Ctrl+B, pressed while the third page is shown, opens the Add a bookmark dialog.
        Assert.True(Key(view, Avalonia.Input.Key.B, KeyModifiers.Control));
        Settle();
        var ask = Dialog("Add a bookmark");
        ask.GetVisualDescendants().OfType<TextBox>().Single().Text = "Mine";
        Press(ask, "Add");
        Settle();
        Assert.True(await view.SaveAsync());

        var saved = PdfEditSession.TryOpen(File.ReadAllBytes(path), out _)!.Navigation.Outline();
        var mine = saved.Single(e => e.Title == "Mine");
        // The new bookmark points at the page shown when it was added, index 2, whose page object
        // is 5.
        Assert.Equal(5, Assert.IsType<CalraRix.Pdf.Core.Navigation.PageTarget>(mine.Target).PageObjectNumber);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Fields_are_filled_by_clicking_typing_tab_and_a_pick_saved_and_the_form_cleared()
    {
        // Fields 7–9 sit on page 1 as widgets; /DR maps /Helv to object 6, and /DA gives the
        // form's default appearance.
        var objects = ThreePages("/AcroForm << /Fields [7 0 R 8 0 R 9 0 R] /DR << /Font << /Helv 6 0 R >> >> /DA (/Helv 0 Tf 0 g) >>",
            "7 0 R 8 0 R 9 0 R");
        const string widget = "/Type /Annot /Subtype /Widget /P 3 0 R";
        objects.Add($"<< {widget} /FT /Tx /T (Name) /Rect [100 700 300 720] /DA (/Helv 12 Tf 0 g) >>");
        // Both appearance states point at object 10, an empty 14 × 14 form.
        objects.Add($"<< {widget} /FT /Btn /T (Agree) /Rect [100 660 114 674] /AS /Off /AP << /N << /Yes 10 0 R /Off 10 0 R >> >> >>");
        objects.Add($"<< {widget} /FT /Ch /T (Fruit) /Opt [(Apple) (Pear)] /Rect [100 580 250 640] /DA (/Helv 10 Tf 0 g) >>");
        objects.Add("<< /Type /XObject /Subtype /Form /BBox [0 0 14 14] /Length 0 >>\nstream\n\nendstream");
        var (window, view, path) = await Shown(TestPdfs.Write(objects));
        Assert.True(view.FindControl<Border>("FormBar")!.IsVisible);

        // (200, 710) is inside the Name field's rect [100 700 300 720], which opens a TextBox
        // editor in the FieldEditLayer.
        Click(window, await At(window, view, 0, 200, 710));
        var editor = view.FindControl<Canvas>("FieldEditLayer")!.Children.OfType<TextBox>().Single();
        editor.Text = "Ada";
        // Tab moves on to the next field, the Agree checkbox, which Space then ticks; the saved
        // value Yes confirms it.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Tab });
        Settle();
        Assert.True(Key(view, Avalonia.Input.Key.Space));

        // (175, 610) falls inside Fruit's rect [100 580 250 640], which opens the list of choices.
        Click(window, await At(window, view, 0, 175, 610));
        // The choices flyout is reached by reflection through PdfView's private _choices field.
        var choices = (MenuFlyout)typeof(PdfView).GetField("_choices", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        choices.Items.OfType<MenuItem>().Single(i => Equals(i.Header, "Pear")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Settle();
        Assert.True(await view.SaveAsync());

        var fields = PdfEditSession.TryOpen(File.ReadAllBytes(path), out _)!.Form().Fields.ToDictionary(f => f.Name);
        // Reopened from disk, the typed text, the ticked state and the picked option were all
        // saved.
        Assert.Equal(("Ada", "Yes", "Pear"), (fields["Name"].Value, fields["Agree"].Value, fields["Fruit"].Values.Single()));

        view.ClearForm();
        // The three fields are Name, Agree and Fruit.
        Assert.Equal("Form cleared: 3 fields emptied. Ctrl+Z puts them back.", view.Status);
        // The clearing is left unsaved: closed, the document takes its recovery copy with it, so no later window is offered it.
        view.CloseDocument();
        window.Close();
    }
}
