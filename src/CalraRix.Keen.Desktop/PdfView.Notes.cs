/*
 * Handles notes and other marks in the page view and in the notes rail: hover tooltips with a
 * mark's comment, author and time; dragging a note icon to a new spot or clicking it to edit; the
 * rail's list, keys and right-click menu; adding, editing and deleting through the edit session;
 * and entering presentation mode. Positions move between page points and fractions of the shown
 * page (0 to 1 across and down) through MarkupPlacement and SignaturePlacement, taking rotation
 * into account. A drag runs in order: BeginNoteGesture sets _noteDrag and captures the pointer,
 * ContinueNoteGesture draws a preview in the page's SignatureLayer, and EndNoteGesture releases
 * the pointer and either opens the note or stores the move. _fillingNotes keeps a refill of the
 * rail from also scrolling the view.
 */
namespace CalraRix.Keen.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

public partial class PdfView
{
    /// <summary>
    /// Tests whether a point, given as fractions of the shown page, falls in the on-screen bounding
    /// box of the corners, widened by 2 points on each side; on a page 600 points wide the sideways
    /// pad is 2/600, about 0.0033.
    /// </summary>
    private static bool Covers(PageItemViewModel page, double x, double y,
        params QuadPoint[] corners)
    {
        var seen = corners
            .Select(c => MarkupPlacement.OnScreen(c, page.PointWidth, page.PointHeight,
                page.Rotation)).ToList();
        var pad = 2.0 / page.PointWidth;
        var padY = 2.0 / page.PointHeight;
        return x >= seen.Min(p => p.X) - pad && x <= seen.Max(p => p.X) + pad &&
               y >= seen.Min(p => p.Y) - padY && y <= seen.Max(p => p.Y) + padY;
    }

    /// <summary>
    /// Cursor and tooltip are tracked apart: the cursor changes only when the hovered note changes,
    /// and the tip only when the commented mark changes.
    /// </summary>
    void TrackNoteHover(PointerEventArgs e)
    {
        // A gesture in flight owns the pointer, so nothing under it is hovered.
        var note = !_selectingText && _signatureGesture == SignatureGesture.None && _noteDrag == null
            ? AnnotationUnderPointer(e)?.Annotation : null;
        // Only note icons count here; _overNote drives the page cursor and is the first check in
        // BeginNoteGesture.
        var overNote = note is { IsNote: true } ? note : null;
        if (!ReferenceEquals(overNote, _overNote))
        {
            _overNote = overNote;
            ApplyPageCursor();
        }
        // Any mark with a comment shows it, not only notes.
        var commented = note?.Note.Length > 0 ? note : null;
        // Moving within the same commented mark returns here, so the tooltip is not reset on every
        // pointer move.
        if (ReferenceEquals(commented, _tipFor))
        {
            return;
        }
        if (commented == null)
        {
            HideNoteTip();
            return;
        }
        _tipFor = commented;
        var who = About(commented);
        // The author and time line follows the comment after a blank line, or is left off when
        // About finds neither.
        ToolTip.SetTip(PagesList, who == null ? commented.Note : commented.Note + "\n\n" + who);
        ToolTip.SetIsOpen(PagesList, true);
    }

    void HideNoteTip()
    {
        // Clearing _tipFor lets the same mark show its tip again on the next hover.
        _tipFor = null;
        ToolTip.SetIsOpen(PagesList, false);
        ToolTip.SetTip(PagesList, null);
    }

    /// <summary>
    /// Who wrote a mark and when, which is what the notes rail shows as well. Null where the
    /// mark carries neither.
    /// </summary>
    static string? About(PageAnnotation a)
    {
        // Null when the modified text does not parse; otherwise local time as day, full month
        // name, year and 24-hour time.
        var when = PdfDocumentInfo.ParseDate(a.ModifiedText)?.ToLocalTime()
            .ToString("d MMMM yyyy 'at' HH:mm");

        // An author left unset reads as empty, and counts as none.
        return (a.Author.Length > 0 ? a.Author : null, when) switch
        {
            (null, null) => null,
            (null, _) => when,
            (_, null) => a.Author,
            _ => a.Author + ", " + when,
        };
    }

    /// <summary>
    /// The page point a position on screen is stored as.
    /// </summary>
    static QuadPoint StoredPoint(PageItemViewModel page, double x, double y) =>
        MarkupPlacement.OnPage(new TextRect(x, y, 0, 0), page.PointWidth, page.PointHeight,
            page.Rotation).UpperLeft;

