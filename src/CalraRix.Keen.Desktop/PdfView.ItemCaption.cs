/*
 * Builds the text element for an item caption, binding its text, tooltip, opacity, font weight and
 * style to the data context's Title, Opacity, Weight and Style, and its colour to the InkBody
 * resource.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    private static Control BuildItemCaption()
    {
        // Character ellipsis trimming cuts long titles to the available width.
        var caption = new TextBlock
        {
            FontSize = 12d,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        caption.Bind(TextBlock.TextProperty, new Binding("Title"));
        caption.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        caption.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        caption.Bind(TextBlock.FontStyleProperty, new Binding("Style"));
        // The resource observable updates the foreground whenever the InkBody resource it resolves
        // changes.
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("InkBody"));
        // Showing the title as a tooltip lets a trimmed caption be read in full.
        caption.Bind(ToolTip.TipProperty, new Binding("Title"));

        return caption;
    }
}
