using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Forms;
using CalraRix.Pdf.Core.Navigation;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

// Moving through a form from the keyboard, and the right-click menu for copying and marking text.
public partial class PdfView
{
    /// <summary>
    /// Moves the focus forward (or back) to the next field there is to fill in.
    /// </summary>
    private bool TabToField(bool backwards)
    {
        var stops = TabStops();
        if (stops.Count == 0) return false;
        if (FocusedField() is var (from, _))
        {
            FocusNextField(from, backwards);
            return true;
        }

        // Nothing focused yet: start where the reader is reading, not at the top of the
        // document — otherwise Tab takes them back up a page they have already come through.
        var here = _currentPage?.Index ?? 0;
        // Going back picks the last stop on or above this page, going forward the first on or
        // below it; when none lies that way it wraps to the far end of the list.
        var first = backwards
            ? stops.LastOrDefault(f => StopWidget(f).PageIndex <= here) ?? stops[^1]
            : stops.FirstOrDefault(f => StopWidget(f).PageIndex >= here) ?? stops[0];
        GoToField(first);

        return true;
    }

    private void FocusNextField(FormField from, bool backwards)
    {
        var stops = TabStops();
        // Matched by name, not by reference, so a field read afresh still finds its place; a field
        // that is no longer a stop gives -1 and nothing moves.
        var index = stops.FindIndex(f => f.Name == from.Name);
        if (stops.Count == 0 || index < 0) return;

        // Steps one place forward or back and wraps at either end; adding Count first keeps the
        // sum non-negative, so with 5 stops going back from 0 gives (0 - 1 + 5) % 5 = 4, the last
        // stop.
        var next = (index + (backwards ? -1 : 1) + stops.Count) % stops.Count;
        GoToField(stops[next]);
    }

    /// <summary>Scrolls to a field, outlines it, and starts the answer it expects.</summary>
    private void GoToField(FormField field)
    {
        var widget = StopWidget(field);
        var typed = field.Kind == FieldKind.Text;

        // A text field takes no outline focus here: its focus comes with the typing started below.
        SetFieldFocus(typed ? null : (field, widget));
        PageLabel.Text = field.Tooltip ?? field.Name;
        ScrollFieldIntoView(widget);

        // Typing waits until the pass above has laid the pages out: a field that has never been
        // measurable has no box, and typing then lands on none — the focus shows but no cursor.
        if (typed) Dispatcher.UIThread.Post(() => BeginTyping(field, widget), DispatcherPriority.Loaded);
    }

    private void ScrollFieldIntoView(FormWidget widget)
    {
        if (Scroll is null || widget.PageIndex >= _pages.Count) return;

        // A page that has not been laid out has no box yet: bring the page into view first,
        // then try again once it has been measured.
        if (ShownBox(_pages[widget.PageIndex], widget) is not { } box)
        {
            PageViewport.ScrollTo(PagesList, Scroll, widget.PageIndex, 0, _spread);
            Dispatcher.UIThread.Post(() =>
            {
                // Tries once more only if the page now has a box, so a page that still cannot be
                // measured does not post itself again and again.
                if (ShownBox(_pages[widget.PageIndex], widget) is not null) ScrollFieldIntoView(widget);
            }, DispatcherPriority.Loaded);
            return;
        }

        if (Scroll.TranslatePoint(new Point(0, 0), FieldEditLayer) is not { } viewportTop) return;

        var top = box.Y - viewportTop.Y;
        var bottom = box.Bottom - viewportTop.Y;
        // Already fully in view: leaves the scroll alone, so Tab does not jolt the page for a
        // field the reader can already see.
        if (top >= 0 && bottom <= Scroll.Viewport.Height) return;

        // Puts the field's top a third of the way down the viewport, leaving some of what comes
        // before it in sight.
        SetScrollY(Scroll.Offset.Y + top - Scroll.Viewport.Height / 3);
    }

