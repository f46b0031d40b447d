using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class PdfView
{
    /// <summary>
    /// One row of a spread: its pages side by side, a gutter apart. Each page takes its own item as its DataContext, which
    /// is how ImageOf finds a page's image inside the row.
    /// </summary>
    private Control BuildPageRow(PageRowViewModel row)
    {
        var pages = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Gutter,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        foreach (var page in row.Pages)
        {
            var sheet = BuildPage();
            sheet.DataContext = page;
            pages.Children.Add(sheet);
        }
        return pages;
    }

    /// <summary>
    /// One entry of the notes rail: the page's heading above its first entry, then the swatch beside what kind of mark it
    /// is, the text it marks, the note, and who wrote it when. Every value is bound, so a recycled row shows its new entry.
    /// </summary>
    private Control BuildNote(NoteListItem note)
    {
        var heading = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 6, 0, 4) };
        heading.Bind(TextBlock.TextProperty, new Binding(nameof(NoteListItem.PageLabel)));
        heading.Bind(IsVisibleProperty, new Binding(nameof(NoteListItem.StartsPage)));
        heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable("InkMuted"));

        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 3, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            [DockPanel.DockProperty] = Dock.Left,
        };
        swatch.Bind(Border.BackgroundProperty, new Binding(nameof(NoteListItem.Swatch)));

        var kind = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        kind.Bind(TextBlock.TextProperty, new Binding(nameof(NoteListItem.Kind)));
        kind.Bind(TextBlock.ForegroundProperty, kind.GetResourceObservable("InkBody"));

        var quote = new TextBlock
        {
            FontSize = 12,
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        quote.Bind(TextBlock.TextProperty, new Binding(nameof(NoteListItem.Quote)));
        quote.Bind(IsVisibleProperty, new Binding(nameof(NoteListItem.HasQuote)));
        quote.Bind(TextBlock.ForegroundProperty, quote.GetResourceObservable("InkMuted"));

        var text = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(nameof(NoteListItem.Note)));
        text.Bind(IsVisibleProperty, new Binding(nameof(NoteListItem.HasNote)));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("InkBody"));

        var about = new TextBlock { FontSize = 10 };
        about.Bind(TextBlock.TextProperty, new Binding(nameof(NoteListItem.About)));
        about.Bind(IsVisibleProperty, new Binding(nameof(NoteListItem.HasAbout)));
        about.Bind(TextBlock.ForegroundProperty, about.GetResourceObservable("InkMuted"));

        return new StackPanel
        {
            Margin = new Thickness(4, 2, 4, 4),
            Children =
            {
                heading,
                new DockPanel
                {
                    Children =
                    {
                        swatch,
                        new StackPanel { Spacing = 2, Children = { kind, quote, text, about } },
                    },
                },
            },
        };
    }

    // The overlays over a page place their boxes by X and Y, so each lies on a canvas.
    private static Panel CreateFormFieldsPanel() => new Canvas();
    private static Panel CreateSelectionPanel() => new Canvas();
    private static Panel CreateHighlightsPanel() => new Canvas();
    private static Panel CreateSignaturesPanel() => new Canvas();

    private static Control CreateFormFieldItem(PageHighlight box) => HighlightBox();
    private static Control CreateSelectionItem(PageHighlight box) => HighlightBox();
    private static Control CreateHighlightItem(PageHighlight box) => HighlightBox();
    private static Control CreateSignatureItem(PageHighlight box) => HighlightBox();

    /// <summary>
    /// A box of an overlay: its size, fill and outline bound to the highlight it shows (no outline where it has no
    /// stroke), so a box handed another highlight follows it.
    /// </summary>
    private static Control HighlightBox()
    {
        var box = new Border { BorderThickness = new Thickness(1) };
        box.Bind(WidthProperty, new Binding(nameof(PageHighlight.Width)));
        box.Bind(HeightProperty, new Binding(nameof(PageHighlight.Height)));
        box.Bind(Border.BackgroundProperty, new Binding(nameof(PageHighlight.Fill)));
        box.Bind(Border.BorderBrushProperty, new Binding(nameof(PageHighlight.Stroke)));
        return box;
    }
}
