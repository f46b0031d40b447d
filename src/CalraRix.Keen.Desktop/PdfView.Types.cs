using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using System.Collections.Generic;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    // Prepared off the thread pool, then applied in ONE message so the three values never disagree.
    internal sealed record PreparedDocument(
        byte[] Pdf, string? Path, string? DisplayName, string? Password,
        IReadOnlyList<PdfPageSize> Sizes, PdfEditSession? Edit, string? DeclineReason,
        // Exactly what is on disk right now - Save compares against it to decide "these are my bytes".
        byte[]? OnDisk, PdfTooLargeException? TooLarge = null,
        // OWNERSHIP. Non-null only when THIS document claimed a recovery draft: until the user edits it is safe for
        // ANY fresh document to discard that draft uninspected (this document was never visible, never editable, never
        // the author of its bytes). After any real edit the draft stops being that document's - keeping has to ask.
        RecoveryClaim? Recovery = null);
    #region Import signatures

    // A signature ready to place. The PNG is what is embedded; the decoded bitmap is only for drawing the outline.
    private sealed record SignaturePicture(string Name, string Path, byte[] Png, Bitmap Picture, int PixelWidth, int PixelHeight);

    // One signature placed on exactly one page. Coordinates are PDF points measured from the bottom-left of that page.
    // Pages may differ in size, so a placement is never reused by page number alone.
    private sealed class PendingSignature
    {
        public required SignaturePicture Signature { get; init; }
        /// <summary>
        /// Zero-based page this placement belongs to. It is init-only, so moving a signature to
        /// another page means a new placement, never an edit of this one.
        /// </summary>
        public required int PageIndex { get; init; }
        /// <summary>
        /// X and Y are the requested bottom-left corner in PDF points. What was actually painted is
        /// in Applied, which the outline must use.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        // What this placement actually painted, as (Left, Bottom, Width, Height) in PDF points. Null until the
        // session is applied. The outline and the stamped picture both read THIS, never (X, Y, Width, Height):
        // X/Y is the picture's bottom-left CORNER, but PdfContentWriter treats the rectangle as a CENTRE, so the
        // proportions are only known once something has actually run the engine. Before, the outline drew the
        // request while the bytes drew the result, and the two agreed only for a square signature - a tall one's
        // box stretched DOWNWARD off the page with nothing on it saying so. A value type rather than a second
        // rect reference so this class stays the mutable plain class every other edit state here is.
        public (double Left, double Bottom, double Width, double Height)? Applied { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same SignaturePicture, including its
        /// PNG bytes and decoded bitmap. Every scalar is its own, Applied included, so moving or
        /// resizing the copy never shifts the original.
        /// </summary>
        public PendingSignature Copy() => (PendingSignature)MemberwiseClone();
    }

    /// <summary>
    /// Pairs a placement with the session that stamped it and the resulting pages, so the outline
    /// and the bytes come from the same run.
    /// </summary>
    private sealed record PlacedSignature(PdfEditSession Session, IReadOnlyList<EditedPage> After, PendingSignature Placement);
    #endregion

    #region Page actions
    /// <summary>
    /// Enabled is held next to the Button so the menu state can be compared or restored without
    /// reading it back from the control.
    /// </summary>
    internal sealed record PageMenuButton(string Name, bool Enabled, Button Button)
    {
        /// <summary>
        /// A button of the page menu: the icon, the label and, muted after it, the key that does the same; disabled
        /// where the pages cannot take the action.
        /// </summary>
        public static PageMenuButton Make(string label, string iconPath, string shortcutText, bool enabled,
            EventHandler<RoutedEventArgs> click)
        {
            var shortcut = new TextBlock { Text = shortcutText, VerticalAlignment = VerticalAlignment.Center };
            shortcut.Bind(TextBlock.ForegroundProperty, shortcut.GetResourceObservable("InkMuted"));
            var button = new Button
            {
                Classes = { "flat" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 5),
                IsEnabled = enabled,
                [AutomationProperties.NameProperty] = label,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        MakeIcon(iconPath, 16),
                        new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
                        shortcut,
                    },
                },
            };
            button.Click += click;
            return new PageMenuButton(label, enabled, button);
        }
    }

    /// <summary>
    /// Which page operations a session has to offer. Named rather than bare: a document can be editable yet be
    /// prevented from inserting one - an opaque decoration page has no content stream to insert into - and a couple of
    /// positional tests getting swapped here would surface as a silent wrong document at stage time, never a compile.
    /// </summary>
    public readonly partial record struct PageActions(
        bool Rotate,
        bool Delete,
        bool Duplicate,
        bool Extract,
        bool Insert,
        bool InsertBlank,
        bool Split);
    #endregion
}