    private bool FieldKey(KeyEventArgs e)
    {
        // While something else is pending or armed, keys go to that and not to the form.
        if (_pending is not null || _armed is not null) return false;
        // Ctrl+Tab is left to the window; Shift+Tab moves back.
        if (e.Key == Key.Tab && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return TabToField(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        if (FocusedField() is not var (field, widget)) return false;

        switch (e.Key)
        {
            case Key.Escape: SetFieldFocus(default); return true;
            // Only a bare Enter or Space acts on the field, so Shift+Space and the like pass
            // through.
            case Key.Enter or Key.Space when e.KeyModifiers == KeyModifiers.None:
                ActOnField(field, widget, true);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Where a widget lands on the screen right now, or nothing when its page is not laid out.
    /// Measures the page's image, which is what the reader sees.
    /// </summary>
    private Rect? ShownBox(PageItemViewModel page, FormWidget widget)
    {
        // An image that is not laid out, or has no width yet, gives no box, because the placement
        // below is a fraction of its size.
        if (ImageOf(page) is not { Bounds: { Width: > 0 } mounted } image) return default;

        // A rotated page is mapped corner by corner.
        var corners = new[]
        {
            MarkupPlacement.OnScreen(new(widget.Left, widget.Top), page.PointWidth, page.PointHeight, page.Rotation),
            MarkupPlacement.OnScreen(new(widget.Right, widget.Bottom), page.PointWidth, page.PointHeight, page.Rotation),
        }.ToList();
        // The mapped corners are fractions of the shown page; after rotation either corner may be
        // the top left, so the box takes the least and greatest of each.
        var left = corners.Min(c => c.X) * mounted.Width;
        var top = corners.Min(c => c.Y) * mounted.Height;
        var right = corners.Max(c => c.X) * mounted.Width;
        var bottom = corners.Max(c => c.Y) * mounted.Height;

        // Both corners are brought into the edit layer, so the box is in the same space as the
        // anchors and editors laid over the pages.
        if (image.TranslatePoint(new Point(left, top), FieldEditLayer) is not { } origin ||
            image.TranslatePoint(new Point(right, bottom), FieldEditLayer) is not { } far) return default;

        return new Rect(origin, far);
    }

    /// <summary>
    /// Opens the options in a menu over the field: every option a radio, every option a check
    /// where several may be chosen at once, and "Type something else…" for the few boxes that
    /// accept text that is not on the list.
    /// </summary>
    private void ShowChoices(FormField field, FormWidget widget, bool fromKeyboard = false)
    {
        // Any typing under way is committed first, so an answer half typed into another field is
        // kept before the list takes over.
        EndTyping(keep: true);
        _choices.Items.Clear();
        // A set, so each option's check is one lookup; options are matched by their export value,
        // not by what is shown.
        var chosen = field.Values.ToHashSet();

        foreach (var option in field.Options)
        {
            var item = new MenuItem
            {
                Header = option.Display,
                ToggleType = field.IsMultiSelect ? MenuItemToggleType.CheckBox : MenuItemToggleType.Radio,
                IsChecked = chosen.Contains(option.Export),
            };
            item.Click += (_, _) => ActOnField(field, widget, pick: option);
            _choices.Items.Add(item);
        }

        if (field.AllowsTypedChoice)
        {
            // A separator only when there are options above it to part from.
            if (_choices.Items.Count > 0) _choices.Items.Add(new Separator());
            var other = new MenuItem { Header = "Type something else…" };
            other.Click += (_, _) => BeginTyping(field, widget);
            _choices.Items.Add(other);
        }

        // No options and no typing: there is nothing to show.
        if (_choices.Items.Count == 0) return;

        if (!fromKeyboard)
        {
            _choices.ShowAt(PagesList, true); // a click has something to point at
            return;
        }

        // A keyboard has nothing to point at: the menu hangs off an invisible anchor laid over
        // the field.
        if (widget.PageIndex >= _pages.Count || ShownBox(_pages[widget.PageIndex], widget) is not { } box) return;

        var anchor = new Border { Width = box.Width, Height = box.Height };
        Canvas.SetLeft(anchor, box.X);
        Canvas.SetTop(anchor, box.Y);
        // The anchor stays in the layer only while the menu is open; the Closed handler takes it
        // out again.
        FieldEditLayer.Children.Add(anchor);

        _choices.Placement = PlacementMode.BottomEdgeAlignedLeft;
        _choices.Closed += (_, _) =>
        {
            FieldEditLayer.Children.Remove(anchor);
            // After the menu closes, focus goes back to the view, whose keys move the field still
            // focused, at input priority so it comes after the menu has let go.
            if (_fieldFocus is not null)
                Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Input);
        };
        _choices.ShowAt(anchor);
    }

    // ------------------------------------------------------- copying, marking and notes

    /// <summary>
    /// Offers Copy / mark / note for a right-click on the page. Returns false when there is
    /// nothing to offer, so the caller can leave the click to the viewer.
    /// </summary>
    private bool ShowTextMenu(PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Right) return false;

        var items = _textMenu.Items;
        items.Clear();
        // Marking needs an editable document; without one the mark items are still shown, but
        // disabled with a reason.
        var canMark = _edit is not null;

        if (_textSelection is { IsEmpty: false })
        {
            var copy = MenuAction("Copy", CopySelection, new(Key.C, KeyModifiers.Control));
            // Copy is shown even when the document forbids it, disabled and with a tip, so the
            // reader learns why.
            if (!AllowsCopying)
            {
                copy.IsEnabled = false;
                ToolTip.SetTip(copy, "Whoever made this document set it so its content cannot be copied.");
            }
            items.Add(copy);

            items.Add(new Separator());
            items.Add(MarkMenu("Highlight", MarkupKind.Highlight, MarkColours.Highlights, _settings.HighlightColour, canMark,
                new(Key.H, KeyModifiers.Control)));
            items.Add(MarkMenu("Underline", MarkupKind.Underline, MarkColours.Lines, _settings.LineColour, canMark));
            items.Add(MarkMenu("Strike out", MarkupKind.StrikeOut, MarkColours.Lines, _settings.LineColour, canMark));
        }
        if (canMark && AnnotationUnderPointer(e) is var (page, annotation))
        {
            if (items.Count > 0) items.Add(new Separator());
            AddAnnotationItems(items, page, annotation);
        }
        else if (canMark && items.Count == 0 && TryPageAt(e, true, out var unit, out var x, out var y))
        {
            // Nothing under the pointer: a note at the spot that was clicked.
            items.Add(MenuAction("Add a note here…", () => AddNoteAt(unit, x, y)));
        }

        // An empty menu returns false so the right-click goes to the viewer.
        if (items.Count == 0) return false;
        // The author's request is put first but does not stop marking.
        if (canMark && AuthorAsksNoComments())
        {
            items.Insert(0, NoCommentsNotice());
            items.Insert(1, new Separator());
        }
        HideNoteTip();
        _textMenu.ShowAt(PagesList, true);
        return true;
    }

    private MenuItem MarkMenu(string header, MarkupKind kind, IReadOnlyList<MarkColour> colours, MarkColour last, bool enabled,
        KeyGesture? gesture = null)
    {
        var item = new MenuItem { Header = header, Icon = Swatch(last), IsEnabled = enabled, InputGesture = gesture };
        // Colours keep the order of the names list, whatever order they are passed in; a name not
        // on that list gives -1 and sorts first.
        foreach (var colour in colours.OrderBy(c => Array.IndexOf(MarkColours.Names, c.Name)))
        {
            var pick = new MenuItem
            {
                Header = colour.Name, Icon = Swatch(colour), ToggleType = MenuItemToggleType.Radio,
                IsChecked = colour == last,
            };
            pick.Click += (_, _) => MarkSelection(kind, colour);
            item.Items.Add(pick);
        }
        if (!enabled) ToolTip.SetTip(item, "This document opened read-only, so it cannot be marked.");
        return item;
    }

    private static Control Swatch(MarkColour colour) => new Border
    {
        Width = 14, Height = 14, CornerRadius = new(3), BorderThickness = new(1),
        BorderBrush = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)),
        Background = new SolidColorBrush(Color.FromRgb((byte)Math.Round(colour.Colour.R * 255), (byte)Math.Round(colour.Colour.G * 255), (byte)Math.Round(colour.Colour.B * 255))),
    };

