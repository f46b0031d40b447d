/*
 * Runs the presentation mode and the page spread switching for the PDF view. While presenting,
 * each page is separated from the next by a gap one screen high, so only one page is visible at a
 * time. Keys, wheel and clicks call StepPresented, which calls ShowPresentedPage to centre the
 * chosen page. StopPresenting restores the saved reading state, then for a short window keeps
 * scrolling back to the page that was being shown. Spread changes swap PagesList.ItemsSource
 * between the flat _pages list and _rows, and _rows is kept in step as pages are added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Serilog;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Viewer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    public static readonly StyledProperty<Cursor> PageCursorProperty =
        AvaloniaProperty.Register<PdfView, Cursor>("PageCursor");

    private static readonly TimeSpan OnTheSpot = TimeSpan.FromSeconds(20);
    private static readonly MarkupColour NoteColour = new(1, 0.85, 0.2);
    /// <summary>
    /// In reading layout, each page has a bottom margin of Gutter. This is also the default for
    /// PageGap.
    /// </summary>
    private static readonly Thickness ReadingGap = new(0, 0, 0, Gutter);

    public static readonly StyledProperty<Thickness> PageGapProperty =
        AvaloniaProperty.Register<PdfView, Thickness>("PageGap", ReadingGap);

    /// <summary>
    /// This sets no horizontal padding and Gutter above the first page and below the last.
    /// </summary>
    private static readonly Thickness ReadingPadding = new(0, Gutter);

    public PageSpread Spread => _spread;

    public event EventHandler? SpreadChanged;

    public void StopPresenting()
    {
        var before = _presenting;
        if (before == null)
        {
            return;
        }

        // The page is read before _presenting is cleared. It stays fixed while the layout shrinks
        // from screen-high gaps back to the reading gap, which moves every page's offset.
        int page = _currentPage?.Index ?? 0;
        _presenting = null;
        _returnTo = page;
        // For the next two seconds, HoldPresentedPage scrolls back to this page. After that the
        // pending return is dropped.
        _returnUntil = DateTime.UtcNow + TimeSpan.FromSeconds(2);

        // Three one-shot timers each stop after their first tick. All fall inside the two-second
        // window, so the page is re-held as late layout passes settle.
        foreach (int ms in new[] { 250, 600, 1200 })
        {
            var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                HoldPresentedPage();
            };
            settle.Start();
        }

        _hintTimer?.Stop();
        PresentHint.IsVisible = false;
        PagesList.Classes.Remove("presenting");
        ScrollViewer.SetVerticalScrollBarVisibility(PagesList, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(PagesList, ScrollBarVisibility.Auto);
        PageGap = ReadingGap;
        PagesList.Padding = ReadingPadding;
        // The place is not kept here because it would be measured in the presenting layout. The
        // scroll to the page is done below instead.
        SetSpread(before.Spread, false);
        StatusBar.IsVisible = true;
        ShowRail(before.RailShown, _railWidth);

        // A Custom zoom gets its exact percent back. Any other mode recomputes its scale for the
        // restored layout.
        if (before.Mode == ZoomMode.Custom)
        {
            _zoom.SetPercent(before.Percent);
        }
        else
        {
            _zoom.SetMode(before.Mode);
        }

        // This is posted at Loaded priority so the new gap, padding and zoom are measured before
        // scrolling.
        Dispatcher.UIThread.Post(() =>
        {
            PagesList.UpdateLayout();
            ScrollToPage(page);
            Relayout(true);
            HoldPresentedPage();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Lays the pages out one to a screen, then shows <paramref name="page"/> alone.</summary>
    private void LayOutForPresenting(int page)
    {
        if (Scroll == null)
        {
            return;
        }

        // The larger of the viewport and the control height is used, so the gap and padding are at
        // least one screen. This keeps neighbouring pages out of view.
        double height = Math.Max(Scroll.Viewport.Height, Bounds.Height);
        PageGap = new Thickness(0, 0, 0, height);
        PagesList.Padding = new Thickness(0, height, 0, height);
        Relayout(true);
        // The relayout queues a scroll back to the reading place behind it; the page is shown after that.
        Dispatcher.UIThread.Post(() => ShowPresentedPage(page), DispatcherPriority.Background);
    }

    private void ShowPresentedPage(int index)
    {
        if (Scroll == null || index < 0 || index >= _pages.Count)
        {
            return;
        }

        // This centres the page vertically. For example, a 900 viewport with a 700 page gives an
        // offset of 100. A page taller than the viewport gives 0, so it is top-aligned.
        double offset = Math.Max(0, (Scroll.Viewport.Height - _pages[index].DisplayHeight) / 2);
        PageViewport.ScrollTo(PagesList, Scroll, index, offset, _spread);
        UpdateCurrentPage();
    }

    private void StepPresented(int by)
    {
        int current = _currentPage?.Index ?? 0;
        // Clamped so stepping past either end stays on the first or last page. On an empty
        // document the upper bound is held at 0; ShowPresentedPage then rejects the index.
        ShowPresentedPage(Math.Clamp(current + by, 0, Math.Max(0, _pages.Count - 1)));
    }

    /// <summary>
    /// This always returns true, so every key counts as handled while presenting, even keys not
    /// listed. Escape only raises StopPresentingRequested, and whoever handles that event ends
    /// presenting.
    /// </summary>
    private bool PresentingKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            case Key.Space:
            case Key.PageDown:
            case Key.Right:
            case Key.Down:
            case Key.N:
                StepPresented(1);
                break;
            case Key.Back:
            case Key.PageUp:
            case Key.Left:
            case Key.Up:
            case Key.P:
                StepPresented(-1);
                break;
            case Key.Home:
                ShowPresentedPage(0);
                break;
            case Key.End:
                // On an empty document this passes -1, which ShowPresentedPage rejects.
                ShowPresentedPage(_pages.Count - 1);
                break;
            case Key.Escape:
                StopPresentingRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
        return true;
    }

    private void OnPresentingWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_presenting == null)
        {
            return;
        }

        e.Handled = true;
        // Wheel deltas add up until their size reaches 1 and at least 250 ms have passed since the
        // last step. For example, two deltas of -0.5 step forward once. The total resets to 0
        // after a step, so one large delta still moves a single page.
        _wheelOwed += e.Delta.Y;
        if (Math.Abs(_wheelOwed) < 1 || DateTime.UtcNow - _lastWheelStep < TimeSpan.FromMilliseconds(250))
        {
            return;
        }

        // A negative delta, wheeling down, moves forward.
        StepPresented(_wheelOwed < 0 ? 1 : -1);
        _wheelOwed = 0;
        _lastWheelStep = DateTime.UtcNow;
    }

    /// <summary>
    /// This returns false when not presenting, so the caller handles the press normally.
    /// </summary>
    private bool PresentingPress(PointerPressedEventArgs e)
    {
        if (_presenting == null)
        {
            return false;
        }

        // Left button steps forward and right steps back. Other buttons are swallowed without
        // moving.
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
        {
            StepPresented(1);
        }
        else if (point.Properties.IsRightButtonPressed)
        {
            StepPresented(-1);
        }
        e.Handled = true;
        return true;
    }

    private void HoldPresentedPage()
    {
        // This does nothing unless StopPresenting left a page to return to. Once the deadline
        // passes, the pending page is cleared.
        if (_returnTo is not int page)
        {
            return;
        }

        if (DateTime.UtcNow > _returnUntil)
        {
            _returnTo = null;
            return;
        }

        // The scroll is posted at Background priority so it runs after any pending layout.
        Dispatcher.UIThread.Post(() => ScrollToPage(page), DispatcherPriority.Background);
    }

    /// <summary>
    /// A resize while presenting changes the screen height, so the layout is rebuilt around the
    /// current page.
    /// </summary>
    private void OnPresentingSizeChanged()
    {
        if (_presenting == null)
        {
            return;
        }

        int current = _currentPage?.Index ?? 0;
        LayOutForPresenting(current);
    }

    public void SetSpread(PageSpread spread) => SetSpread(spread, true);

    private void SetSpread(PageSpread spread, bool keepPlace)
    {
        if (spread == _spread)
        {
            return;
        }

        // The place is captured with the old spread before _spread changes, because reading
        // positions depend on how pages are grouped into rows.
        ReadingPosition? kept = keepPlace && Scroll != null
            ? PageViewport.At(PagesList, Scroll, _pages, 0, _spread)
            : null;

        _spread = spread;
        if (spread == PageSpread.One)
        {
            PagesList.ItemsSource = _pages;
        }
        else
        {
            RebuildRows();
        }

        // Relayout is skipped when there are no pages.
        if (_pages.Count > 0)
        {
            Relayout(true);
        }

        if (kept is ReadingPosition place)
        {
            // This is posted at Loaded priority so containers for the new ItemsSource exist before
            // scrolling to the kept place.
            Dispatcher.UIThread.Post(() =>
            {
                if (Scroll != null && _pages.Count > 0)
                {
                    PageViewport.ScrollToPlace(PagesList, Scroll, _pages, place, _spread);
                }
                UpdateCurrentPage();
            }, DispatcherPriority.Loaded);
        }

        ShowSpreadInMenu();
        SpreadChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnSpreadOne(object? sender, RoutedEventArgs e) => SetSpread(PageSpread.One);

    private void OnSpreadTwo(object? sender, RoutedEventArgs e) => SetSpread(PageSpread.Two);

    private void OnSpreadCover(object? sender, RoutedEventArgs e) => SetSpread(PageSpread.TwoCoverAlone);

    private void ShowSpreadInMenu()
    {
        SpreadOneItem.IsChecked = _spread == PageSpread.One;
        SpreadTwoItem.IsChecked = _spread == PageSpread.Two;
        SpreadCoverItem.IsChecked = _spread == PageSpread.TwoCoverAlone;
    }

    /// <summary>
    /// This is used when applying a stored spread value.
    /// </summary>
    private void UseSpread(PageSpread spread)
    {
        // An undefined stored value falls back to One. Unlike SetSpread, this neither keeps the
        // place nor raises SpreadChanged.
        _spread = Enum.IsDefined(spread) ? spread : PageSpread.One;
        if (_spread == PageSpread.One)
        {
            PagesList.ItemsSource = _pages;
        }
        else
        {
            RebuildRows();
        }
        ShowSpreadInMenu();
    }

    /// <summary>
    /// Additions are handled incrementally. Rows from the one holding the first new page onward are
    /// removed and recreated, so a partly filled row can pick up new pages. Removes, moves, resets,
    /// or an ItemsSource other than _rows fall back to a full rebuild.
    /// </summary>
    private void OnPagesChangedForRows(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_spread == PageSpread.One)
        {
            return;
        }

        if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0 && PagesList.ItemsSource == _rows)
        {
            // A negative row index is clamped to 0, which rebuilds every row.
            int from = Math.Max(0, PageRows.RowIndexOf(e.NewStartingIndex, _spread));
            while (_rows.Count > from)
            {
                _rows.RemoveAt(_rows.Count - 1);
            }

            for (int count = PageRows.CountFor(_pages.Count, _spread), i = from; i < count; i++)
            {
                _rows.Add(new PageRowViewModel(PageRows.RowAt(i, _pages.Count, _spread), _pages));
            }
            return;
        }

        RebuildRows();
    }

    private void RebuildRows()
    {
        _rows = new ObservableCollection<PageRowViewModel>(
            PageRows.For(_pages.Count, _spread).Select(row => new PageRowViewModel(row, _pages)));
        PagesList.ItemsSource = _rows;
    }

    /// <summary>
    /// This flattens a list item into its pages. A single page yields itself, a row yields its
    /// pages, and anything else yields nothing.
    /// </summary>
    private static IEnumerable<PageItemViewModel> PagesOf(object item) => item switch
    {
        PageItemViewModel page => [page],
        PageRowViewModel row => row.Pages,
        _ => Array.Empty<PageItemViewModel>()
    };

    /// <summary>
    /// In spread mode the container belongs to a row. The row's Image is picked by matching its
    /// DataContext to the page, since a row can hold two images. This returns null when the row
    /// index is out of range or the container is not realised.
    /// </summary>
    private Image? ImageOf(PageItemViewModel page)
    {
        object item = page;
        if (_spread != PageSpread.One)
        {
            int row = PageRows.RowOf(page.Index, _pages.Count, _spread);
            if (row < 0 || row >= _rows.Count)
            {
                return null;
            }
            item = _rows[row];
        }

        var container = PagesList.ContainerFromItem(item);
        if (container == null)
        {
            return null;
        }

        if (_spread != PageSpread.One)
        {
            return container.GetVisualDescendants().OfType<Image>().FirstOrDefault(image => image.DataContext == page);
        }

        return container.FindDescendantOfType<Image>();
    }

    /// <summary>
    /// This returns the available width, the widest content width and the tallest page height, for
    /// fit zooming.
    /// </summary>
    private (double, double, double) FitMeasure()
    {
        double available = PagesList.Bounds.Width - LayoutMargin;
        if (_pages.Count == 0)
        {
            return (available, 0, 0);
        }

        double tallest = _pages.Max(p => p.PointHeight);
        if (_spread == PageSpread.One)
        {
            return (available, _pages.Max(p => p.PointWidth), tallest);
        }

        // For spreads, a row's width is the sum of its pages' widths, for example 600 + 612 =
        // 1212. Gutter is taken from the available width to allow for the space between the pair.
        double widest = PageRows.For(_pages.Count, _spread)
            .Max(row => Enumerable.Range(row.First, row.Count).Sum(i => _pages[i].PointWidth));
        return (available - Gutter, widest, tallest);
    }

    /// <summary>
    /// The label shows a range only for two-page rows. For example, a row holding indices 2 and 3
    /// gives "Pages 3-4 of 10". A single-page row falls through to the one-page form.
    /// </summary>
    private string PagePositionText(int current)
    {
        if (_spread != PageSpread.One)
        {
            int rowIndex = PageRows.RowOf(current, _pages.Count, _spread);
            if (rowIndex >= 0)
            {
                var row = PageRows.RowAt(rowIndex, _pages.Count, _spread);
                if (row.Count == 2)
                {
                    return $"Pages {row.First + 1}-{row.Last + 1} of {_pages.Count}";
                }
            }
        }
        return $"Page {current + 1} of {_pages.Count}";
    }

    /// <summary>
    /// A page counts as shown only if the control is visible and the page is currently realised.
    /// </summary>
    private bool IsShown(PageItemViewModel page) => IsVisible && _realized.Contains(page);
    private void SetPageLabel(string said) { PageLabel.Text = said; }
    /// <summary>
    /// The hand cursor is shown only when there are pages to drag.
    /// </summary>
    private void OnPagesChangedForCursor(object? sender, NotifyCollectionChangedEventArgs e) => PagesList.Cursor = _pages.Count > 0 ? _handOpen : null;
    private void OnPagesChangedForPosition(object? sender, NotifyCollectionChangedEventArgs e) => ShowPagePosition();
    private void OnDragCaptureLost(object? sender, PointerCaptureLostEventArgs e) => CancelDrag();
    private void OnPagesSelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateEditCommands();
    private void OnTextCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _selectingText = false;
    /// <summary>
    /// The debounce timer fires once per restart. After re-rendering, any pending return to the
    /// presented page is applied again.
    /// </summary>
    private void OnReRenderDebounceTick(object? sender, EventArgs e) { _reRenderDebounce.Stop(); RefreshRenderScale(false); HoldPresentedPage(); }
    private string TextIn(ValueTuple<int, int, int> range) => _renderer.TextIn(range.Item1, range.Item2, range.Item3);
    internal static Avalonia.Svg.Skia.Svg MakeIcon(string icon, double size) => new(new Uri("avares://Keen/Assets")) { Path = icon, Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
}
