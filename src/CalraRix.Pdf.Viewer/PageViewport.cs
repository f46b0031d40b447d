using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using CalraRix.Pdf.Rendering;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// Moving the viewport between pages.
/// </summary>
public static class PageViewport
{
    // The top of a realized row, relative to the scroll viewer, or null when
    // the row is not realized.
    private static double? TopWithinViewport(ListBox list, ScrollViewer scroll, int index)
    {
        var container = list.ContainerFromIndex(index);
        if (container is null) return null;
        // The page list's container positions are measured in the scroll viewer's coordinates, the
        // same space as the offset.
        return container.TranslatePoint(new(0, 0), scroll)?.Y;
    }

    /// <summary>
    /// Where a page's top belongs so that a match at <paramref name="within"/>
    /// on it lands at <paramref name="margin"/>, but no higher than needed to
    /// show the page's bottom when the page is taller than the viewport.
    /// </summary>
    public static double PageTopForMatch(double within, double margin,
                                         double pageHeight, double viewportHeight) =>
        Math.Max(margin - within, Math.Min(0, viewportHeight - pageHeight));
    
    /// <summary>
    /// Puts <paramref name="index"/>'s top at <paramref name="pageTopAt"/>
    /// (pixels from the top of the viewport), measuring and correcting for up
    /// to eight passes.
    /// </summary>
    public static void ScrollTo(ListBox list, ScrollViewer scroll, int index, double pageTopAt = 0, PageSpread spread = PageSpread.One)
    {
        ArgumentNullException.ThrowIfNull(list);
        // The index is a document page; the list is indexed by row.
        ArgumentNullException.ThrowIfNull(scroll);
        // Converts the page to its row before the bounds check, since the list holds rows.
        index = PageRows.RowIndexOf(index, spread);
        if (index < 0 || index >= list.ItemCount) return;
        // Rows of virtualized lists change size as they are realized, so one scroll may miss; each
        // pass measures again, and eight is the cap.
        for (var pass = 0; pass < 8; pass++)
        {
            list.ScrollIntoView(index);
            list.UpdateLayout();

            var top = TopWithinViewport(list, scroll, index);
            // The row was not realized after layout; the next pass scrolls it into view again.
            if (top is null) continue;
            var error = top.Value - pageTopAt;
            if (Math.Abs(error) < 0.5) return;

            // Offset that moves the page by exactly -error.
            var max = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
            var target = Math.Clamp(scroll.Offset.Y + error, 0, max);
            // A clamped target equal to the current offset cannot move any further, so more passes
            // would not help.
            if (Math.Abs(target - scroll.Offset.Y) < 0.5) return;   // at an end, and there it is
            scroll.Offset = new(scroll.Offset.X, target);
            list.UpdateLayout();
        }
    }

    /// <summary>
    /// Scrolls so that the given reading position is at the top of the viewport.
    /// </summary>
    public static void ScrollToPlace(ListBox list, ScrollViewer scroll,
        IReadOnlyList<PageItemViewModel> pages, ReadingPosition place, PageSpread spread = PageSpread.One)
    {
        ArgumentNullException.ThrowIfNull(pages);
        if (pages.Count == 0) return;
        var page  = Math.Clamp(place.Page, 0, pages.Count - 1);
        var frac  = Math.Clamp(place.Fraction, 0, 1);
        var rowHeight = PageRows.RowHeight(pages, page, spread);
        // A negative top puts the page partly above the viewport: fraction 0.25 of a 800-high row
        // places its top at −200.
        ScrollTo(list, scroll, page, pageTopAt: -frac * rowHeight, spread);
    }
    
    /// <summary>
    /// The reading position at a viewport Y, found through the realized rows:
    /// the row under that Y, or else the nearest one.  Null when no row is
    /// realized.
    /// </summary>
    public static ReadingPosition? At(ListBox list, ScrollViewer scroll,
        IReadOnlyList<PageItemViewModel> pages, double viewportY, PageSpread spread = PageSpread.One)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(scroll);
        ArgumentNullException.ThrowIfNull(pages);

        var bestPage = -1;
        var bestGap = double.MaxValue;
        var fraction = 0.0;
        foreach (var container in list.GetRealizedContainers())
        {
            var row = list.IndexFromContainer(container);
            if (row < 0 || row >= PageRows.CountFor(pages.Count, spread)) continue;

            var firstOnRow = spread != PageSpread.One
                ? PageRows.RowAt(row, pages.Count, spread).First
                : row;
            var top = container.TranslatePoint(new(0, 0), scroll)?.Y;
            if (top is not { } t) continue;

            // The fraction is measured against the whole row's height and reported for the row's
            // first page.
            var h = PageRows.RowHeight(pages, firstOnRow, spread); if (h <= 0) continue;   // nothing to be "in"
            var f = (viewportY - t) / h;
            // A Y inside this row answers at once; rows do not overlap, so at most one can hold
            // it.
            if (f is >= 0 and < 1) return new(firstOnRow, f);

            // Not on this row: remember how far from its nearest edge the
            // viewport Y is, so the answer is the closest row.
            var gap = f < 0 ? -f * h : (f - 1) * h;
            if (gap >= bestGap) continue;
            bestGap = gap; bestPage = firstOnRow; fraction = Math.Clamp(f, 0, 1);
        }
        return bestPage < 0 ? null : new ReadingPosition(bestPage, fraction);
    }
}