    bool BeginNoteGesture(PointerPressedEventArgs e)
    {
        // Both the stored hover state and a fresh hit test must find a note, so a press elsewhere
        // is left to other handlers.
        if (_overNote == null || AnnotationUnderPointer(e) is not { Annotation: { IsNote: true } } hit)
        {
            return false;
        }
        var (page, a) = hit;
        // The note's two corners are converted to screen fractions and their min and max taken,
        // because rotation can swap which corner ends up upper left.
        var shown = new[] { new QuadPoint(a.Left, a.Top), new QuadPoint(a.Right, a.Bottom) }
            .Select(c => MarkupPlacement.OnScreen(c, page.PointWidth, page.PointHeight,
                page.Rotation)).ToList();
        var atX = shown.Min(c => c.X);
        var atY = shown.Min(c => c.Y);
        // TryPointOn gives the pointer as fractions of this page; without it the press is not
        // taken.
        if (!TryPointOn(e, page, out var local, out var localY))
        {
            return false;
        }
        HideNoteTip();
        // Shown holds the note's original box as origin and size in fractions; At is where the
        // preview box currently starts.
        _noteDrag = new NoteDrag
        {
            Page = page, Note = a, Start = e.GetPosition(PagesList), StartOnPage = (local, localY),
            Shown = (atX, atY, shown.Max(c => c.X) - atX, shown.Max(c => c.Y) - atY),
            At = (atX, atY),
        };
        // Capture keeps later moves and the release coming to the list even when the pointer
        // leaves it.
        e.Pointer.Capture(PagesList);
        return true;
    }

    bool ContinueNoteGesture(PointerEventArgs e)
    {
        if (_noteDrag is not { } drag)
        {
            return false;
        }
        var position = e.GetPosition(PagesList);
        if (!drag.Moved)
        {
            // A few pixels of travel first: a shaky click is still a click.
            if (Math.Abs(position.X - drag.Start.X) + Math.Abs(position.Y - drag.Start.Y) < 4)
            {
                return true;
            }
        }
        // Once set, Moved stays set, so going back to the starting spot still ends as a move, not
        // a click.
        drag.Moved = true;
        if (TryPointOn(e, drag.Page, out var local, out var localY))
        {
            // New origin is the old origin plus the pointer's travel, clamped so the whole box
            // stays on the page; with origin 0.5, width 0.05, pressed at 0.52 and now at 0.99,
            // 0.97 clamps to 0.95. Off the page, At keeps its last value.
            drag.At = (Math.Clamp(drag.Shown.X + local - drag.StartOnPage.X, 0, 1 - drag.Shown.Width),
                Math.Clamp(drag.Shown.Y + localY - drag.StartOnPage.Y, 0, 1 - drag.Shown.Height));
        }
        var on = drag.Page;
        // The layer is cleared first so only one preview box shows; fractions are scaled by the
        // display size in pixels.
        on.SignatureLayer.Clear();
        on.SignatureLayer.Add(new PageHighlight(
            drag.At.X * on.DisplayWidth, drag.At.Y * on.DisplayHeight,
            drag.Shown.Width * on.DisplayWidth, drag.Shown.Height * on.DisplayHeight,
            new SolidColorBrush(Color.FromArgb(144, 255, 216, 51)),
            new SolidColorBrush(Color.FromArgb(192, 64, 64, 64))));
        return true;
    }

