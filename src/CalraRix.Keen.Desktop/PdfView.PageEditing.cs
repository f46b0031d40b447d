using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;
using CalraRix.Pdf.Viewer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    public SearchOptions SearchedWith => _searchedWith;

    /// <summary>Ends any search still running and forgets which one it was.</summary>
    private void EndRunningSearch()
    {
        _searchRun?.Cancel();
        _searchRun?.Dispose();
        _searchRun = null;
        _searchingFor = null;
        _searchingWith = default;
    }

    /// <summary>
    /// Steps to the next or previous match.
    /// </summary>
    public void StepSearch(bool forward)
    {
        if (!_search.Any)
        {
            return;
        }

        if (forward)
        {
            _search.MoveNext();
        }
        else
        {
            _search.MovePrevious();
        }
        ShowSearch();
    }

    /// <summary>Removes every highlight and forgets the results.</summary>
    public void ClearSearch()
    {
        // The progress text is put back only while a run is active, so a label showing an edit
        // error is left alone.
        if (_searchRun != null)
        {
            // Whatever the run said about how far it got stops mattering now.
            if (PageLabel.Text?.StartsWith("Searching page", StringComparison.Ordinal) == true)
            {
                UpdateCurrentPage();
            }
        }
        EndRunningSearch();
        _search = SearchResults.None;
        ShowSearch();
    }

    /// <summary>
    /// Redraws highlights for the current results, updates the list and jumps to
    /// the current match when there is one.
    /// </summary>
    private void ShowSearch()
    {
        SearchChanged?.Invoke(this, EventArgs.Empty);
        ShowResultsList();
        ApplyHighlights();

        if (_search.CurrentHit is { } hit)
        {
            ScrollToHit(hit);
        }
    }

    /// <summary>
    /// Shows every match as a summary line, selecting the current one.
    /// Each line jumps to its match (<see cref="OnResultPicked"/>).
    /// </summary>
    private void ShowResultsList()
    {
        if (!_search.Any)
        {
            ResultsList.ItemsSource = null;
            _listed = null;
            // With no results, the rail goes back to its current mode rather than staying on the
            // results view.
            SetRailMode(_railMode);
            return;
        }

        // The list is rebuilt only when the result set itself is a different object; stepping
        // between matches just moves the selection.
        if (!ReferenceEquals(_listed, _search))
        {
            var items = new List<SearchResultItem>(_search.Hits.Count);
            for (var i = 0; i < _search.Hits.Count; i++)
            {
                items.Add(SearchResultItem.For(i, _search.Hits[i]));
            }
            ResultsList.ItemsSource = items;
            _listed = _search;
            SetRailMode(RailMode.Results);
        }

        // The flag guards this assignment so that OnResultPicked does not treat it as a user pick
        // and call ShowSearch again.
        _pickingIsOurs = true;
        ResultsList.SelectedIndex = _search.Current;
        _pickingIsOurs = false;

        if (_railMode == RailMode.Results && ResultsList.SelectedItem is { } picked)
        {
            ResultsList.ScrollIntoView(picked);
        }
    }

    /// <summary>
    /// Jumps to the match the user picked. A selection change is also how
    /// <see cref="ShowResultsList"/> keeps the current match visible, so the
    /// changes made there are ignored.
    /// </summary>
    private void OnResultPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (_pickingIsOurs || ResultsList.SelectedItem is not SearchResultItem item)
        {
            return;
        }

        if (_search.MoveTo(item.Ordinal))
        {
            ShowSearch();
        }
    }

    /// <summary>
    /// Rebuilds the per-page highlight collections from the current results.
    /// The current match gets its own colour so the reader can tell which
    /// of several matches on a page they are on.
    /// </summary>
    private void ApplyHighlights()
    {
        var matchBrush = Brush("SearchMatch");
        var currentBrush = Brush("SearchMatchCurrent");
        var current = _search.CurrentHit;

        foreach (var page in _pages)
        {
            page.Highlights.Clear();
        }

        for (var i = 0; i < _search.Hits.Count; i++)
        {
            var hit = _search.Hits[i];
            // Results can still point at pages an edit has removed; those matches are skipped
            // rather than indexed out of range.
            if (hit.PageIndex < 0 || hit.PageIndex >= _pages.Count)
            {
                continue;
            }

            var page = _pages[hit.PageIndex];
            // The current match is identified by page and start offset, so matches on other pages
            // or at other offsets use the normal brush.
            var isCurrent = current.HasValue && current.Value.PageIndex == hit.PageIndex && current.Value.Start == hit.Start;

            foreach (var rect in hit.Rects)
            {
                // Hit rectangles are fractions of the page, scaled here to its displayed size.
                page.Highlights.Add(new PageHighlight(
                    rect.X * page.DisplayWidth,
                    rect.Y * page.DisplayHeight,
                    rect.Width * page.DisplayWidth,
                    rect.Height * page.DisplayHeight,
                    isCurrent ? currentBrush : matchBrush));
            }
        }
    }

    private IBrush Brush(string key)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush)
        {
            return brush;
        }

        // A missing theme resource draws nothing instead of throwing.
        return Brushes.Transparent;
    }

    /// <summary>
    /// Scrolls the page so the match sits no more than a third of the way down the
    /// viewport, leaving room above for the context around it.
    /// </summary>
    private void ScrollToHit(SearchHit hit)
    {
        if (Scroll == null || hit.PageIndex < 0 || hit.PageIndex >= _pages.Count)
        {
            return;
        }

        var page = _pages[hit.PageIndex];
        // A match with no rectangles scrolls to the top of its page.
        var matchY = hit.Rects.Count > 0 ? hit.Rects[0].Y * page.DisplayHeight : 0;
        // The inset is a third of the viewport, capped at 120 pixels. A 300-pixel viewport gives
        // 100, and a 900-pixel one gives 120.
        var inset = Math.Min(120, Scroll.Viewport.Height / 3);

        PageViewport.ScrollTo(PagesList, Scroll, hit.PageIndex,
            PageViewport.PageTopForMatch(matchY, inset, page.DisplayHeight,
                Scroll.Viewport.Height), _spread);
    }

    // --- Document-structure editing -----------------------------------------

    private void OnPageMenuRequested(object? sender, PointerReleasedEventArgs e)
    {
        // Only the right button opens the menu; other releases pass through unhandled.
        if (e.InitialPressMouseButton != MouseButton.Right)
        {
            return;
        }

        var page = PageUnder(e.Source);
        if (page == null)
        {
            return;
        }

        // Right-clicking outside the selection acts on that page alone, like
        // every file manager: the menu describes what will happen.
        if (!SelectedPages().Contains(page))
        {
            ThumbsList.SelectedItems.Clear();
            ThumbsList.SelectedItems.Add(page);
        }

        // The buttons are built fresh each time: a control belongs to one parent
        // at a time, and this is the only way to show different buttons for one
        // page than for several without building every possible one up front.
        var buttons = BuildPageMenu();
        _pageMenu.ShowAt(ThumbsList, showAtPointer: true);

        // A pointer-opened flyout leaves no control focused inside it, and then
        // +/-/0/Ins/Del and the arrows reach neither document. Once the panel is
        // laid out a button can be focused, which makes every page command — not
        // only Insert's dialog — work from the keyboard while it is open.
        var landing = buttons.FirstOrDefault(b => b.Enabled);
        if (landing != null)
        {
            // Focus is set at Loaded priority because the buttons cannot take focus until the
            // flyout has laid them out.
            Dispatcher.UIThread.Post(() => landing.Button.Focus(), DispatcherPriority.Loaded);
        }

        e.Handled = true;
    }

    /// <summary>
    /// The page menu, one button per command. Recomputed where it shows because its
    /// parent is the flyout while it is open and a single reused set could not be
    /// laid out twice.
    /// </summary>
    internal IReadOnlyList<PageMenuButton> BuildPageMenu()
    {
        var made = new List<PageMenuButton>();
        var actions = AvailableActions();
        var count = ThumbsList.SelectedItems?.Count ?? 0;
        // With a count of 1 the labels read "page"; otherwise they include the number, such as "3
        // pages".
        var pages = count == 1 ? "page" : $"{count} pages";

        Button Add(string action, string label, string iconPath, bool enabled,
            EventHandler<RoutedEventArgs> click)
        {
            // An action with no key gets no hint instead of an empty row.
            var shortcut = _keyWindow?.KeyTextFor(action) ?? "";
            var item = PageMenuButton.Make(label, iconPath,
                string.IsNullOrEmpty(shortcut) ? "" : $"  {shortcut}",
                enabled, (s, e) => { _pageMenu.Hide(); click(s, e); });
            made.Add(item);
            return item.Button;
        }

        Button AddPlain(string label, string iconPath, bool enabled,
            EventHandler<RoutedEventArgs> click)
        {
            var item = PageMenuButton.Make(label, iconPath, "", enabled, (s, e) => { _pageMenu.Hide(); click(s, e); });
            made.Add(item);
            return item.Button;
        }

        var transform = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        transform.Children.Add(Add("Rotate left", "Rotate left", "/Assets/rotate-left.svg", actions.Rotate, OnRotateLeft));
        transform.Children.Add(Add("Rotate right", "Rotate right", "/Assets/rotate-right.svg", actions.Rotate, OnRotateRight));
        transform.Children.Add(Add("Duplicate", $"Duplicate {pages}", "/Assets/duplicate.svg", actions.Duplicate, OnDuplicatePages));
        transform.Children.Add(Add("Extract", $"Extract {pages} to a new document", "/Assets/extract.svg", actions.Extract, OnExtract));

        var structure = new StackPanel();
        structure.Children.Add(AddPlain("Insert a PDF before this page…", "/Assets/insert.svg", actions.Insert, OnInsertPages));
        structure.Children.Add(AddPlain(actions.InsertBlank
            ? $"Insert a blank page after page {LastSelectedPageNumber()}"
            : "Insert a blank page after",
            "/Assets/blank-page.svg", actions.InsertBlank, OnInsertBlank));
        structure.Children.Add(AddPlain("Split above this page", "/Assets/split.svg", actions.Split, OnSplit));

        if (ExportSelectedPagesRequested != null)
        {
            structure.Children.Add(AddPlain(count == 1
                    ? "Export page as image…"
                    : $"Export {pages} as images…",
                "/Assets/image.svg", count > 0, (_, _) => ExportSelectedPagesRequested?.Invoke(this, EventArgs.Empty)));
        }

        // A bookmark needs exactly one page and an open edit session.
        structure.Children.Add(AddPlain("Add a bookmark to this page…",
            "/Assets/bookmark.svg", _edit != null && count == 1,
            OnAddBookmarkToSelectedPage));

        var delete = AddPlain($"Delete {pages}", "/Assets/trash.svg",
            actions.Delete, OnDeletePages);
        delete.Classes.Add("danger");
        ToolTip.SetTip(delete, $"Delete {pages} (Del)");

        // Direct assignment rather than ShowAt's menuContent argument: an earlier
        // ShowAt may have built the flyout's presenter already, and the
        // documented route then just moves the existing one aside.
        // https://github.com/AvaloniaUI/Avalonia/issues/20321
        _pageMenu.Content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                transform,
                new Separator { Margin = new Thickness(4, 2) },
                structure,
                new Separator { Margin = new Thickness(4, 2) },
                delete
            }
        };

        return made;
    }

    private static PageItemViewModel? PageUnder(object? source)
        => (source as Visual)?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext as PageItemViewModel;

    private void OnRotateLeft(object? sender, RoutedEventArgs e) => RotateSelection(270);
    private void OnRotateRight(object? sender, RoutedEventArgs e) => RotateSelection(90);
    private void OnDeletePages(object? sender, RoutedEventArgs e) => DeleteSelection();

    private void OnDuplicatePages(object? sender, RoutedEventArgs e) => DuplicateSelection();
    private void OnInsertBlank(object? sender, RoutedEventArgs e) => InsertBlankAfterSelection();
    private void OnExtract(object? sender, RoutedEventArgs e) => ExtractSelection();
    private void OnSplit(object? sender, RoutedEventArgs e) => SplitAtSelection();
    private void OnInsertPages(object? sender, RoutedEventArgs e) => InsertPages();

    /// <summary>Steps back through edits made this session.</summary>
    public void UndoEdit() => ApplyEdit(session => session.Undo());

    /// <summary>Reapplies the last undone edit.</summary>
    public void RedoEdit() => ApplyEdit(session => session.Redo());

    /// <summary>Turns the selected pages by 90 degrees; 270 is the other way.</summary>
    public void RotateSelection(int degrees)
    {
        var selected = SelectedIndices();
        if (selected.Count > 0)
        {
            ApplyEdit(session => session.Rotate(selected, degrees));
        }
    }

    private void DuplicateSelection()
    {
        var selected = SelectedIndices();
        if (selected.Count > 0)
        {
            ApplyEdit(session => session.Duplicate(selected));
        }
    }

    private void InsertBlankAfterSelection()
    {
        var selected = SelectedIndices();
        if (selected.Count > 0)
        {
            // The selection is sorted, so the blank page goes after the last selected page.
            ApplyEdit(session => session.InsertBlank(selected[^1] + 1));
        }
    }

    /// <summary>Removes the selected pages. The document always keeps at least one.</summary>
    public void DeleteSelection()
    {
        var selected = SelectedIndices();
        if (selected.Count == 0)
        {
            return;
        }

        // When every page is selected, deleting would leave an empty document, so the edit is
        // refused.
        if (selected.Count >= _pages.Count)
        {
            PageLabel.Text = "A document must keep at least one page.";
            return;
        }

        ApplyEdit(session => session.Remove(selected));
    }

    /// <summary>Copies the selected pages into a new document and opens it.</summary>
    public void ExtractSelection()
    {
        var selected = SelectedIndices();
        if (_edit == null || selected.Count == 0)
        {
            return;
        }

        var bytes = Extracted(selected);
        if (bytes != null)
        {
            OpenDerived(bytes, $"{BaseName()} ({DocumentNaming.DescribePages(selected)})");
        }
    }

    /// <summary>
    /// Breaks the document in two at the first selected page: everything before it
    /// and everything from it on each open as a new document.
    /// </summary>
    public void SplitAtSelection()
    {
        var selected = SelectedIndices();
        if (_edit == null || selected.Count == 0)
        {
            return;
        }

        var at = selected[0];
        // At index 0 the first part would be empty, so the split needs a page after the first one.
        if (at <= 0 || at >= _pages.Count)
        {
            PageLabel.Text = "Select the page the second document should start at.";
            return;
        }

        var first = Enumerable.Range(0, at).ToArray();
        var rest = Enumerable.Range(at, _pages.Count - at).ToArray();

        // Both halves are extracted before either is opened, so a failure opens neither document.
        var firstBytes = Extracted(first);
        if (firstBytes == null)
        {
            return;
        }
        var restBytes = Extracted(rest);
        if (restBytes == null)
        {
            return;
        }

        OpenDerived(firstBytes, $"{BaseName()} ({DocumentNaming.DescribePages(first)})");
        OpenDerived(restBytes, $"{BaseName()} ({DocumentNaming.DescribePages(rest)})");
    }

    private byte[]? Extracted(IReadOnlyList<int> indices)
    {
        try
        {
            // Callers check _edit for null before calling this.
            return _edit!.Extract(indices);
        }
        catch (Exception ex)
        {
            PageLabel.Text = "Cannot extract: " + ex.Message;
            return null;
        }
    }

    private void OpenDerived(byte[] pdf, string displayName)
        => DocumentDerived?.Invoke(this, new DerivedDocumentEventArgs(pdf, displayName));

    private IEnumerable<PageItemViewModel> SelectedPages()
        => (ThumbsList.SelectedItems?.OfType<PageItemViewModel>()) ?? Enumerable.Empty<PageItemViewModel>();

    private List<int> SelectedIndices()
    {
        var selected = SelectedPages().Select(page => page.Index).ToList();
        // Sorting puts indices in page order whatever order they were selected in; split and blank
        // insertion rely on that.
        selected.Sort();
        return selected;
    }

    /// <summary>
    /// Runs one edit against the working copy and shows the result.
    /// </summary>
    internal void ApplyEdit(Action<PdfEditSession> operation)
    {
        if (_edit == null)
        {
            return;
        }

        // Whatever the edit is about, a signature waiting to be stamped belongs in
        // the working copy before the bytes below are taken from it.
        CommitPendingSignature();

        try
        {
            operation(_edit);
        }
        catch (Exception ex)
        {
            PageLabel.Text = "Cannot edit: " + ex.Message;
            return;
        }

        SyncToEditedDocument();
    }

    /// <summary>
    /// Rebuilds the document from <see cref="_edit"/>'s current state, keeping every
    /// page whose content is unchanged: the open still needs one in-process
    /// revision (pdfium's document is not safely shareable, so the shown document
    /// has to be one loaded from the saved bytes — paid for once here, not per
    /// rotation), but every page it keeps still has its pixels and its measurement.
    /// </summary>
    private void SyncToEditedDocument()
    {
        if (_edit == null)
        {
            return;
        }

        ForgetLinks();

        // Remembered across the rebuild so it lands somewhere recognisable: the
        // same page while it survives, whichever page takes its place once it does
        // not, and the selection because throwing it away after every edit is the
        // least convenient way to edit a document.
        var keepPage = _currentPage?.ObjectNumber;
        var keepAt = _currentPage?.Index ?? 0;
        // Selection is kept by object number rather than index, so it follows pages that move when
        // others are inserted or removed.
        var keptObjects = SelectedPages().Select(page => page.ObjectNumber).ToHashSet();
        // This snapshot decides later whether the scroll anchor can be trusted, since any change
        // in order or rotation makes the anchor's page meaningless.
        var keptStates = _pages.Select(page => (page.ObjectNumber, page.Rotation)).ToList();

        // The scroll position is remembered the same way selection is: a rebuild
        // that threw it away after every edit would be the least convenient way
        // to edit a document — and rotating pages means doing exactly that,
        // often, one page at a time. It is expressed as a page and how far into
        // that page rather than as pixels.
        var left = (Scroll?.Viewport.Height ?? 0) / 2;
        var anchor = Scroll == null ? null : PageViewport.At(PagesList, Scroll, _pages, left, _spread);

        _pdf = _edit.CurrentBytes();
        // The password is dropped when the edited copy is no longer saved protected, so later
        // loads of _pdf do not pass one.
        if (!_edit.SavesProtected)
        {
            _password = null;
        }
        IReadOnlyList<PdfPageSize>? measured = null;
        var items = new List<PageItemViewModel>(_edit.Pages.Count);
        var kept = new HashSet<int>();

        for (var index = 0; index < _edit.Pages.Count; index++)
        {
            var page = _edit.Pages[index];

            if (!_byObjectNumber.TryGetValue(page.ObjectNumber, out var item))
            {
                // A brand new page: an inserted one or the blank one. Only it needs
                // measuring, so the pages that were already here keep the size they
                // were given before.
                measured ??= PdfHelper.Wait(PdfHelper.Shared.MeasureAsync(_pdf, _password), OnTheSpot);
                var size = measured[index];
                item = new PageItemViewModel(index, size.WidthPoints, size.HeightPoints)
                {
                    ObjectNumber = page.ObjectNumber,
                    Rotation = page.Rotation,
                    Content = page.Content,
                };
                _byObjectNumber[page.ObjectNumber] = item;
            }

            // An existing page whose content or rotation changed is the same object
            // now carrying different markup, so its appearance is drawn afresh and
            // its measurement taken afresh — a rotated page sizes differently.
            // Key on content too, not just rotation: a freshly removed highlight or
            // inserted note needs the same fresh appearance, or the old one keeps
            // being shown for a page that no longer has it.
            if (page.Content != item.Content)
            {
                item.Content = page.Content;
                item.Image = null;
                item.Thumbnail = null;
            }

            if (page.Rotation != item.Rotation)
            {
                // Only a 90 or 270 degree change swaps width and height; a 180 degree change keeps
                // the page's shape.
                if (IsQuarterTurnApart(page.Rotation, item.Rotation))
                {
                    (item.PointWidth, item.PointHeight) = (item.PointHeight, item.PointWidth);
                }

                item.Rotation = page.Rotation;
                item.Image = null;
                item.Thumbnail = null;
            }

            items.Add(item);
            kept.Add(page.ObjectNumber);
        }

        // Pages dropped by the edit release their rendered images; their view models stay in
        // _byObjectNumber.
        foreach (var page in _pages)
        {
            if (!kept.Contains(page.ObjectNumber))
            {
                page.Image = null;
            }
        }

        var longest = items.Count > 0 ? items.Max(page => page.PointWidth) : 1;
        // A non-null result means the render scale changes, so every thumbnail drawn at the old
        // scale is dropped and redrawn.
        var scaleSource = _renderer.RescaleNeededFor(longest);
        if (scaleSource != null)
        {
            foreach (var item in items)
            {
                item.Thumbnail = null;
            }
        }
        _renderer.Scaling = Scaling;
        _renderer.Rebuild(_pdf, _password, items.Count, scaleSource);

        // Indices are renumbered to the new order, and the current flag is cleared so
        // UpdateCurrentPage sets it afresh, without a stale page still claiming it.
        _currentPage = null;
        for (var index = 0; index < items.Count; index++)
        {
            items[index].Index = index;
            items[index].IsCurrent = false;
        }

        // The kept ones are still current where they were: replacing every item
        // instead would throw away their sizes and their appearances too, and the
        // whole point of keeping them is not redrawing them.
        FillThumbnails(_pages.ReplaceAll(items));
        ApplyThumbSizes();
        FitZoomToViewport();
        ApplyZoom(forceRender: false);
        _renderer.QueueThumbnails(_pages);

        // Kept pages that were already on screen are redrawn for the edit just
        // made — but only those: a kept page with an appearance is still
        // current, and redrawing it anyway was what froze a large document for
        // as long as it took to compress.
        foreach (var item in _realized.ToList())
        {
            if (item.Image == null && kept.Contains(item.ObjectNumber))
            {
                _renderer.RenderPage(item);
            }
        }

        RestoreSelection(keptObjects);

        // Back where the reader was, measured from the rebuilt items. The kept
        // ones hold the same numbers; an inserted page may have changed what is
        // above this one, which is exactly why this is measured and not assumed.
        if (Enumerable.SequenceEqual(keptStates, _pages.Select(page => (page.ObjectNumber, page.Rotation))) && anchor.HasValue
            && Scroll != null && anchor.Value.Page < _pages.Count)
        {
            var position = anchor.Value;
            PageViewport.ScrollTo(PagesList, Scroll, position.Page,
                left - position.Fraction * _pages[position.Page].DisplayHeight, _spread);
        }
        else if (keepPage.HasValue && _byObjectNumber.TryGetValue(keepPage.Value, out var keptItem) && kept.Contains(keepPage.Value))
        {
            ScrollToPage(keptItem.Index);
        }
        else
        {
            // Clamped because deleting pages can leave the old index past the end. DeleteSelection
            // never lets the count reach zero, so the index is never negative.
            ScrollToPage(Math.Min(keepAt, _pages.Count - 1));
        }

        UpdateCurrentPage();
        SetSelection(null);

        if (_railMode == RailMode.Notes)
        {
            RefreshNotesList();
        }

        // Matches carry page indices and rectangles, so any active query is run again against the
        // rebuilt pages.
        if (_search.Query.Length > 0)
        {
            Search(_search.Query);
        }

        UpdateTitle();
        UpdateEditCommands();
        KeepForRecovery();
        RefreshBookmarks();
    }

    private void RestoreSelection(HashSet<int> objectNumbers)
    {
        var selection = ThumbsList.SelectedItems;
        if (selection == null)
        {
            return;
        }

        selection.Clear();

        if (objectNumbers.Count == 0)
        {
            return;
        }

        // _thumbs has just been rebuilt to match the new pages.
        foreach (var page in _thumbs)
        {
            if (objectNumbers.Contains(page.ObjectNumber))
            {
                selection.Add(page);
            }
        }
    }
}
