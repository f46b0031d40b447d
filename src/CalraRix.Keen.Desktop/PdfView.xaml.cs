using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Images;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class PdfView
{
    /// <summary>Fills the thumbnail strip: a first batch at once, the rest a few at a time in the background.</summary>
    private void FillThumbnails(bool pagesChanged)
    {
        // Already filled for the same page list: nothing to do.
        if (!pagesChanged && _thumbs.Count == _pages.Count)
        {
            return;
        }

        // Background hops are still adding the rest for the current page list; starting over here
        // would cancel them and restart the strip from the first batch.
        if (!pagesChanged && _thumbs.Count < _pages.Count)
        {
            return;
        }

        // Bumping the generation makes every hop queued by an earlier call return on its first
        // check, so two fills never interleave into the same strip.
        int generation = ++_thumbsGeneration;
        // A snapshot: the hops read from this list, so later changes to the page list never shift
        // which item a hop adds.
        var all = _pages.ToList();

        if (all.Count <= ThumbnailsAtOnce)
        {
            _thumbs.ReplaceAll(all);
            return;
        }

        // Only the first batch goes in synchronously; with ThumbnailsAtOnce at 20 and 100 pages,
        // 20 appear at once and 80 follow in hops.
        _thumbs.ReplaceAll(all.GetRange(0, ThumbnailsAtOnce));
        int next = ThumbnailsAtOnce;

        // Background priority lets input and layout run between hops, so a long document never
        // freezes the window while its strip fills.
        Dispatcher.UIThread.Post(Next, DispatcherPriority.Background);

        void Next()
        {
            if (generation != _thumbsGeneration)
            {
                return;
            }

            // Each hop adds at most ThumbnailsPerHop items and stops at the end: with 80 left and
            // 25 per hop, hops add 25, 25, 25, then 5.
            int count = Math.Min(next + ThumbnailsPerHop, all.Count);

            for (int i = next; i < count; i++)
            {
                _thumbs.Add(all[i]);
            }

            // A hop queues the next only while items remain, so the chain ends by itself after the
            // last page.
            if (count < all.Count)
            {
                next = count;
                Dispatcher.UIThread.Post(Next, DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Copies the edit's object numbers, rotations and contents onto the page items at the same positions, and indexes the
    /// items by object number.
    /// </summary>
    private void BindPagesToEdit()
    {
        // Cleared first, so a viewer without an edit keeps no lookups to page items from a
        // previous document.
        _byObjectNumber.Clear();

        if (_edit is null)
        {
            return;
        }

        // Pairs by position only up to the shorter list; page items beyond the edit's count keep
        // their old values and stay out of the index.
        for (int i = 0; i < _pages.Count && i < _edit.Pages.Count; i++)
        {
            PageItemViewModel item = _pages[i];
            item.ObjectNumber = _edit.Pages[i].ObjectNumber;
            item.Rotation = _edit.Pages[i].Rotation;
            item.Content = _edit.Pages[i].Content;

            // Later pages with the same object number overwrite earlier ones, so the index holds
            // the last of them.
            _byObjectNumber[item.ObjectNumber] = item;
        }
    }

    /// <summary>Whether this viewer was ever given a document too large to edit lightly.</summary>
    internal bool WasHeavy { get; private set; }

    /// <summary>Shows the bar offered for an oversized document, with the choice to edit it anyway.</summary>
    private void ShowHeavyBar(PdfTooLargeException? tooLarge)
    {
        // Each call takes a new generation, so a measurement started by an earlier call finds it
        // stale and leaves the text alone.
        int generation = ++_heavyGeneration;

        // Remembered for this viewer, so asking to edit it later offers the same warning again.
        WasHeavy |= tooLarge != null;

        // The bar shows only for an oversized document that has no edit; a document already open
        // for editing never gets it.
        HeavyBar.IsVisible = tooLarge != null && _edit is null;
        if (!HeavyBar.IsVisible)
        {
            return;
        }

        // A file size of zero or less falls back to the length of the bytes held, and to zero when
        // none are held.
        HeavyBarText.Text = HeavyWords.Measuring(tooLarge!.FileSize > 0 ? tooLarge.FileSize : _pdf?.Length ?? 0);
        EditAnywayButton.IsVisible = true;
        EditAnywayButton.IsEnabled = true;

        if (_pdf is { } pdf)
        {
            // The measurement runs unawaited; its result lands only if no newer bar was shown
            // meanwhile.
            _ = MeasureForHeavyBar(pdf, _password, generation);
        }
    }

    /// <summary>Reads the document's size and page count for the bar.</summary>
    private async Task MeasureForHeavyBar(byte[] pdf, string? password, int generation)
    {
        FileStats? stats = await PdfHelper.Shared.FileStatsAsync(pdf, password);

        // A stale generation or a failed read keeps whatever text the bar already has.
        if (generation != _heavyGeneration || stats == null)
        {
            return;
        }

        string size = EditCost.Words(stats.FileSize);
        // A page count of zero or less drops the page figure from the text.
        HeavyBarText.Text = stats.PageCount > 0
            ? $"Large file ({size}, {stats.PageCount:N0} pages). Reading stays light, but changing a page here copies the whole document into working memory first, which can take a while on a file this size."
            : $"Large file ({size}). Reading stays light, but changing a page here copies the whole document into working memory first, which can take a while on a file this size.";
    }

    /// <summary>Opens the large document for editing after all.</summary>
    private async void OnEditAnyway(object? sender, RoutedEventArgs e)
    {
        // Disabled while entering edit mode so a second click cannot start another entry
        // alongside.
        EditAnywayButton.IsEnabled = false;
        HeavyBarText.Text = "Opening for editing…";

        try
        {
            await EditAnyway();
            // The bar stays only if entering edit mode left no edit behind.
            HeavyBar.IsVisible = _edit is null;
        }
        finally
        {
            EditAnywayButton.IsEnabled = true;
            if (HeavyBar.IsVisible)
            {
                // Rebuilt through ShowHeavyBar so the text returns from "Opening for editing…" and
                // a fresh measurement runs; a viewer never marked heavy hides the bar instead.
                ShowHeavyBar(WasHeavy ? new PdfTooLargeException("This document is large.") : null);
            }
        }
    }

    private void OnHideHeavyBar(object? sender, RoutedEventArgs e) => HeavyBar.IsVisible = false;

    /// <summary>
    /// Hands back what a big file's work left behind: the large-object heap is compacted once by an aggressive, blocking
    /// collection.
    /// </summary>
    internal static void GiveMemoryBack()
    {
        // The setting applies only to the next blocking collection and then resets itself, so the
        // large-object heap is compacted exactly once here.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
    }

    private void ShowReadOnlyBadge(string? declineReason)
    {
        // Shown only when pages opened without an edit; an empty viewer shows no badge.
        ReadOnlyBadge.IsVisible = _edit is null && _pages.Count > 0;

        ToolTip.SetTip(ReadOnlyBadge, declineReason is null
            ? "This document can be read but not edited."
            : $"Keen can read this document but won't edit it: {declineReason}.");

        RecoveredBadge.IsVisible = _edit?.WasRecovered ?? false;
        ToolTip.SetTip(RecoveredBadge,
            "This file's index of where its contents live is damaged, so Keen read the contents directly instead. Everything is here. Saving the document writes a sound file.");

        UnlockedBadge.IsVisible = _edit?.SavesProtected ?? false;
        ToolTip.SetTip(UnlockedBadge,
            "This document is password-protected, and was opened with its password. Saving keeps the protection exactly as it is: the same password will open what you save.");
    }

    /// <summary>The display name (file name, or the stream's own name).</summary>
    public string? DisplayName => _displayName;

    /// <summary>The open file's path, or null when the document has none.</summary>
    public string? FilePath => _path;

    /// <summary>Whether the viewer is showing unsaved edits of the open document.</summary>
    public bool IsDirty => _edit?.IsDirty ?? false;

    /// <summary>The open document's bytes.</summary>
    public byte[]? DocumentBytes => _pdf;

    /// <summary>The open document's password.</summary>
    public string? Password => _password;

    /// <summary>Whether the document grants text extraction.</summary>
    public bool AllowsCopying => _renderer.AllowsCopying;

    /// <summary>Whether the viewer is holding an editable working copy of the document. False for a document that opened
    /// for reading only.</summary>
    public bool CanEdit => _edit is not null;

    /// <summary>Whether saving keeps the password protection this document was opened with.</summary>
    public bool SavesProtected => _edit?.SavesProtected ?? false;

    /// <summary>The edited document's bytes with the protection taken off, for printing.</summary>
    public byte[] UnprotectedBytesForPrinting()
    {
        return _edit?.UnprotectedBytesForPrinting()
            ?? throw new InvalidOperationException("No document the engine took.");
    }

    /// <summary>The open document's page count.</summary>
    public int PageCount => _pages.Count;

    /// <summary>The 0-based page the reader is on.</summary>
    public int CurrentPageIndex => _currentPage?.Index ?? 0;

    /// <summary>Each page's size in points.</summary>
    public IReadOnlyList<(double Width, double Height)> PageSizes =>
        _pages.Select(page => (page.PointWidth, page.PointHeight)).ToList();

    /// <summary>The pages the reader has selected, 0-based.</summary>
    public IReadOnlyList<int> SelectedPageIndices => SelectedIndices();

    /// <summary>The file's name without the extension, or the display name, or "Untitled".</summary>
    public string BaseName() => _path != null ? Path.GetFileNameWithoutExtension(_path) : _displayName ?? "Untitled";

    /// <summary>The labels stamped on this document by the current edit.</summary>
    public IReadOnlySet<string> StampedLabels => _edit?.StampedLabels ?? new HashSet<string>();

    /// <summary>Whether the open document carries a fillable form.</summary>
    public bool HasFillableForm { get; private set; }

    /// <summary>The status line under the pages.</summary>
    public string? Status
    {
        get => PageLabel.Text;
        set => PageLabel.Text = value;
    }

    /// <summary>Shows a document already held in memory: measures its pages, then opens it like any other.</summary>
    public void ShowDocument(byte[] pdf, string? displayName)
    {
        PreparedDocument document;

        try
        {
            // Waits for the page measurement on the spot; a failure there or in preparing lands in
            // the catch and leaves nothing open.
            document = Prepare(pdf, null, displayName, null, PdfHelper.Wait(PdfHelper.Shared.MeasureAsync(pdf, null), OnTheSpot), false);
        }
        catch (Exception ex)
        {
            NothingOpened(ex);
            return;
        }

        ShowPrepared(document);
    }

    /// <summary>Puts a prepared document into the viewer: its pages, thumbnails, badges, navigation and remembered place.</summary>
    internal bool ShowPrepared(PreparedDocument document)
    {
        // The outgoing document's place is remembered before any of its fields are replaced.
        RememberWhereWeWere();
        // The old recovery copy is forgotten before the new one is taken, so only one document's
        // copy is held at a time.
        _recovery.Forget();
        _recovery = new RecoveryCopy(document.Recovery);

        try
        {
            _pdf = document.Pdf;
            _edit = document.Edit;
            _path = document.Path;
            _onDisk = document.OnDisk;
            _displayName = document.DisplayName;
            _password = document.Password;
            // The baseline is taken from the new bytes and password just assigned, before any
            // rendering or edit work.
            TakeBaseline(document.Pdf, document.Password);

            IReadOnlyList<PdfPageSize> sizes = document.Sizes;

            _renderer.Scaling = Scaling;
            // A document with no sizes opens with a widest-page width of 1 rather than failing on
            // an empty maximum.
            _renderer.Open(_pdf, _password, sizes.Count > 0 ? sizes.Max(s => s.WidthPoints) : 1, sizes.Count);

            // Caches tied to the old pages are emptied before new page items replace them, so no
            // lookup points at an old item.
            _realized.Clear();
            _byObjectNumber.Clear();
            _currentPage = null;
            _textSelection = null;

            var pages = new List<PageItemViewModel>(sizes.Count);

            for (int i = 0; i < sizes.Count; i++)
            {
                pages.Add(new PageItemViewModel(i, sizes[i].WidthPoints, sizes[i].HeightPoints));
            }
            _pages.ReplaceAll(pages);

            // pagesChanged is true, so the strip restarts even when the page count is unchanged.
            FillThumbnails(true);
            // Binding runs after the page items exist, since it pairs the edit's pages with them
            // by position.
            BindPagesToEdit();
            ApplyThumbSizes();
            _renderer.QueueThumbnails(_pages);

            UpdateTitle();
            PageLabel.Text = _pages.Count == 1 ? "1 page" : $"{_pages.Count} pages";

            ShowReadOnlyBadge(document.DeclineReason);
            ShowHeavyBar(document.TooLarge);
            KeepForRecovery();
            UpdateEditCommands();
            LoadNavigation();

            // Reopening a file puts it back where it was left (its own zoom and scroll, held in the viewing state keyed by path).
            ReadingView? remembered = _path is { } ofDisk ? _settings.PlaceOf(ofDisk) : null;

            if (remembered is { } place)
            {
                RestoreZoom(place);
            }
            else
            {
                ApplyStartZoom();
            }

            // Layout runs before scrolling, so the remembered scroll lands on pages already sized
            // for the restored zoom.
            Relayout(forceRender: true);

            if (remembered is { } placed)
            {
                RestoreScroll(_path, placed.Place);
            }

            return true;
        }
        catch (Exception ex)
        {
            // A recovery copy that carries on past this failure is let go and replaced with an
            // empty one, so a document that never opened is not kept for recovery.
            if (_recovery.CarriesOn)
            {
                _recovery.LetGo();
                _recovery = new RecoveryCopy(null);
            }

            NothingOpened(ex);
            return false;
        }
    }

    private void NothingOpened(Exception ex)
    {
        // The bytes are kept; only the edit, path, name and password are dropped, so IsDirty,
        // CanEdit and SavesProtected read false afterwards.
        _edit = null;
        _path = null;
        _displayName = null;
        _password = null;
        UpdateEditCommands();
        LoadNavigation();

        OpenFailure = ex.Message;
        PageLabel.Text = $"Cannot open: {ex.Message}";
    }

    private void UpdateTitle() => StateChanged?.Invoke(this, EventArgs.Empty);

    // ==================== Zoom ====================

    private void OnFitWidth(object? sender, RoutedEventArgs e) => SetZoomMode(ZoomMode.FitWidth);
    private void OnFitPage(object? sender, RoutedEventArgs e) => SetZoomMode(ZoomMode.FitPage);
    private void OnZoomIn(object? sender, RoutedEventArgs e) { _zoom.StepIn(); ApplyZoom(forceRender: true); }
    private void OnZoomOut(object? sender, RoutedEventArgs e) { _zoom.StepOut(); ApplyZoom(forceRender: true); }

    private void OnZoomPreset(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.Tag is string tag && double.TryParse(tag, out double percent))
        {
            _zoom.SetPercent(percent);
            ApplyZoom(forceRender: true);
        }
    }

    private void SetZoomMode(ZoomMode mode)
    {
        _zoom.SetMode(mode);
        Relayout(forceRender: true);
    }

    private void OnViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // While presenting, size changes are handled by the presenting view alone.
        if (_presenting != null)
        {
            OnPresentingSizeChanged();
            return;
        }

        if (_pages.Count == 0)
        {
            return;
        }

        // A custom zoom does not follow the viewport; only the presented page is held in place.
        if (_zoom.Mode == ZoomMode.Custom)
        {
            HoldPresentedPage();
            return;
        }

        FitZoomToViewport();
        // The fit is applied without rendering while the size is still changing; the debounce
        // below renders once at the settled size.
        ApplyZoom(forceRender: false, render: false);
        UpdateCurrentPage();
        HoldPresentedPage();

        _reRenderDebounce.Stop();
        _reRenderDebounce.Start();                // The settled size wins: one re-render when the drag stops.
    }

    /// <summary>Recomputes the fitting zoom (if a fit mode is active) and applies it.</summary>
    private void Relayout(bool forceRender)
    {
        if (_pages.Count == 0)
        {
            return;
        }

        FitZoomToViewport();
        ApplyZoom(forceRender);
    }

    /// <summary>Recomputes the fitting zoom from the viewport (if a fit mode is active).</summary>
    private void FitZoomToViewport()
    {
        var (sceneWidth, sceneHeight, gap) = FitMeasure();
        _zoom.FitTo(sceneWidth, PagesList.Bounds.Height - LayoutMargin, sceneHeight, gap);
    }

    /// <summary>
    /// Applies the current zoom to every page item, keeping the reading place. With <paramref name="render"/> the renderer
    /// is also asked to refresh its scale.
    /// </summary>
    private void ApplyZoom(bool forceRender, bool render = true)
    {
        _renderer.Scaling = Scaling;
        double dipsPerPoint = _zoom.DipsPerPoint * Scaling;
        // The reading place is taken before page sizes change, so it can be restored afterwards.
        ReadingPosition? anchor = Scroll == null ? null : PageViewport.At(PagesList, Scroll, _pages, 0, _spread);

        foreach (PageItemViewModel page in _pages)
        {
            // Sizes are rounded through device pixels and then returned to device-independent
            // units, so each page lines up with its rendered pixels.
            page.DisplayWidth = PdfPageSizes.PixelsFor(page.PointWidth, dipsPerPoint) / Scaling;
            page.DisplayHeight = PdfPageSizes.PixelsFor(page.PointHeight, dipsPerPoint) / Scaling;
        }

        if (render)
        {
            RefreshRenderScale(forceRender);
        }

        if (anchor is { } place && Scroll != null)
        {
            // The clamped scroll can move once every page is larger: settle, then once more behind queued sizing work.
            PageViewport.ScrollToPlace(PagesList, Scroll, _pages, place, _spread);

            // Only the latest zoom's queued scroll runs; an older one finds a newer stamp and
            // returns.
            int stamp = ++_zoomStamp;

            Dispatcher.UIThread.Post(() =>
            {
                // The page list may have shrunk before the queued scroll runs; a place beyond it
                // is skipped.
                if (stamp != _zoomStamp || Scroll == null || _pages.Count <= place.Page)
                {
                    return;
                }

                PageViewport.ScrollToPlace(PagesList, Scroll, _pages, place, _spread);
                RepaintOverlays();
            }, DispatcherPriority.Background);
        }

        RepaintOverlays();

        // The box is not rewritten while the reader is typing in it.
        if (!ZoomBox.IsFocused)
        {
            ZoomBox.Text = _zoom.DisplayPercent;
        }
    }

    /// <summary>The things drawn over the pages' own drawing, redrawn after every move: the form's field boxes, the search
    /// highlights, the selection, and the pending signature.</summary>
    private void RepaintOverlays()
    {
        ShowForm();

        if (_search.Any)
        {
            ApplyHighlights();
        }

        if (_textSelection != null)
        {
            ApplySelection();
        }

        if (_pending != null)
        {
            ApplySignatureLayer();
        }
    }

    // --- The zoom control (numeric entry) ---

    private void OnZoomBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyZoomFromBox();
            e.Handled = true;
        }
    }

    private void OnZoomBoxLostFocus(object? sender, RoutedEventArgs e) => ApplyZoomFromBox();

    private void ApplyZoomFromBox()
    {
        if (ZoomModel.TryReadPercent(ZoomBox.Text, out double percent))
        {
            _zoom.SetPercent(percent);
            ApplyZoom(forceRender: true);
        }
        else
        {
            ZoomBox.Text = _zoom.DisplayPercent;   // Restore a meaningful value rather than leaving the bad one.
        }
    }

    // ==================== Panning and clicking ====================

    private void OnPagesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (PresentingPress(e))
        {
            return;
        }

        PointerPoint point = e.GetCurrentPoint(this);

        if (Scroll == null)
        {
            return;
        }

        // The button states are read before any early return, since later steps depend on them.
        bool middleDown = point.Properties.IsMiddleButtonPressed;
        bool leftDown = point.Properties.IsLeftButtonPressed;

        // The mouse's back button goes back in the reading history.
        if (point.Properties.IsXButton1Pressed)
        {
            GoBack();
            e.Handled = true;
            return;
        }

        // A right press is swallowed unless it lands on the viewport's own scrollbars.
        if (point.Properties.IsRightButtonPressed)
        {
            Visual? source = e.Source as Visual;

            // Swallowed so nothing behind the pages reacts to a right press; on a scrollbar it
            // goes on.
            if (source == null || source.FindAncestorOfType<ScrollBar>(true) == null)
            {
                e.Handled = true;
                return;
            }
        }

        if (!leftDown && !middleDown)
        {
            return;
        }

        Visual? scrollBarSource = e.Source as Visual;

        // Presses on scrollbars are left to the scrollbar, so they never start a pan or selection.
        if (scrollBarSource != null && scrollBarSource.FindAncestorOfType<ScrollBar>(true) != null)
        {
            return;
        }

        if (leftDown)
        {
            // A press on the pending or the last placed signature moves or resizes it; a press elsewhere applies the
            // pending one.
            if (BeginSignatureGesture(e) || ReopenLastSignature(e))
            {
                e.Handled = true;
                return;
            }
        }

        // Runs after the signature gesture check, so a pending signature is applied before an
        // armed one lands.
        if (leftDown && DropSignature(e))   // Landing an armed signature on the page
        {
            e.Handled = true;
            return;
        }

        // Without Alt, a left press may land in a form field.
        if (leftDown && !e.KeyModifiers.HasFlag(KeyModifiers.Alt) && ClickField(e))
        {
            e.Handled = true;
            return;
        }

        // Without Alt, a left press may also pick up a note.
        if (leftDown && !e.KeyModifiers.HasFlag(KeyModifiers.Alt) && BeginNoteGesture(e))
        {
            e.Handled = true;
            return;
        }

        // A press over a link is remembered, so the release can follow it.
        NoteLinkPress(e, point);

        // The middle button, Alt, or the hand tool pans.
        bool panWithPrimary = middleDown || e.KeyModifiers.HasFlag(KeyModifiers.Alt) || _tool == PointerTool.Hand;

        // A left press on page text starts a selection instead of a pan.
        if (leftDown && !panWithPrimary && TryTextPointAt(e, onAPage: true, out TextPoint textPoint))
        {
            StartSelecting(textPoint, e);
            e.Handled = true;
            return;
        }

        _panning = true;
        // Keeping origin and offset from the press lets each move compute the offset from the
        // total drag rather than piling up steps.
        _panOrigin = point.Position;           // Position is relative to this view, which does not move.
        _panOriginOffset = Scroll!.Offset;
        PanOverlay.IsVisible = true;
        e.Pointer.Capture(PanOverlay);
        e.Handled = true;
    }

    private void OnOverlayPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_panning || Scroll == null)
        {
            return;
        }

        // Dragging the page right reveals content to the left, which is a decrease in offset.
        Vector delta = e.GetPosition(this) - _panOrigin;
        Vector target = _panOriginOffset - delta;
        // Clamped at zero when content is smaller than the viewport, so a pan can never scroll to
        // a negative offset.
        double maxX = Math.Max(0, (Scroll.Extent.Width - Scroll.Viewport.Width));
        double maxY = Math.Max(0, (Scroll.Extent.Height - Scroll.Viewport.Height));
        Scroll.Offset = new Vector(Math.Clamp(target.X, 0, maxX), Math.Clamp(target.Y, 0, maxY));
        e.Handled = true;
    }

    private void OnOverlayPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panning)
        {
            return;
        }

        _panning = false;
        PanOverlay.IsVisible = false;
        e.Pointer.Capture(null);

        // The release follows the link the press was over, if any.
        FollowPressedLink(e);
        e.Handled = true;
    }

    private void OnToggleHandTool(object? sender, RoutedEventArgs e)
    {
        SetTool(HandToolToggle.IsChecked == true ? PointerTool.Hand : PointerTool.Select);
    }

    private void SetTool(PointerTool tool, bool remember = true)
    {
        _tool = tool;
        bool isHand = tool == PointerTool.Hand;
        HandToolToggle.IsChecked = isHand;

        ApplyPageCursor();

        if (remember)
        {
            _settings.Tool = tool;  // kept for the next session
        }
    }

    /// <summary>Tracks whether Alt is held, which turns the pointer into the pan hand; the cursor is redrawn only on a
    /// change.</summary>
    private void TrackAltPan(KeyModifiers modifiers)
    {
        bool alt = modifiers.HasFlag(KeyModifiers.Alt);

        if (alt != _altPan)
        {
            _altPan = alt;
            ApplyPageCursor();
        }
    }

    /// <summary>
    /// The cursor for where the pointer is: placing a signature, over a signature or a note, over a field or a link, the pan
    /// hand, or text selection.
    /// </summary>
    private void ApplyPageCursor()
    {
        // Order sets priority: an armed signature wins, then signature or note hover, then fields
        // and links unless Alt pans, then the hand, then text selection.
        PageCursor = _armed is not null ? _placeSignature
            : _overSignature || _overNote is not null ? _overPicture
            : _overField && !_altPan ? _overLinkCursor
            : _overLink is not null && !_altPan ? _overLinkCursor
            : (_altPan || _tool == PointerTool.Hand) ? _handOpen : _selectText;
    }

    /// <summary>Whether the pointer is over the pending signature: the cursor is redrawn only on a change.</summary>
    private void TrackSignatureHover(PointerEventArgs e)
    {
        PendingSignature? pending = SignatureUnderHand();
        bool over = pending != null && TryPageAt(e, onAPage: false, out PageItemViewModel page, out double x, out double y) && Touches(pending, page, x, y);

        if (over != _overSignature)
        {
            _overSignature = over;
            ApplyPageCursor();
        }
    }

    /// <summary>The hand cursors used for panning, built for the current scaling.</summary>
    private void BuildHandCursors()
    {
        _handOpen = HandCursors.Open(Scaling);
        _handClosed = HandCursors.Closed(Scaling);

        PanOverlay.Cursor = _handClosed;      // Held over a page during a pan.
        PagesList.Cursor = _pages.Count > 0 ? _handOpen : null;

        ApplyPageCursor();
    }

    /// <summary>Arms a signature picture from a file: the next click on a page places it.</summary>
    public void ArmSignature(string name, string path)
    {
        if (_edit is null || _pages.Count == 0)
        {
            return;
        }

        try
        {
            // Read once: the size and the bitmap both come from these bytes.
            byte[] png = FileBytes.Read(path);
            (int width, int height) = PngSupport.SizeOf(png);
            using var stream = new MemoryStream(png);
            // Any pending signature is applied before a new one is armed, so it is not lost.
            CommitPendingSignature();
            // The bitmap is built while the stream is still open; the stream is disposed at the
            // end of the try.
            _armed = new SignaturePicture(name, path, png, new Bitmap(stream), width, height);
            ApplyPageCursor();
            PageLabel.Text = $"Click a page to place “{name}”.";
        }
        catch (Exception ex)
        {
            PageLabel.Text = $"Cannot open that signature: {ex.Message}";
        }
    }

    /// <summary>
    /// A page is being clicked with a picture armed: drop it there at its default size, centred on the click and kept on the
    /// page.
    /// </summary>
    private bool DropSignature(PointerPressedEventArgs e)
    {
        SignaturePicture? armed = _armed;

        if (armed is null || !TryPageAt(e, onAPage: true, out PageItemViewModel page, out double x, out double y))
        {
            return false;
        }

        (double width, double height) = SignaturePlacement.DefaultSize(
            armed.PixelWidth, armed.PixelHeight, page.PointWidth, page.PointHeight);

        _pending = new PendingSignature
        {
            Signature = armed,
            PageIndex = page.Index,
            X = Math.Clamp(x - (width / 2), 0, Math.Max(0, 1 - width)),
            Y = Math.Clamp(y - (height / 2), 0, Math.Max(0, 1 - height)),
            Width = width,
            Height = height,
        };

        _armed = null;
        ApplyPageCursor();
        ApplySignatureLayer();
        // The keyboard comes to the document, so Enter and Esc reach the signature rather than the Sign button.
        Focus();
        PageLabel.Text = "Drag to move, drag a corner to resize, Enter to apply, Esc to cancel.";

        return true;
    }

    /// <summary>
    /// A press while a signature is placed: on one of its corners starts resizing from the opposite corner; inside the box,
    /// starts moving; anywhere else applies it and returns false, so the press goes on as usual. False too when nothing is
    /// pending.
    /// </summary>
    private bool BeginSignatureGesture(PointerPressedEventArgs e)
    {
        PendingSignature? pending = _pending;

        if (pending is null)
        {
            return false;
        }

        // A press off the page or on another page applies the pending signature and lets the press
        // go on.
        if (!TryPageAt(e, onAPage: false, out PageItemViewModel page, out double x, out double y) || page.Index != pending.PageIndex)
        {
            CommitPendingSignature();
            return false;
        }

        double left = pending.X * page.DisplayWidth;
        double top = pending.Y * page.DisplayHeight;
        double right = left + (pending.Width * page.DisplayWidth);
        double bottom = top + (pending.Height * page.DisplayHeight);
        double cx = x * page.DisplayWidth;
        double cy = y * page.DisplayHeight;

        // Each corner handle accepts presses within HandleSize of it in either direction, in
        // display units.
        foreach ((double hx, double hy) in new[] { (left, top), (right, top), (left, bottom), (right, bottom) })
        {
            if (Math.Abs(cx - hx) <= HandleSize && Math.Abs(cy - hy) <= HandleSize)
            {
                _resizeAnchor = new Point(
                    (hx == left ? right : left) / page.DisplayWidth,
                    (hy == top ? bottom : top) / page.DisplayHeight);
                _signatureGesture = SignatureGesture.Resize;
                e.Pointer.Capture(PagesList);
                return true;
            }
        }

        if (cx < left || cx > right || cy < top || cy > bottom)
        {
            CommitPendingSignature();
            return false;
        }

        // The grab offset keeps the box moving with the point where it was pressed rather than
        // jumping its corner to the pointer.
        _signatureGrab = new Point(x - pending.X, y - pending.Y);
        _signatureGesture = SignatureGesture.Move;
        e.Pointer.Capture(PagesList);

        return true;
    }

    /// <summary>Moves or resizes the pending signature with the pointer, keeping the picture's proportions while resizing.</summary>
    private void ContinueSignatureGesture(PointerEventArgs e)
    {
        PendingSignature? pending = _pending;

        if (pending is null || _signatureGesture == SignatureGesture.None)
        {
            return;
        }

        if (pending.PageIndex >= _pages.Count)
        {
            return;
        }

        PageItemViewModel page = _pages[pending.PageIndex];

        if (!TryPointOn(e, page, out double x, out double y))
        {
            return;
        }

        if (_signatureGesture == SignatureGesture.Move)
        {
            pending.X = Math.Clamp(x - _signatureGrab.X, 0, Math.Max(0, 1 - pending.Width));
            pending.Y = Math.Clamp(y - _signatureGrab.Y, 0, Math.Max(0, 1 - pending.Height));
        }
        else
        {
            // The width never drops below SmallestSignature; the height follows from the picture's
            // proportions, so the box keeps its shape.
            double width = Math.Max(SmallestSignature, Math.Abs(x - _resizeAnchor.X));
            double height = SignaturePlacement.HeightFor(
                width, pending.Signature.PixelWidth, pending.Signature.PixelHeight, page.PointWidth, page.PointHeight);

            pending.Width = width;
            pending.Height = height;
            // When the pointer crosses the anchor the box grows the other way from it, so the
            // anchor corner stays fixed.
            pending.X = x >= _resizeAnchor.X ? _resizeAnchor.X : _resizeAnchor.X - width;
            pending.Y = y >= _resizeAnchor.Y ? _resizeAnchor.Y : _resizeAnchor.Y - height;
        }

        ApplySignatureLayer();
    }

    private void EndSignatureGesture()
    {
        _signatureGesture = SignatureGesture.None;
    }

    /// <summary>
    /// Stamps the pending signature onto its page as an edit, and remembers it so it can be picked up again to move or
    /// resize it.
    /// </summary>
    private void CommitPendingSignature()
    {
        PendingSignature? pending = _pending;

        // The flag stops a nested commit while ApplyEdit is running, which could otherwise stamp
        // the same signature twice.
        if (_committingSignature || pending is null || _edit is null)
        {
            return;
        }

        // A page list that shrank below the signature's page drops the signature instead of
        // stamping it.
        if (pending.PageIndex >= _pages.Count)
        {
            CancelPendingSignature();
            return;
        }

        PageItemViewModel page = _pages[pending.PageIndex];
        ImagePlacement at = SignaturePlacement.OnPage(
            pending.X, pending.Y, pending.Width, pending.Height, page.PointWidth, page.PointHeight, page.Rotation);
        byte[] png = pending.Signature.Png;
        string label = pending.Signature.Path;
        int index = pending.PageIndex;

        // The pending one is cleared before the edit, so a commit re-entered from within finds
        // nothing pending.
        CancelPendingSignature();

        IReadOnlyList<EditedPage> before = _edit.Pages;
        _committingSignature = true;

        try
        {
            ApplyEdit(session => session.StampImage(index, png, at, label));
        }
        finally
        {
            _committingSignature = false;
        }

        PdfEditSession? edit = _edit;

        // The edit counts as applied only if the edit's page list is a new object; an unchanged
        // list means the stamp did not take, and nothing is remembered.
        if (edit is not null && !ReferenceEquals(edit.Pages, before))
        {
            PendingSignature placed = pending.Copy();
            placed.Applied = null;
            _lastPlaced = new PlacedSignature(edit, edit.Pages, placed);
            PageLabel.Text = "Signature applied. Click it to move or resize it again.";
        }
    }
}