    bool EndNoteGesture(PointerReleasedEventArgs e)
    {
        if (_noteDrag is not { } drag)
        {
            return false;
        }
        // The drag state is dropped before anything else so a pointer event raised during the edit
        // is not taken as part of this gesture.
        _noteDrag = null;
        e.Pointer.Capture(null);
        drag.Page.SignatureLayer.Clear();
        // Travel under the threshold was a click, which opens the note for editing.
        if (!drag.Moved)
        {
            EditNote(drag.Page, drag.Note);
            return true;
        }
        var on = drag.Page;
        // A note without a stored anchor takes its position before this drag as where it was made.
        var madeAt = drag.Note.Anchor ?? StoredPoint(on, drag.Shown.X, drag.Shown.Y);
        var seen = MarkupPlacement.OnScreen(madeAt, on.PointWidth, on.PointHeight, on.Rotation);
        // Dropped within a few points of where it was made, the note goes back exactly there and
        // no anchor is stored; anywhere else the anchor is kept for the line to where it was made.
        var home = Math.Abs(drag.At.X - seen.X) * on.PointWidth < 8
            && Math.Abs(drag.At.Y - seen.Y) * on.PointHeight < 8;
        var (x, y) = home ? (seen.X, seen.Y) : drag.At;
        // Converts the box's screen-fraction origin and size back to a position in page points.
        var at = SignaturePlacement.OnPage(x, y, drag.Shown.Width, drag.Shown.Height,
            on.PointWidth, on.PointHeight, on.Rotation);
        // A null anchor when home removes any stored one, so no line is drawn.
        ApplyEdit(session => session.MoveAnnotation(on.Index, drag.Note.ObjectNumber, at.X, at.Y,
            home ? null : madeAt));
        PageLabel.Text = home ? "Note back where it was made. Ctrl+Z puts it back."
            : "Note moved; the line shows where it was made. Ctrl+Z puts it back.";
        return true;
    }

    /// <summary>
    /// Scrolls to a note's mark, leaving up to a third of the view above it.
    /// </summary>
    void GoToNote(NoteListItem item)
    {
        if (Scroll == null || item.PageIndex >= _pages.Count)
        {
            return;
        }
        var page = _pages[item.PageIndex];
        var a = item.Annotation;
        // Topmost on-screen edge of the mark, as a fraction of page height, whichever corner
        // rotation puts on top.
        var seen = new[] { new QuadPoint(a.Left, a.Top), new QuadPoint(a.Right, a.Bottom) }
            .Min(c => MarkupPlacement.OnScreen(c, page.PointWidth, page.PointHeight,
                page.Rotation).Y);
        // The gap above the mark in page fractions: the smaller of 120 pixels and a third of the
        // viewport, over the page's display height; a 600-pixel viewport gives 120, and on a
        // 1000-pixel page that is 0.12. Max(1, …) guards a zero height.
        var offset = Math.Min(120.0, Scroll.Viewport.Height / 3) / Math.Max(1, page.DisplayHeight);
        PageViewport.ScrollToPlace(PagesList, Scroll, _pages,
            new ReadingPosition(item.PageIndex, Math.Max(0, seen - offset)), _spread);
    }

    void OnNotePicked(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by RefreshNotesList are ignored so refilling the rail does not
        // scroll the pages.
        if (!_fillingNotes && NotesList.SelectedItem is NoteListItem item)
        {
            GoToNote(item);
        }
    }

    void OnNotesKeyDown(object sender, KeyEventArgs e)
    {
        if (NotesList.SelectedItem is not NoteListItem item || item.PageIndex >= _pages.Count)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Enter:
                // Enter opens the editor for a note or a mark that has a comment; any other mark
                // is scrolled to.
                if (item.Annotation.IsNote || item.HasNote)
                {
                    EditNote(_pages[item.PageIndex], item.Annotation);
                }
                else
                {
                    GoToNote(item);
                }
                break;
            case Key.Delete:
                DeleteAnnotation(_pages[item.PageIndex], item.Annotation, item.Kind);
                break;
            default:
                // Other keys return without marking the event handled, so the list keeps its usual
                // navigation.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The list's right button is a menu over the row it is over rather than a selection of it.
    /// </summary>
    void OnNotesPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Marking the press handled is what keeps a right press from also selecting the row.
        if (e.GetCurrentPoint(NotesList).Properties.IsRightButtonPressed)
        {
            e.Handled = true;
        }
    }

    void OnNotesPointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // The row is found by walking up from the released element to its ListBoxItem, including
        // the element itself.
        if (e.InitialPressMouseButton != MouseButton.Right
            || (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext
                is not NoteListItem item || item.PageIndex >= _pages.Count)
        {
            return;
        }
        // The shared menu is emptied first, since the text selection menu fills it too.
        _textMenu.Items.Clear();
        if (AuthorAsksNoComments())
        {
            _textMenu.Items.Add(NoCommentsNotice());
            _textMenu.Items.Add(new Separator());
        }
        AddAnnotationItems(_textMenu.Items, _pages[item.PageIndex], item.Annotation);
        _textMenu.ShowAt(NotesList, true);
        e.Handled = true;
    }