    // ------------------------------------------------------- marking the selection

    /// <summary>Highlights the current selection in the highlight colour used last.</summary>
    private void HighlightSelection() => MarkSelection(MarkupKind.Highlight, _settings.HighlightColour);

    /// <summary>Marks the selection on every page it crosses, in the given colour.</summary>
    private void MarkSelection(MarkupKind kind, MarkColour colour)
    {
        if (_edit is null || _textSelection is not { IsEmpty: false } selection) return;

        using (_renderer.BePatient())
        {
            var marks = new List<(int Page, IReadOnlyList<TextQuad> Quads)>();
            // One range for each page the selection crosses, given as start and count of
            // characters on that page.
            foreach (var (page, start, count) in selection.Ranges(_renderer.CharacterCount))
            {
                // The selection is measured on the page as shown; the annotation goes into the
                // page as stored, where every box is measured from the bottom left.
                var unit = _pages[page];
                var quads = _renderer.SelectionRects(page, start, count)
                    .Select(rect => MarkupPlacement.OnPage(rect, unit.PointWidth, unit.PointHeight, unit.Rotation)).ToList();
                marks.Add((page, quads));
            }
            // Nothing is added when no page yields a box, and then neither the colour nor the
            // selection changes.
            if (marks.All(m => m.Quads.Count == 0)) return;

            // Remembered first, so the very next one is already in this colour.
            if (kind == MarkupKind.Highlight) _settings.HighlightColour = colour;
            else _settings.LineColour = colour;

            ApplyEdit(session => session.AddMarkup(kind, marks, colour.Colour, DateTimeOffset.Now, NoteAuthor));
            // The selection is cleared once it has been marked, so the same text is not marked
            // twice by accident.
            SetSelection(null);
            PageLabel.Text = kind switch
            {
                MarkupKind.Underline => "Underlined",
                MarkupKind.StrikeOut => "Struck out",
                _ => "Highlighted",
            } + ". Ctrl+Z takes it away.";
        }
    }

