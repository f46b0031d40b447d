using System;
using System.Collections.Generic;
using System.Linq;
using CalraRix.Pdf.Rendering;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// ONE ROW, ONE ITEM. Everything on a row is drawn side by side in ONE scroll
/// item and scrolls together.  Maps document pages to rows for the single,
/// two-page and cover-alone two-page layouts.
/// </summary>
public static class PageRows
{
    /// <summary>
    /// Every row of a document, in order.
    /// </summary>
    public static IReadOnlyList<PageRow> For(int pageCount, PageSpread spread)
    {
        // No pages give no rows, so RowAt is never asked for row 0 of an empty document.
        if (pageCount <= 0) return [];
        var rows = new PageRow[CountFor(pageCount, spread)];
        for (var i = 0; i < rows.Length; i++) rows[i] = RowAt(i, pageCount, spread);
        return rows;
    }

    /// <see cref="For(int, PageSpread)"/>'s own row count, without the rows.
    public static int CountFor(int pageCount, PageSpread spread) =>
        pageCount <= 0 ? 0 : spread switch
        {
            PageSpread.Two          => (pageCount + 1) / 2,
            PageSpread.TwoCoverAlone => 1 + pageCount / 2,
            _                        => pageCount,
        };

    /// <summary>
    /// The row a page is on, or -1 when the page does not exist.
    /// </summary>
    public static int RowOf(int page, int pageCount, PageSpread spread) =>
        page < 0 || page >= pageCount ? -1 : spread switch
        {
            PageSpread.Two          => page / 2,
            PageSpread.TwoCoverAlone => (page + 1) / 2,
            _                        => page,
        };

    /// <summary>
    /// The row a page is on, WITHOUT checking the page exists.
    /// </summary>
    public static int RowIndexOf(int page, PageSpread spread) => spread switch
    {
        PageSpread.Two          => page / 2,
        PageSpread.TwoCoverAlone => (page + 1) / 2,
        _                        => page,
    };

    /// <summary>
    /// The height of the row a page is on: the height of its tallest page.
    /// </summary>
    public static double RowHeight(IReadOnlyList<PageItemViewModel> pages, int page, PageSpread spread)
    {
        ArgumentNullException.ThrowIfNull(pages);

        // A single-page layout, or a page out of range, needs no row lookup; out of range gives 0.
        if (spread == PageSpread.One || page < 0 || page >= pages.Count)
            return page >= 0 && page < pages.Count ? pages[page].DisplayHeight : 0;

        var row = RowAt(RowOf(page, pages.Count, spread), pages.Count, spread);
        var tallest = 0.0;
        for (var i = row.First; i <= row.Last; i++)
            tallest = Math.Max(tallest, pages[i].DisplayHeight);
        return tallest;
    }

    /// <summary>
    /// A row from its index.
    /// </summary>
    public static PageRow RowAt(int row, int pageCount, PageSpread spread)
    {
        // Asking for a row past the end throws instead of returning an empty row.
        if (row < 0 || row >= CountFor(pageCount, spread))
            throw new ArgumentOutOfRangeException(nameof(row), row,
                $"{pageCount} pages make {CountFor(pageCount, spread)} rows.");

        var (first, count) = spread switch
        {
            PageSpread.Two           => (row * 2, Math.Min(2, pageCount - row * 2)),
            PageSpread.TwoCoverAlone => row == 0
                ? (0, 1)
                : ((row * 2 - 1, Math.Min(2, pageCount - (row * 2 - 1)))),
            _                        => (row, 1),
        };
        return new PageRow(row, first, count);
    }
}

/// <summary>
/// One row of the page list, holding every page on it in order.
/// </summary>
public sealed class PageRowViewModel
{
    public PageRowViewModel(PageRow row, IReadOnlyList<PageItemViewModel> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        Row   = row;
        // The row's pages must all lie within the list, or indexing throws.
        Pages = [

            ..Enumerable
            .Range(row.First, row.Count)
            .Select(i => pages[i])];
    }

    public PageRow                         Row   { get; }
    public IReadOnlyList<PageItemViewModel> Pages { get; }
}