    void AddAnnotationItems(ItemCollection items, PageItemViewModel page, PageAnnotation a)
    {
        var what = Naming(a);
        if (a.IsNote)
        {
            items.Add(MenuAction("Open the note…", () => EditNote(page, a)));
            items.Add(MenuAction("Delete the note", () => DeleteAnnotation(page, a, "Note")));
            return;
        }
        // The wording depends on whether the mark already has a comment.
        items.Add(MenuAction(a.Note.Length == 0 ? "Add a note to the " + what + "…"
            : "Change the " + what + "'s note…", () => EditNote(page, a)));
        // The capitalised name starts the status message, as in "Highlight deleted."
        items.Add(MenuAction("Delete the " + what, () => DeleteAnnotation(page, a, Capitalised(what))));
    }

    /// <summary>
    /// What a mark is called, by its subtype; the drawn kinds are all called a shape.
    /// </summary>
    static string Naming(PageAnnotation a) => a.Kind switch
    {
        "Text" => "note",
        "Highlight" => "highlight",
        "Underline" => "underline",
        "StrikeOut" => "strike-out",
        "Squiggly" => "squiggly underline",
        "FreeText" => "text box",
        "Stamp" => "stamp",
        "Ink" => "drawing",
        "Line" or "PolyLine" or "Square" or "Circle" or "Polygon" => "shape",
        _ => "mark",
    };

    /// <summary>
    /// Expects a non-empty string; every name from Naming is non-empty.
    /// </summary>
    static string Capitalised(string s) => char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Writes a note at a page point, its icon clamped to stay on the page.</summary>
    async void AddNoteAt(PageItemViewModel page, double x, double y)
    {
        // The edit session is checked before and after the dialog, since the document may close
        // while the dialog is open.
        if (_edit == null)
        {
            return;
        }
        var text = await NoteDialog.Ask(Owner, "Add a note", string.Empty, "Add");
        // A cancelled or empty dialog adds nothing.
        if (string.IsNullOrEmpty(text) || _edit == null)
        {
            return;
        }
        // The icon is 20 points square, in fractions; the clamps keep all of it on the page.
        var width = 20.0 / page.PointWidth;
        var height = 20.0 / page.PointHeight;
        var at = SignaturePlacement.OnPage(
            Math.Clamp(x, 0, 1 - width), Math.Clamp(y, 0, 1 - height),
            width, height, page.PointWidth, page.PointHeight, page.Rotation);
        ApplyEdit(session => session.AddNote(page.Index, at, text, NoteColour, DateTimeOffset.Now,
            NoteAuthor));
        PageLabel.Text = "Note added. Ctrl+Z takes it away.";
    }

    async void EditNote(PageItemViewModel page, PageAnnotation a)
    {
        if (_edit == null)
        {
            return;
        }
        var what = Naming(a);
        var title = a.IsNote ? "Note" : "Note on the " + what;
        var text = await NoteDialog.Ask(Owner, title, a.Note ?? string.Empty, "Save",
            About(a));
        // Null means the dialog was cancelled; unchanged text makes no edit and no undo step.
        if (text == null || text == (a.Note ?? string.Empty) || _edit == null)
        {
            return;
        }
        // Emptying a note deletes it, while emptying the comment on another mark only takes the
        // comment off.
        if (a.IsNote && text.Length == 0)
        {
            DeleteAnnotation(page, a, "Note");
            return;
        }
        ApplyEdit(session => session.SetNote(page.Index, a.ObjectNumber, text, DateTimeOffset.Now));
        PageLabel.Text = text.Length == 0 ? "Note taken off the " + what + ". Ctrl+Z puts it back."
            : "Note saved. Ctrl+Z takes it back.";
    }

    void DeleteAnnotation(PageItemViewModel page, PageAnnotation a, string what)
    {
        ApplyEdit(session => session.RemoveAnnotation(page.Index, a.ObjectNumber));
        PageLabel.Text = what + " deleted. Ctrl+Z brings it back.";
    }

    /// <summary>
    /// Fills the notes rail with every page's marks, while a document is open for editing.
    /// </summary>
    void RefreshNotesList()
    {
        // Set for the whole refill, and reset in finally even if building the list throws, so
        // OnNotePicked resumes afterwards.
        _fillingNotes = true;
        try
        {
            var items = new List<NoteListItem>();
            // With no edit session the rail is given an empty list.
            if (_edit != null)
            {
                foreach (var page in _pages)
                {
                    // StartsPage is true only for the first mark on each page.
                    var first = true;
                    foreach (var a in AnnotationsOn(page))
                    {
                        items.Add(new NoteListItem(page.Index, a, Quote(page, a),
                            About(a)) { StartsPage = first });
                        first = false;
                    }
                }
            }
            NotesList.ItemsSource = items;
            // The empty message shows only while the rail is in Notes mode.
            NotesEmpty.IsVisible = _railMode == RailMode.Notes && items.Count == 0;
        }
        finally
        {
            _fillingNotes = false;
        }
    }

