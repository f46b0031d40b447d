using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    /// <summary>
    /// Does the point (<paramref name="fx"/>, <paramref name="fy"/>), as fractions of the page,
    /// land on this signature, taken whole or at any corner handle? Each handle is checked on its own.
    /// </summary>
    private static bool Touches(PendingSignature signature, PageItemViewModel page, double fx, double fy)
    {
        if (page.Index != signature.PageIndex)
        {
            return false;
        }
        // Fractions are turned into display units first so the handle tolerance means the same on
        // wide and narrow pages.
        double left = signature.X * page.DisplayWidth;
        double right = left + signature.Width * page.DisplayWidth;
        double top = signature.Y * page.DisplayHeight;
        double bottom = top + signature.Height * page.DisplayHeight;
        double x = fx * page.DisplayWidth;
        double y = fy * page.DisplayHeight;
        if (x >= left && x <= right && y >= top && y <= bottom)
        {
            return true;
        }
        // Outside the box the corners are still tested, so a handle can be grabbed by its part
        // that hangs over the edge; the distance is in display units, not fractions, so handles
        // stay the same size on any page.
        return new[] { (left, top), (right, top), (left, bottom), (right, bottom) }
            .Any(c => Math.Abs(x - c.Item1) <= HandleSize && Math.Abs(y - c.Item2) <= HandleSize);
    }

    /// <summary>
    /// The signature under the hand, whether still on its way or just placed.
    /// </summary>
    private PendingSignature SignatureUnderHand()
    {
        if (_pending is { } held)
        {
            return held;
        }
        // Only the last placement can be reopened, and only while the session and its page list
        // are still the ones it was applied to and it can still be undone; otherwise undoing would
        // take back some other edit.
        if (_armed is null && _lastPlaced is { } last && _edit is not null
            && ReferenceEquals(last.Session, _edit) && ReferenceEquals(_edit.Pages, last.After) && _edit.CanUndo)
        {
            return last.Placement;
        }
        return null;
    }

    /// <summary>
    /// Picks the last signature back up when the pointer lands on it and carries straight on into
    /// dragging or resizing it. The annotation is taken back on the way in, so
    /// <see cref="CommitPendingSignature"/> appends it again.
    /// </summary>
    private bool ReopenLastSignature(PointerPressedEventArgs e)
    {
        // A signature already pending is handled by its own gesture; reopening on top of it would
        // undo an unrelated edit.
        if (_pending is not null
            || SignatureUnderHand() is not { } signature
            || !TryPageAt(e, onAPage: false, out var page, out double x, out double y)
            || !Touches(signature, page, x, y))
        {
            return false;
        }

        // Cleared first so this signature cannot be picked up a second time while it is already
        // pending.
        _lastPlaced = null;
        // The applied annotation is undone before the copy is made pending, so committing it later
        // appends it once rather than leaving a second copy on the page.
        ApplyEdit(session => session.Undo());
        var pending = signature.Copy();
        // Applied keeps the place it was committed at, which is what Esc restores; a signature
        // placed for the first time has no Applied and is cancelled instead.
        pending.Applied = (signature.X, signature.Y, signature.Width, signature.Height);
        _pending = pending;
        ApplySignatureLayer();
        PageLabel.Text = "Drag to move, drag a corner to resize, Enter to apply, Esc to leave it as it was.";
        return BeginSignatureGesture(e);
    }

    /// <summary>
    /// Esc while a signature is showing: one picked back up snaps back to where it was and is
    /// applied there again. Only one being placed has nowhere to go back to and really is cancelled.
    /// </summary>
    private void EscapePendingSignature()
    {
        if (_pending is { Applied: { } applied } placed)
        {
            (placed.X, placed.Y, placed.Width, placed.Height) = applied;
            CommitPendingSignature();
            return;
        }
        CancelPendingSignature();
    }

    /// <summary>
    /// Drops the signature being placed without applying it.
    /// </summary>
    private void CancelPendingSignature()
    {
        _pending = null;
        _signatureGesture = SignatureGesture.None;
        ApplySignatureLayer();
        _overSignature = false;
        ApplyPageCursor();
    }

    /// <summary>
    /// The signature still being positioned, with a handle at each corner - the layer is only
    /// filled while a pending signature is set.
    /// </summary>
    private void ApplySignatureLayer()
    {
        // Every page is cleared, not just the pending one, so a signature moved to another page or
        // dropped leaves no copy behind.
        foreach (var each in _pages)
        {
            if (each.SignatureLayer.Count > 0)
            {
                each.SignatureLayer.Clear();
            }
        }

        var pending = _pending;
        // A page index past the end, as after pages are removed, draws nothing rather than
        // throwing.
        if (pending is null || pending.PageIndex >= _pages.Count)
        {
            return;
        }

        var page = _pages[pending.PageIndex];
        double left = pending.X * page.DisplayWidth;
        double top = pending.Y * page.DisplayHeight;
        double width = pending.Width * page.DisplayWidth;
        double height = pending.Height * page.DisplayHeight;

        page.SignatureLayer.Add(new PageHighlight(left, top, width, height,
            new ImageBrush(pending.Signature.Picture) { Stretch = Stretch.Fill }, Brush("AccentInk")));

        var handle = Brush("AccentInk");
        var halo = Brush("AccentOnInk");
        foreach (var (px, py) in new[] { (left, top), (left + width, top), (left, top + height), (left + width, top + height) })
        {
            // The 5.5 offset centres each handle on its corner.
            page.SignatureLayer.Add(new PageHighlight(px - 5.5, py - 5.5,
                HandleSize, HandleSize, handle, halo));
        }
    }

    /// <summary>
    /// A double click selects the word under the pointer; a single press starts a selection there.
    /// </summary>
    private void StartSelecting(TextPoint at, PointerPressedEventArgs e)
    {
        // The press is handled before it could move the keyboard here, so Ctrl+C and Ctrl+A would
        // otherwise stay with the search box.
        Focus();
        if (e.ClickCount == 2)
        {
            var (start, length) = _renderer.WordAt(at.Page, at.Index);
            // A length of 0 means no word was found there, and the selection is cleared.
            SetSelection(length > 0 ? TextSelection.Of(at.Page, start, length) : null);
            return;
        }

        _selectingText = true;
        SetSelection(new TextSelection(at, at));
        // Capture keeps moves and the release coming here even when the pointer leaves the pages
        // list.
        e.Pointer.Capture(PagesList);
    }

    private void OnPagesPointerMoved(object? sender, PointerEventArgs e)
    {
        TrackAltPan(e.KeyModifiers);
        TrackSignatureHover(e);
        TrackLinkHover(e);
        TrackNoteHover(e);
        TrackFieldHover(e);
        // Note gestures are checked before signature gestures, and both before text selection, so
        // only one of them acts on a move.
        if (ContinueNoteGesture(e))
        {
            e.Handled = true;
            return;
        }
        if (_signatureGesture != SignatureGesture.None)
        {
            ContinueSignatureGesture(e);
            e.Handled = true;
            return;
        }
        if (!_selectingText || _textSelection is null)
        {
            return;
        }
        if (TryTextPointAt(e, onAPage: false, out var at))
        {
            SetSelection(_textSelection with { Focus = at });
        }
        // Handled even when no text point is found, so a drag over a gap does not fall through to
        // other handlers.
        e.Handled = true;
    }

    private void OnPagesPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // While presenting, releases do nothing here.
        if (_presenting is not null)
        {
            e.Handled = true;
            return;
        }
        if (ShowTextMenu(e))
        {
            e.Handled = true;
            return;
        }
        if (EndNoteGesture(e))
        {
            e.Handled = true;
            return;
        }
        if (KeepTypingFocus(e))
        {
            e.Handled = true;
            return;
        }
        if (_signatureGesture != SignatureGesture.None)
        {
            EndSignatureGesture();
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        if (!_selectingText)
        {
            return;
        }
        _selectingText = false;
        e.Pointer.Capture(null);

        FollowPressedLink(e);
        // A click with no drag leaves an empty selection, which is dropped so no caret highlight
        // remains.
        if (_textSelection is { IsEmpty: true })
        {
            SetSelection(null);
        }
        e.Handled = true;
    }

    /// <summary>
    /// The text point under the pointer, on the nearest page - with <paramref name="onAPage"/>
    /// only when the pointer is over one.
    /// </summary>
    private bool TryTextPointAt(PointerEventArgs e, bool onAPage, out TextPoint point)
    {
        point = default;
        if (!TryPageAt(e, onAPage, out var page, out double x, out double y))
        {
            return false;
        }

        point = new TextPoint(page.Index, _renderer.CaretAt(page.Index, x, y));
        return true;
    }

    /// <summary>
    /// The page the pointer is nearest to, as fractions of it: the one it is over if any. Over a
    /// margin the point is clamped onto the nearest page.
    /// </summary>
    private bool TryPageAt(PointerEventArgs e, bool onAPage, out PageItemViewModel? page, out double x, out double y)
    {
        // Distance from 0..extent in one direction, not the page as a whole.
        static double Outside(double value, double extent) =>
            value < 0 ? -value : Math.Max(0, value - extent);

        page = null;
        x = y = 0;
        // The page with the smallest distance wins; a pointer over a page has a distance of 0, so
        // it always beats one beside it.
        double nearest = double.MaxValue;
        foreach (var candidate in _realized)
        {
            if (ImageOf(candidate) is not { Bounds: { Width: > 0, Height: > 0 } } image)
            {
                continue;
            }

            var point = e.GetPosition(image);
            var size = image.Bounds.Size;
            double gap = Outside(point.X, size.Width) + Outside(point.Y, size.Height);
            // On a tie the earlier realised page is kept.
            if (gap >= nearest)
            {
                continue;
            }
            nearest = gap;
            page = candidate;
            // Clamped so a point in the margin lands on the page's nearest edge, for example x =
            // 1.3 becomes 1.
            x = Math.Clamp(point.X / size.Width, 0, 1);
            y = Math.Clamp(point.Y / size.Height, 0, 1);
        }
        // With onAPage, a point in the margin fails even though a nearest page was found.
        return page is not null && (!onAPage || nearest <= 0);
    }

    /// <summary>
    /// The point under the cursor, as fractions of the given page - false if it is not realised.
    /// </summary>
    private bool TryPointOn(PointerEventArgs e, PageItemViewModel page, out double x, out double y)
    {
        x = y = 0;
        if (ImageOf(page) is not { Bounds: { Width: > 0, Height: > 0 } } image)
        {
            return false;
        }
        var point = e.GetPosition(image);
        // Not clamped, unlike TryPageAt, so a gesture dragged past the edge still reports where
        // the pointer is.
        x = point.X / image.Bounds.Width;
        y = point.Y / image.Bounds.Height;
        return true;
    }

    /// <summary>
    /// Sets the text selection and shows it on the pages now in view.
    /// </summary>
    private void SetSelection(TextSelection? selection)
    {
        _textSelection = selection;
        ApplySelection();
    }

    /// <summary>
    /// Paints the selection over the pages in view and clears the rest, so that a recycled page
    /// does not keep an old highlight.
    /// </summary>
    private void ApplySelection()
    {
        foreach (var page in _pages)
        {
            if (page.Selection.Count > 0)
            {
                page.Selection.Clear();
            }
        }
        if (_textSelection is null)
        {
            return;
        }
        foreach (var page in _realized)
        {
            PaintSelectionOn(page);
        }
    }

    /// <summary>
    /// Paints the part of the selection that falls on one page.
    /// </summary>
    private void PaintSelectionOn(PageItemViewModel page)
    {
        // Cleared first so painting the same page twice does not stack highlights.
        page.Selection.Clear();
        if (_textSelection is not { IsEmpty: false } selection)
        {
            return;
        }
        // RangeOn limits the selection to this page, so a page in the middle of a multi-page
        // selection gets all its characters.
        var (start, length) = selection.RangeOn(page.Index, _renderer.CharacterCount(page.Index));
        if (length == 0)
        {
            return;
        }
        var fill = Brush("TextSelection");
        foreach (var rect in _renderer.SelectionRects(page.Index, start, length))
        {
            page.Selection.Add(new PageHighlight(rect.X * page.DisplayWidth, rect.Y * page.DisplayHeight,
                rect.Width * page.DisplayWidth, rect.Height * page.DisplayHeight, fill, null));
        }
    }

    /// <summary>
    /// Every character in the document, including the pages that are not realised.
    /// </summary>
    private void SelectAllText()
    {
        if (_pages.Count == 0)
        {
            return;
        }
        int last = _pages.Count - 1;
        // Ends at the character count of the last page, one past its last character, so the last
        // character is included.
        SetSelection(new TextSelection(new TextPoint(0, 0),
            new TextPoint(last, _renderer.CharacterCount(last))));
    }

    /// <summary>
    /// What <see cref="CopySelection"/> puts on the clipboard: the text of each selected range,
    /// one per line, empty ones left out.
    /// </summary>
    private string SelectedText()
    {
        if (_textSelection is not { IsEmpty: false } selection)
        {
            return string.Empty;
        }
        // Held across every page, including ones not realised, since the text of each is read.
        using var patient = _renderer.BePatient();
        return string.Join(Environment.NewLine,
            selection.Ranges(_renderer.CharacterCount)
                .Select(range => _renderer.TextIn(range.Page, range.Start, range.Length))
                .Where(text => text.Length > 0));
    }

    private async void CopySelection()
    {
        string text = SelectedText();
        // Nothing selected or no clipboard leaves the status line as it was.
        if (text.Length == 0 || HostTopLevel?.Clipboard is not { } clipboard)
        {
            return;
        }
        // Checked only after there is text, so an empty selection never shows the not-allowed
        // message.
        if (!AllowsCopying)
        {
            PageLabel.Text = CopyingNotAllowed;
            return;
        }
        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception ex)
        {
            // A clipboard failure is reported in the status line rather than thrown from an async
            // void.
            PageLabel.Text = $"Cannot copy: {ex.Message}";
            return;
        }
        PageLabel.Text = text.Length == 1 ? "Copied 1 character" : $"Copied {text.Length:N0} characters";
    }

    private void RefreshRenderScale(bool force)
    {
        _renderer.Scaling = Scaling;
        // When the thumbnail scale changes, old thumbnails are dropped and resized before they are
        // queued again at the new scale.
        if (_renderer.RescaleThumbnailsForDisplay())
        {
            foreach (var page in _pages)
            {
                page.Thumbnail = null;
            }
            ApplyThumbSizes();
            _renderer.QueueThumbnails(_pages);
        }
        // Only realised pages are rendered again; the rest render when they come into view.
        if (_pages.Count == 0 || !_renderer.SetPageScale(_zoom.DipsPerPoint * Scaling, force))
        {
            return;
        }
        foreach (var page in _realized)
        {
            _renderer.RenderPage(page);
        }
    }

    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        bool any = false;
        foreach (var page in PagesOf(e.Container.DataContext))
        {
            any = true;
            EnsureScrollHooked();
            _realized.Add(page);
            if (page.Image is null)
            {
                _renderer.RenderPage(page);
            }
            // A recycled page is not handed its highlight, and would show nothing until the
            // selection next changed.
            if (_textSelection is not null)
            {
                PaintSelectionOn(page);
            }
        }
        if (any)
        {
            UpdateCurrentPage();
        }
    }

    private void OnContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        foreach (var page in PagesOf(e.Container.DataContext))
        {
            _realized.Remove(page);
            page.Image = null;
            page.Selection.Clear();
        }
    }

    /// <summary>
    /// Shows or hides the sidebar, remembering its (possibly dragged) width.
    /// </summary>
    public void ToggleRail()
    {
        if (_railVisible)
        {
            // The width is read only while shown, since a hidden column is 0 wide and would
            // overwrite the width dragged.
            _railWidth = RailGrid.ColumnDefinitions[0].Width;
        }
        ShowRail(!_railVisible, _railWidth);
        _settings.RailShown = _railVisible;
        // The width is saved even when hiding, so the next show restores it.
        _settings.RailWidth = _railWidth.Value;
    }

    private void ShowRail(bool visible, GridLength width)
    {
        var column = RailGrid.ColumnDefinitions[0];
        var splitterColumn = RailGrid.ColumnDefinitions[1];
        _railVisible = visible;
        _railWidth = width;
        if (_railVisible)
        {
            column.Width = _railWidth;
            splitterColumn.Width = GridLength.Auto;
            ThumbPanel.IsVisible = true;
            RailSplitter.IsVisible = true;
        }
        else
        {
            column.Width = new GridLength(0);
            splitterColumn.Width = new GridLength(0);
            ThumbPanel.IsVisible = false;
            RailSplitter.IsVisible = false;
        }
    }

    /// <summary>
    /// Called when this document becomes the one on show.
    /// </summary>
    public void Activate()
    {
        // remember is false because the tool is being read back from the settings, not changed.
        SetTool(_settings.Tool, remember: false);
        ShowRail(_settings.RailShown, new GridLength(_settings.RailWidth));
        // Realised pages whose images were dropped on deactivation are rendered again.
        foreach (var page in _realized)
        {
            if (page.Image is null)
            {
                _renderer.RenderPage(page);
            }
        }
        RepaintOverlays();
        UpdateCurrentPage();
        if (_placeOnShow is { } place)
        {
            _placeOnShow = null;
            RestoreScroll(_path, place);
        }
    }

    public void FinishEditing()
    {
        EndTyping(keep: true);
        CommitPendingSignature();
    }

    public void Deactivate()
    {
        EndTyping(keep: true);
        CancelDrag();
        HideNoteTip();
        if (_railVisible)
        {
            _settings.RailWidth = RailGrid.ColumnDefinitions[0].Width.Value;
        }
        // The images are dropped here and rendered again when the document is shown.
        foreach (var page in _realized)
        {
            page.Image = null;
        }
    }

    /// <summary>
    /// Sizes each thumbnail from its page size at the renderer's thumbnail scale.
    /// </summary>
    private void ApplyThumbSizes()
    {
        foreach (var page in _pages)
        {
            // Divided by Scaling so a thumbnail rendered in device pixels takes its size in
            // display units.
            page.ThumbWidth = PdfPageSizes.PixelsFor(page.PointWidth, _renderer.ThumbScale) / Scaling;
            page.ThumbHeight = PdfPageSizes.PixelsFor(page.PointHeight, _renderer.ThumbScale) / Scaling;
        }
    }

    private void OnThumbPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // ctrl and shift are reserved for the list's own multi-select.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }
        if (e.Source is not StyledElement { DataContext: PageItemViewModel page })
        {
            return;
        }
        ScrollToPage(page.Index);
        ArmDrag(page, e.GetPosition(ThumbsList));
    }

    /// <summary>
    /// Presses the thumbnail, but waits to see whether it moves.
    /// </summary>
    private void ArmDrag(PageItemViewModel page, Point origin)
    {
        if (_edit is null)
        {
            return;
        }
        // Pressing a selected thumbnail with no modifier collapses the selection
        // when it is released, so a drag has to undo that itself - or it would
        // drag the wrong pages. Pressed without being selected, only that one is
        // dragged.
        var selected = SelectedPages().ToList();
        // A pressed page not in the selection is dragged alone.
        _dragPages = selected.Contains(page) ? selected : [page];
        // Sorted by index so the pages keep their order when moved together.
        _dragPages.Sort((a, b) => a.Index.CompareTo(b.Index));
        _dragOrigin = origin;
        _dragArmed = true;
    }

    private void OnThumbPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragArmed)
        {
            return;
        }
        _dragPoint = e.GetPosition(ThumbsList);
        if (!_dragging)
        {
            // Past the jitter a click produces, or the thumb would say 'Moving
            // 1 page' every time it is clicked.
            var travel = _dragPoint - _dragOrigin;
            // A move under 5 units on both axes counts as a click's jitter and starts no drag.
            if (Math.Abs(travel.X) < 5 && Math.Abs(travel.Y) < 5)
            {
                return;
            }
            BeginDrag(e);
        }
        UpdateDropTarget();
        e.Handled = true;
    }

    private void BeginDrag(PointerEventArgs e)
    {
        _dragging = true;
        // Events then arrive here for as long as the button is down, wherever
        // the pointer is.
        e.Pointer.Capture(ThumbsList);
        // Collapsing the selection on press has shown on the way in, so the
        // pages being carried are restored.
        RestoreSelection(_dragPages.Select(page => page.ObjectNumber).ToHashSet());
        foreach (var page in _dragPages)
        {
            // Dimmed so the ones carried are tellable from the one on screen.
            if (ThumbsList.ContainerFromIndex(page.Index) is { } container)
            {
                container.Opacity = 0.4;
            }
        }
        _railAutoScroll?.Start();
    }

    private void OnThumbPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging)
        {
            _dragArmed = false;
            return;
        }
        // Indices and gap are read before EndDrag, which resets the gap to -1.
        var moving = _dragPages.Select(page => page.Index).ToList();
        int gap = _dropGap;
        EndDrag();
        // A gap of -1 means no drop target was found and nothing moves.
        if (gap >= 0)
        {
            ApplyEdit(session => session.MoveTo(moving, gap));
        }
        e.Handled = true;
    }

    private void CancelDrag()
    {
        // No drop on a capture that is taken away, or the drop would move the
        // pages to a place the pointer was only passing through.
        if (_dragging)
        {
            EndDrag();
            return;
        }
        _dragArmed = false;
    }

    private void EndDrag()
    {
        _railAutoScroll?.Stop();
        DropCaret.IsVisible = false;
        // Every container is reset, since pages may have been scrolled into view during the drag.
        for (int i = 0; i < _pages.Count; i++)
        {
            if (ThumbsList.ContainerFromIndex(i) is { } container)
            {
                container.Opacity = 1;
            }
        }
        _dragging = false;
        _dragArmed = false;
        _dropGap = -1;
    }

    /// <summary>
    /// Works out the gap the dragged pages would drop into from the boxes of the thumbnails,
    /// and shows the caret there.
    /// </summary>
    private void UpdateDropTarget()
    {
        var boxes = new List<Rect>(_pages.Count);
        for (int i = 0; i < _pages.Count; i++)
        {
            if (ThumbsList.ContainerFromIndex(i) is not { } container)
            {
                // Boxes stop at the first container not realised, so the drop is chosen only among
                // the contiguous run from the first page.
                break;
            }
            if (container.TranslatePoint(new Point(), ThumbsList) is not { } at)
            {
                break;
            }
            boxes.Add(new Rect(at, container.Bounds.Size));
        }
        var target = DropTargets.Choose(boxes, _dragPoint);
        _dropGap = target.Gap;
        DropCaret.IsVisible = target.Exists;
        if (!target.Exists)
        {
            return;
        }
        DropCaret.Width = target.Caret.Width;
        DropCaret.Height = target.Caret.Height;
        Canvas.SetLeft(DropCaret, target.Caret.X);
        Canvas.SetTop(DropCaret, target.Caret.Y);
    }

    private ScrollViewer? ThumbScroll => _thumbScroll ??= ThumbsList.FindDescendantOfType<ScrollViewer>();

    private void OnRailAutoScrollTick(object? sender, EventArgs e)
    {
        if (!_dragging || ThumbScroll is null)
        {
            return;
        }
        double height = ThumbsList.Bounds.Height;
        // Beyond is negative above the top band and positive below the bottom one, and 0 in
        // between, where nothing scrolls.
        double beyond = _dragPoint.Y < RailEdgeBand
            ? _dragPoint.Y - RailEdgeBand
            : _dragPoint.Y > height - RailEdgeBand ? _dragPoint.Y - (height - RailEdgeBand) : 0;
        if (beyond == 0)
        {
            return;
        }
        double extent = Math.Max(0, ThumbScroll.Extent.Height - ThumbScroll.Viewport.Height);
        // Steps are held between -16 and half the band per tick, so scrolling speeds up toward the
        // edge but stays bounded.
        double step = Math.Clamp(beyond, -RailEdgeBand, RailEdgeBand) * 0.5;
        double offset = Math.Clamp(ThumbScroll.Offset.Y + step, 0, extent);
        // Once the offset stops moving at either end, the drop target is not worked out again.
        if (Math.Abs(offset - ThumbScroll.Offset.Y) < 0.01)
        {
            return;
        }
        ThumbScroll.Offset = new Vector(ThumbScroll.Offset.X, offset);
        // Scrolling moves the thumbnails under a still pointer, so the gap is worked out again.
        UpdateDropTarget();
    }

    /// <summary>
    /// Scrolls the pages view to one page.
    /// </summary>
    private void ScrollToPage(int index)
    {
        if (Scroll is null || index < 0 || index >= _pages.Count)
        {
            return;
        }
        PageViewport.ScrollTo(PagesList, Scroll, index, 0, _spread);
    }

    private static void ShowFocusOn(Border pill, TextBox field)
    {
        field.GotFocus += (_, _) => pill.Classes.Add("focused");
        field.LostFocus += (_, _) => pill.Classes.Remove("focused");
    }

    public string SearchQuery => _search.Query;

    public string SearchSummary => _search.Summary;

    public bool HasSearchResults => _search.Any;

    public async Task<IReadOnlyList<WordSuggestion>> SuggestAsync(string typed)
    {
        if (_pages.Count == 0)
        {
            return Array.Empty<WordSuggestion>();
        }
        return await _renderer.SuggestAsync(typed, 8);
    }

    public async void Search(string query, SearchOptions options = default)
    {
        if (string.IsNullOrEmpty(query) || _pages.Count == 0)
        {
            ClearSearch();
            return;
        }
        // The same query with the same options is already running or shown, so nothing restarts.
        if (_searchingFor == query && _searchingWith == options)
        {
            return;
        }
        EndRunningSearch();
        var run = new CancellationTokenSource();
        // The run is the token of the current search; any search started later replaces it, and
        // this one's progress and results are ignored.
        _searchRun = run;
        _searchingFor = query;
        _searchingWith = options;
        string? statusBefore = PageLabel.Text;
        // Results start from the page in view, or the first page when none is current.
        int from = _currentPage?.Index ?? 0;
        var hits = await _renderer.SearchAsync(query, run.Token, (done, total) =>
        {
            if (_searchRun == run)
            {
                PageLabel.Text = $"Searching page {done} of {total}…";
            }
        }, options);
        // A newer search or a clear has taken over while awaiting, so these results are thrown
        // away.
        if (_searchRun != run)
        {
            return;
        }
        EndRunningSearch();
        // The status line goes back to what it said before searching.
        PageLabel.Text = statusBefore;
        // Null hits leave the previous results as they were.
        if (hits is null)
        {
            return;
        }
        _search = SearchResults.For(query, hits, from);
        _searchedWith = options;
        ShowSearch();
    }
}