    // ------------------------------------------------------- bookmarks and links

    private void LoadNavigation()
    {
        ForgetNotes();
        // The question flags go back to unasked for the new document.
        _commentsAsked = _fillingAsked = default;
        _fieldFocus = default;
        ShowForm();
        _links.Clear();
        _back.Clear();
        _overLink = _linkPress = null;

        _bookmarks = [];
        RefreshBookmarks();

        var asksForOutline = false;
        // Reading the outline request may throw on a damaged document; it then counts as not
        // asked.
        try { asksForOutline = _edit?.Navigation.AsksForOutline ?? false; }
        catch (Exception) { }
        // Switches to Bookmarks only when there are bookmarks and the document asks for them;
        // otherwise the current rail mode stays.
        SetRailMode(_bookmarks.Count > 0 & asksForOutline ? RailMode.Bookmarks : _railMode);
    }

    /// <summary>
    /// Rereads the document's outline and shows it, keeping the branches and the selection the
    /// reader had — so an edit that moves a page renumbers its destinations without closing
    /// every branch they opened.
    /// </summary>
    private void RefreshBookmarks(int? select = null)
    {
        // Branch states are keyed by object number, which an edit that moves a page leaves the
        // same; leaves are skipped because they have nothing to open.
        var expanded = new Dictionary<int, bool>();
        foreach (var bookmark in _bookmarks.SelectMany(b => b.AndDescendants()))
            if (bookmark.Children.Count > 0) expanded[bookmark.ObjectNumber] = bookmark.IsExpanded;

        IReadOnlyList<OutlineEntry> outline;
        // A broken outline shows as no bookmarks, not an error.
        try { outline = _edit?.Navigation.Outline() ?? []; }
        catch (Exception) { outline = []; }
        _bookmarks = BookmarkItem.From(outline, expanded);
        foreach (var bookmark in _bookmarks.SelectMany(b => b.AndDescendants()))
            bookmark.IsMissing = bookmark.Target is PageTarget page && PageFor(page.PageObjectNumber) is null;

        BookmarksTree.ItemsSource = _bookmarks;
        if (select is { } number && PathTo(_bookmarks, number) is { } path)
        {
            // Every branch above the selected bookmark is opened, so it can be seen.
            foreach (var above in path.SkipLast(1)) above.IsExpanded = true;
            BookmarksTree.SelectedItem = path[^1];
        }
        // Rail mode is applied again, since whether the Bookmarks tab is offered depends on the
        // list just read.
        SetRailMode(_railMode);
    }

    /// <summary>The branch down to a destination, however far down it lies.</summary>
    private static List<BookmarkItem>? PathTo(IReadOnlyList<BookmarkItem> items, int number)
    {
        foreach (var item in items)
        {
            // Depth first: the first match in tree order wins.
            if (item.ObjectNumber == number) return [item];
            if (PathTo(item.Children, number) is { } below)
            {
                below.Insert(0, item);
                return below;
            }
        }
        return null;
    }

    /// <summary>The Bookmarks tab is offered where there is an outline, or where the document can be edited.</summary>
    private bool BookmarksTabOffered => _bookmarks.Count > 0 || _edit is not null;

    /// <summary>Forgets everything laid over the pages: the pages it belongs to are going too.</summary>
    private void ForgetLinks()
    {
        ForgetNotes();
        _links.Clear();
        _overLink = _linkPress = null;
    }

    private void OnRailTab(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string mode } && Enum.TryParse(mode, out RailMode wanted))
            SetRailMode(wanted);
    }
}