    /// <summary>
    /// The text under a mark's quads, for the note's line in the rail. Null when there is
    /// nothing to quote.
    /// </summary>
    string? Quote(PageItemViewModel page, PageAnnotation a)
    {
        if (a.Quads.Count == 0)
        {
            return null;
        }
        // Each quad becomes its on-screen bounding rectangle in page fractions, which is what the
        // renderer is asked to read text under.
        var covered = a.Quads.Select(q =>
        {
            var seen = new[] { q.UpperLeft, q.UpperRight, q.LowerLeft, q.LowerRight }
                .Select(c => MarkupPlacement.OnScreen(c, page.PointWidth, page.PointHeight,
                    page.Rotation)).ToList();
            var left = seen.Min(p => p.X);
            var top = seen.Min(p => p.Y);
            return new TextRect(left, top, seen.Max(p => p.X) - left, seen.Max(p => p.Y) - top);
        }).ToList();
        var text = _renderer.TextUnder(page.Index, covered);
        // An empty read becomes null so the rail shows no quote line.
        return text.Length == 0 ? null : text;
    }

    public Thickness PageGap
    {
        get => GetValue(PageGapProperty);
        set => SetValue(PageGapProperty, value);
    }

    public bool IsPresenting => _presenting != null;

    public event EventHandler? StopPresentingRequested;

    /// <summary>Full screen asked of the window rather than done here.</summary>
    public event EventHandler? FullScreenRequested;

    public event EventHandler? PresentRequested;

    void OnScreenMenuOpening(object? sender, EventArgs e)
    {
        // The header is set each time the menu opens, matching the window's current state.
        var full = TopLevel.GetTopLevel(this) is Window { WindowState: WindowState.FullScreen };
        FullScreenItem.Header = full ? "Leave full screen" : "Full screen";
        // Presenting needs at least one page.
        PresentItem.IsEnabled = _pages.Count > 0;
    }

    void OnFullScreenItem(object? sender, RoutedEventArgs e) =>
        FullScreenRequested?.Invoke(this, EventArgs.Empty);

    void OnPresentItem(object? sender, RoutedEventArgs e) => PresentRequested?.Invoke(this, EventArgs.Empty);

    void ShowPresentHint()
    {
        PresentHint.IsVisible = true;
        // The previous timer is stopped before being replaced so only one pending hide is left,
        // and showing again restarts the two seconds.
        _hintTimer?.Stop();
        _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _hintTimer.Tick += (_, _) =>
        {
            _hintTimer?.Stop();
            PresentHint.IsVisible = false;
        };
        _hintTimer.Start();
    }

    public bool StartPresenting()
    {
        if (_presenting != null || _pages.Count == 0 || Scroll == null || IsSaving)
        {
            return false;   // Already showing, nothing to show, or a save in flight.
        }
        // Any edit in progress is finished and the selection cleared before the view changes.
        FinishEditing();
        SetSelection(null);
        var page = _currentPage?.Index ?? 0;
        // Zoom, rail and spread are recorded so they can be restored when presenting stops.
        _presenting = new BeforePresenting(_zoom.Mode, _zoom.Percent, _railVisible, _spread);
        SetSpread(PageSpread.One, keepPlace: false);   // One per screen, and remembered not at all.
        StatusBar.IsVisible = false;
        ShowRail(false, _railWidth);
        PagesList.Classes.Add("presenting");
        ScrollViewer.SetVerticalScrollBarVisibility(PagesList, ScrollBarVisibility.Hidden);
        ScrollViewer.SetHorizontalScrollBarVisibility(PagesList, ScrollBarVisibility.Hidden);
        _zoom.SetMode(ZoomMode.FitPage);
        // Runs at Loaded priority so the jump happens after layout has applied the single-page
        // spread and fit zoom; the page was read before those changes.
        Dispatcher.UIThread.Post(() =>
        {
            GoToPage(page);
            Focus();
        }, DispatcherPriority.Loaded);
        return true;
    }
}
