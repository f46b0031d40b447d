/*
 * Builds the visual tree for one page of the PDF view in code: a shadowed sheet, with the page
 * image, a failure notice and four overlay layers stacked above it. The sheet's size, image and
 * notice text bind to the page item. Its margin and cursor come from the enclosing PdfView through
 * FromView. BuildOverlay turns each overlay's panel factory and item factory into an ItemsControl
 * that places items by their X and Y.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CalraRix.Keen;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    private Control BuildPage()
    {
        var page = new Border
        {
            BoxShadow = BoxShadows.Parse("0 2 12 0 #22000000"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Margin and cursor are read from the nearest PdfView ancestor rather than from the page
        // item, so a single PageGap value spaces every sheet.
        page.Bind(MarginProperty, FromView(PageGapProperty));
        // A resource observable, unlike a one-time lookup, keeps the background following later
        // changes to the PaperSheet resource.
        page.Bind(Border.BackgroundProperty, page.GetResourceObservable("PaperSheet"));
        page.Bind(CursorProperty, FromView(PageCursorProperty));
        // The sheet's size comes from the item's DisplayWidth and DisplayHeight, and the image fills it with
        // Stretch.Fill, even if that distorts its aspect ratio.
        page.Bind(WidthProperty, new Binding("DisplayWidth"));
        page.Bind(HeightProperty, new Binding("DisplayHeight"));

        // With no rows or columns, every child shares the single cell, so later children draw over
        // earlier ones: image, then notice, then the four overlays in the order added.
        var layers = new Grid();
        page.Child = layers;

        var image = new Image { Stretch = Stretch.Fill };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        layers.Children.Add(image);

        var notice = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10),
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The notice is hidden when DrawFailure is null or empty.
        notice.Bind(IsVisibleProperty, new Binding("DrawFailure") { Converter = StringConverters.IsNotNullOrEmpty });
        notice.Bind(Border.BackgroundProperty, notice.GetResourceObservable("PaperPanel"));

        var noticeText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        noticeText.Bind(TextBlock.TextProperty, new Binding("DrawFailure"));
        noticeText.Bind(TextBlock.ForegroundProperty, noticeText.GetResourceObservable("InkBody"));
        notice.Child = noticeText;
        layers.Children.Add(notice);

        layers.Children.Add(BuildOverlay("FieldBoxes", "Form fields", CreateFormFieldsPanel, CreateFormFieldItem));
        layers.Children.Add(BuildOverlay("Selection", "Selected text", CreateSelectionPanel, CreateSelectionItem));
        layers.Children.Add(BuildOverlay("Highlights", "Highlights", CreateHighlightsPanel, CreateHighlightItem));
        layers.Children.Add(BuildOverlay("SignatureLayer", "Signatures", CreateSignaturesPanel, CreateSignatureItem));

        return page;
    }

    /// <summary>
    /// The binding path is the property's Name, resolved against the closest PdfView up the visual
    /// tree.
    /// </summary>
    private static Binding FromView(AvaloniaProperty property)
    {
        return new Binding
        {
            Path = property.Name,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PdfView) }
        };
    }

    private static ItemsControl BuildOverlay(string itemsPath, string name, Func<Panel> createPanel, Func<PageHighlight, Control> createItem)
    {
        // Overlays ignore hit testing so pointer input reaches the sheet beneath them. The
        // template only builds items that are PageHighlight.
        var overlay = new ItemsControl
        {
            IsHitTestVisible = false,
            ItemsPanel = new FuncTemplate<Panel?>(createPanel),
            ItemTemplate = new FuncDataTemplate<PageHighlight>((item, _) => createItem(item))
        };
        overlay.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // The Raw view keeps the overlay out of the usual automation views, while the name still
        // labels it.
        AutomationProperties.SetAccessibilityView(overlay, AccessibilityView.Raw);
        AutomationProperties.SetName(overlay, name);

        // ItemsControl wraps each item in a ContentPresenter, which is the panel's direct child.
        // Canvas positions must therefore go on that container, whose data context is the item
        // supplying X and Y.
        var placement = new Style(x => x.OfType<ContentPresenter>());
        placement.Setters.Add(new Setter(Canvas.LeftProperty, new Binding("X")));
        placement.Setters.Add(new Setter(Canvas.TopProperty, new Binding("Y")));
        overlay.Styles.Add(placement);

        return overlay;
    }
}
