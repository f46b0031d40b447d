using Avalonia;
using Avalonia.Controls;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    public readonly partial record struct PageActions;
    /// <summary>
    /// State of a note being dragged on a page, kept from press until release.
    /// </summary>
    private sealed class NoteDrag
    {
        public required PageItemViewModel Page { get; init; }
        public required PageAnnotation Note { get; init; }
        public required Point Start { get; init; }
        /// <summary>
        /// Press point in page coordinates, so the move can be measured on the page rather than on
        /// screen.
        /// </summary>
        public required (double X, double Y) StartOnPage { get; init; }
        // Where the note is, on the screen, when the press began.
        public required (double X, double Y, double Width, double Height) Shown { get; init; }
        public (double X, double Y) At { get; set; }
        /// <summary>
        /// Stays false until the pointer actually moves, telling a drag apart from a plain click.
        /// </summary>
        public bool Moved { get; set; }
    }
    #region Zoom
    // The view to restore when presenting ends.
    private sealed record BeforePresenting(ZoomMode Mode, double Percent, bool RailShown, PageSpread Spread);
    #endregion
}
