/*
 * Drives the reader's side rail and in-document navigation for the PDF view. It switches which
 * rail panel shows, and it adds, renames and deletes outline bookmarks through the editing session
 * in _edit. It also follows link targets to pages, web addresses or step commands. Every bookmark
 * change goes through AfterBookmarkEdit, and PageLabel reports results and doubles as a status
 * strip while a link is hovered. Links and annotations are read per page on first use and cached
 * by page object number, and jumps record the position they leave in a bounded back list that
 * GoBack unwinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Rendering;
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Navigation;
using CalraRix.Pdf.Rendering.Helper;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop
{
    public partial class PdfView : UserControl
    {
        /// <summary>
        /// Normalizes the request before applying it: Results falls back to the last non-Results
        /// mode when there are no hits, and Bookmarks or Notes fall back to Pages when that tab is
        /// not offered. The Results fallback runs first, so a remembered mode still passes the
        /// later checks.
        /// </summary>
        private void SetRailMode(RailMode mode)
        {
            if (mode == RailMode.Results && !_search.Any)
                mode = _railBeforeResults;
            if (mode == RailMode.Bookmarks && !BookmarksTabOffered)
                mode = RailMode.Pages;
            if (mode == RailMode.Notes && _edit is null)
                mode = RailMode.Pages;
            // Only non-Results modes are remembered, so leaving the results view returns the
            // reader to the panel they came from.
            if (mode != RailMode.Results)
                _railBeforeResults = mode;

            _railMode = mode;
            // This is read before visibility changes, so the thumbnail list scrolls to the current
            // page only when it becomes visible, not on every call.
            bool entering = !ThumbsList.IsVisible;
            ThumbsList.IsVisible = mode == RailMode.Pages;
            // Posting at Loaded priority lets the list lay out before scrolling; the Count check
            // skips the scroll when fewer thumbnails exist than the current index needs.
            if (mode == RailMode.Pages && entering &&
                _currentPage is { } current && current.Index < _thumbs.Count)
                Dispatcher.UIThread.Post(
                    () => ThumbsList.ScrollIntoView(current), DispatcherPriority.Loaded);
            DropLayer.IsVisible = mode == RailMode.Pages;
            BookmarksTree.IsVisible = mode == RailMode.Bookmarks;
            // The empty notice shows only on the Bookmarks tab when the outline has no entries.
            BookmarksEmpty.IsVisible = mode == RailMode.Bookmarks && _bookmarks.Count == 0;
            ResultsList.IsVisible = mode == RailMode.Results;
            NotesList.IsVisible = mode == RailMode.Notes;
            RailNotesTab.IsVisible = _edit is not null;
            // The notes list is rebuilt each time the Notes tab is shown; otherwise its empty
            // notice is hidden so it does not linger over another panel.
            if (mode == RailMode.Notes) RefreshNotesList(); else NotesEmpty.IsVisible = false;

            RailBookmarksTab.IsVisible = BookmarksTabOffered;
            RailResultsTab.IsVisible = _search.Any;
            // The caption carries the hit count, for example "Results (12)" after twelve hits.
            RailResultsTab.Content = _search.Any ? $"Results ({_search.Hits.Count})" : "Results";
            // Exactly one tab gets the "current" style class, matching the mode chosen above.
            RailPagesTab.Classes.Set("current", mode == RailMode.Pages);
            RailBookmarksTab.Classes.Set("current", mode == RailMode.Bookmarks);
            RailResultsTab.Classes.Set("current", mode == RailMode.Results);
            RailNotesTab.Classes.Set("current", mode == RailMode.Notes);
        }

        private void OnBookmarkTapped(object? sender, TappedEventArgs e)
        {
            // The expander's own glyph folds the entry by itself; only a tap
            // anywhere else on the row follows the bookmark.
            if (e.Source is not Visual source ||
                source.FindAncestorOfType<ToggleButton>(includeSelf: true) is not null)
                return;
            // The row's TreeViewItem is found by walking up from the tapped visual; its
            // DataContext is the bound bookmark.
            if (source.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext is BookmarkItem item)
                FollowBookmark(item);
        }

        private void OnBookmarkKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter follows and F2 renames the selected bookmark, and Delete removes it. Other
            // keys return without marking the event handled, so the tree keeps its own arrow-key
            // behaviour. Delete is marked handled even with nothing selected.
            switch (e.Key)
            {
                case Key.Enter when BookmarksTree.SelectedItem is BookmarkItem item:
                    FollowBookmark(item);
                    break;
                case Key.F2 when BookmarksTree.SelectedItem is BookmarkItem item:
                    RenameBookmark(item);
                    break;
                case Key.Delete:
                    if (BookmarksTree.SelectedItem is BookmarkItem selected)
                        DeleteBookmark(selected);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        // Right-click anywhere in the tree.
        private void OnBookmarkMenuRequested(object? sender, PointerReleasedEventArgs e)
        {
            // Only a right-button release opens the menu, and only while a document is open for
            // editing.
            if (e.InitialPressMouseButton != MouseButton.Right || _edit is null)
                return;
            var item = (e.Source as Visual)?
                .FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext as BookmarkItem;

            // Selecting the row under the pointer keeps the tree's selection on the same entry the
            // menu acts on.
            if (item is not null)
                BookmarksTree.SelectedItem = item;

            // The menu is rebuilt on every request because its entries depend on whether a row was
            // hit.
            _bookmarkMenu.Items.Clear();
            if (item is not null)
            {
                _bookmarkMenu.Items.Add(MenuAction(
                    "Rename…", () => RenameBookmark(item), new KeyGesture(Key.F2)));
                // The header warns when the entry has children, since removing it removes them
                // too.
                _bookmarkMenu.Items.Add(MenuAction(
                    item.Children.Count > 0 ? "Delete, with the bookmarks inside it" : "Delete",
                    () => DeleteBookmark(item), new KeyGesture(Key.Delete)));
                _bookmarkMenu.Items.Add(new Separator());
            }
            _bookmarkMenu.Items.Add(MenuAction(
                "Add a bookmark where I am reading…", AddBookmarkHere, new KeyGesture(Key.B, KeyModifiers.Control)));
            _bookmarkMenu.ShowAt(BookmarksTree, showAtPointer: true);
            e.Handled = true;
        }

        /// <summary>
        /// Builds a menu entry that runs act when clicked, showing the optional gesture beside its
        /// header.
        /// </summary>
        private static MenuItem MenuAction(string header, Action act, KeyGesture? gesture = null)
        {
            var item = new MenuItem { Header = header, InputGesture = gesture };
            item.Click += (_, _) => act();
            return item;
        }

        /// <summary>
        /// Bookmarks the position PageViewport.At reports in the page list: the page index and the
        /// fraction down that page.
        /// </summary>
        private void AddBookmarkHere()
        {
            if (_edit is null || Scroll is null || _pages.Count == 0)
                return;
            if (PageViewport.At(PagesList, Scroll, _pages, 0, _spread) is not { } at)
                return;
            AddBookmark(_pages[at.Page], at.Fraction);
        }

        private void OnAddBookmarkToSelectedPage(object? sender, RoutedEventArgs e)
        {
            var selected = SelectedPages().ToList();
            // Acts only when exactly one page is selected; the bookmark then points at the top of
            // that page.
            if (selected is [{ } only])
                AddBookmark(only, 0);
        }

        /// <summary>
        /// The target is resolved before the dialog opens, so an unplaceable position never
        /// prompts. _edit is checked again after the await because the document may have closed
        /// while the dialog was open.
        /// </summary>
        private async void AddBookmark(PageItemViewModel page, double fromTop)
        {
            if (_edit is null || _edit.Navigation.TargetAt(page.ObjectNumber, fromTop) is not { } target)
                return;
            var name = await BookmarkNameDialog.Ask(Owner, "Add a bookmark", SuggestTitle(page, fromTop), "Add");
            if (name is null || _edit is null)
                return;
            try
            {
                // BookmarkAfter picks the insertion point, and the returned object number selects
                // the new entry once the tree is rebuilt.
                int added = _edit.AddBookmark(name, target, BookmarkAfter(page.Index, fromTop));
                AfterBookmarkEdit(select: added);
                // Switching to the Bookmarks rail makes the new entry visible straight away.
                SetRailMode(RailMode.Bookmarks);
                PageLabel.Text = $"Bookmark added to page {page.Index + 1}. Ctrl+Z takes it away.";
            }
            catch (Exception ex) { PageLabel.Text = "Cannot add the bookmark: " + ex.Message; }
        }

        private async void RenameBookmark(BookmarkItem item)
        {
            if (_edit is null)
                return;
            var name = await BookmarkNameDialog.Ask(Owner, "Rename the bookmark", item.Title, "Rename");
            // A cancelled dialog returns null, and an unchanged name is skipped, so neither causes
            // an edit.
            if (name is null || name == item.Title || _edit is null)
                return;
            try
            {
                _edit.RenameBookmark(item.ObjectNumber, name);
                AfterBookmarkEdit(select: item.ObjectNumber);
            }
            catch (Exception ex) { PageLabel.Text = "Cannot rename the bookmark: " + ex.Message; }
        }

        // Deleting an outline entry takes everything nested inside it, so the
        // notice counts first and names the loss.
        private void DeleteBookmark(BookmarkItem item)
        {
            if (_edit is null)
                return;
            // If removal throws, the message is shown and the method returns before counting or
            // refreshing.
            try { _edit.RemoveBookmark(item.ObjectNumber); }
            catch (Exception ex) { PageLabel.Text = "Cannot delete the bookmark: " + ex.Message; return; }

            // The count subtracts one for the item itself; an entry with two children and one
            // grandchild gives 3.
            int inside = item.AndDescendants().Count() - 1;
            AfterBookmarkEdit();
            // With one nested entry the text reads "the 1 bookmark inside it"; with more it takes
            // the plural.
            PageLabel.Text = inside == 0
                ? $"Deleted the bookmark “{item.Title}”. Ctrl+Z brings it back."
                : $"Deleted “{item.Title}” and the {inside} bookmark{(inside == 1 ? "" : "s")} inside it. " +
                  "Ctrl+Z brings them back.";
        }

        /// <summary>
        /// Shared refresh after any bookmark change; select names the object number to select once
        /// the tree is rebuilt.
        /// </summary>
        private void AfterBookmarkEdit(int? select = null)
        {
            RefreshBookmarks(select);
            UpdateTitle();
            UpdateEditCommands();
        }

        // A new bookmark lands just before the first one that comes after it
        // in the document.
        private int? BookmarkAfter(int pageIndex, double fromTop)
        {
            // Returns the first bookmark, in _bookmarks order, that lies strictly after the given
            // page and fraction; null means the new one goes at the end.
            if (_edit is null)
                return null;
            foreach (var item in _bookmarks)
            {
                // Entries that do not point at a page, or point at a page no longer in the
                // document, give no position and are skipped.
                if (item.Target is not PageTarget pt || PageFor(pt.PageObjectNumber) is not { } page)
                    continue;
                // A target with no vertical position counts as the top of its page.
                double afterTop = _edit.Navigation.FromTop(pt) ?? 0;
                // The 0.001 margin treats a bookmark at the same spot as not after, so the new one
                // lands behind it. Adding on page index 2 at 0.5 skips a bookmark there at 0.5 and
                // stops at one at 0.6.
                if (page.Index > pageIndex || (page.Index == pageIndex && afterTop > fromTop + 0.001))
                    return item.ObjectNumber;
            }
            return null;
        }

        // First words of the text at the destination, so the suggested name
        // follows the page being worked on.
        private string SuggestTitle(PageItemViewModel page, double fromTop)
        {
            string fallback = $"Page {page.Index + 1}";
            string text = _renderer.TextOf(page.Index);
            // A page with no text gets the "Page N" fallback, with N one-based.
            if (text.Length == 0)
                return fallback;
            // The caret is found near the left edge, just below the target height, with the height
            // capped at 1 and the index clamped into the text.
            int caret = Math.Clamp(_renderer.CaretAt(page.Index, 0.08, Math.Min(1, fromTop + 0.01)), 0, text.Length - 1);
            // The line starts just after the last line break before the caret; LastIndexOfAny
            // returns -1 when there is none, which gives 0.
            int start = caret == 0 ? 0 : text.LastIndexOfAny(['\r', '\n'], caret - 1) + 1;
            int end = text.IndexOfAny(['\r', '\n'], caret);
            // Splitting on whitespace with empty entries removed and rejoining with single spaces
            // collapses tabs and runs of spaces.
            string line = string.Join(' ',
                text[start..(end < 0 ? text.Length : end)]
                    .Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
            // Lines shorter than three characters are too thin to name a bookmark, so the page
            // fallback is used.
            if (line.Length < 3)
                return fallback;
            // A 120-character line becomes its first 80 characters, trailing spaces trimmed,
            // followed by an ellipsis.
            return line.Length <= 80 ? line : line[..80].TrimEnd() + "…";
        }

        private void FollowBookmark(BookmarkItem item)
        {
            // A heading with nothing to go to still folds.
            if (item.Target is null) { item.IsExpanded = !item.IsExpanded; return; }
            Follow(item.Target);
        }

        // All of a page's links, cached until the document is re-saved.
        private IReadOnlyList<PageLink> LinksOn(PageItemViewModel page)
        {
            if (_edit is null) return Array.Empty<PageLink>();
            if (!_links.TryGetValue(page.ObjectNumber, out var links))
            {
                // A failed read caches an empty list, so the page is not read again on every
                // pointer move.
                try { links = _edit.Navigation.LinksOn(page.ObjectNumber); }
                catch (Exception) { links = Array.Empty<PageLink>(); }
                _links[page.ObjectNumber] = links;
            }
            return links;
        }

        private PageLink? LinkUnderPointer(PointerEventArgs e)
        {
            if (_edit is null || !TryPageAt(e, onAPage: true, out var page, out double x, out double y))
                return null;
            var links = LinksOn(page);
            // The search runs from the end, so where links overlap, the last one listed wins.
            for (int step = links.Count - 1; step >= 0; step--)
                if (links[step].Contains(x, y))
                    return links[step];
            return null;
        }

        private void TrackLinkHover(PointerEventArgs e)
        {
            // Links are not detected while text is being selected or a signature gesture is in
            // progress.
            var link = _selectingText || _signatureGesture != SignatureGesture.None
                ? null : LinkUnderPointer(e);
            // Reference equality skips cursor and label updates while the same link stays under
            // the pointer.
            if (ReferenceEquals(link, _overLink))
                return;
            _overLink = link;
            ApplyPageCursor();
            // Show where it goes, the way a browser shows a link in its status
            // strip; the page label is idle then.
            if (link is not null)
                PageLabel.Text = Describe(link.Target);
            else
                UpdateCurrentPage();
        }

        private void OnPagesPointerExited(object? sender, PointerEventArgs e)
        {
            // Leaving the pages clears the note and link hover states, resetting the cursor for
            // each.
            HideNoteTip();
            if (_overNote is not null)
            {
                _overNote = null;
                ApplyPageCursor();
            }
            if (_overLink is null)
                return;
            _overLink = null;
            ApplyPageCursor();
            // The label goes back to the current page only if it was showing a link.
            UpdateCurrentPage();
        }

        /// <summary>
        /// Gives the status text for a link: a page number, the web address, the step name, or the
        /// reason it cannot be followed. A target page that has been removed gets its own wording,
        /// and unknown kinds give an empty string.
        /// </summary>
        private string Describe(LinkTarget target) => target switch
        {
            PageTarget page   => PageNumberOf(page) is { } number ? $"Go to page {number}" : "Goes to a page that is no longer in the document",
            WebTarget web     => web.Uri,
            StepTarget step   => step.Step switch
            {
                PageStep.First => "Go to the first page",
                PageStep.Previous => "Go to the previous page",
                PageStep.Next => "Go to the next page",
                PageStep.Last => "Go to the last page",
                PageStep.Back => "Go back",
                PageStep.Find => "Find text",
                _ => string.Empty,
            },
            UnfollowedTarget off => off.Reason,
            _                 => string.Empty,
        };

        // Pressing notes where a drag began, so that releasing onto the same
        // link reads as a click and releasing after a drag does not.
        private void NoteLinkPress(PointerPressedEventArgs e, PointerPoint point)
        {
            // Only a single left click without Alt records a link; double clicks and Alt presses
            // leave no pending link.
            bool primary = point.Properties.IsLeftButtonPressed &&
                e.ClickCount == 1 && !e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            _linkPress = primary ? LinkUnderPointer(e) : null;
            _linkPressAt = point.Position;
        }

        /// <summary>
        /// The pending link is taken and cleared first, so each press can be followed at most once.
        /// </summary>
        private void FollowPressedLink(PointerEventArgs e)
        {
            var link = _linkPress;
            _linkPress = null;
            if (link is null)
                return;
            var away = e.GetPosition(this) - _linkPressAt;
            // Moving more than 4 units on either axis counts as a drag: a release 3 across and 5
            // down is not followed.
            if (Math.Abs(away.X) > 4 || Math.Abs(away.Y) > 4)
                return;
            // After this handler finished with the release: navigating re-renders
            // the pages under the pointer.
            Dispatcher.UIThread.Post(() => Follow(link.Target));
        }

        private async void Follow(LinkTarget target)
        {
            switch (target)
            {
                case PageTarget page:
                    GoTo(page);
                    break;
                case WebTarget web:
                    // Web addresses are opened only after the reader confirms them in the dialog;
                    // declining does nothing.
                    if (!await OpenAddressDialog.Ask(Owner, web.Uri))
                        break;
                    // An address that is not a valid absolute URI and a launcher that fails both
                    // end in the same message.
                    bool opened = Uri.TryCreate(web.Uri, UriKind.Absolute, out var uri) &&
                        await LinkLauncher.OpenAsync(Owner, uri);
                    if (!opened)
                        PageLabel.Text = "No program on this computer would open that address.";
                    break;
                case StepTarget { Step: PageStep.Back }:
                    GoBack();
                    break;
                case StepTarget { Step: PageStep.Find }:
                    FindRequested?.Invoke(this, EventArgs.Empty);
                    break;
                // The reader's own buttons do these, and they encode no page.
                case StepTarget { Step: var step }:
                    // With no current page, the steps count from the first page.
                    int here = _currentPage?.Index ?? 0;
                    // The default arm covers Last. Previous on the first page gives -1 and Next on
                    // the last page gives Count, and the bounds check below drops both.
                    int index = step switch
                    {
                        PageStep.First => 0,
                        PageStep.Previous => here - 1,
                        PageStep.Next => here + 1,
                        _ => _pages.Count - 1,
                    };
                    if (index < 0 || index >= _pages.Count)
                        break;
                    // The position being left is recorded first, so Go back returns to it.
                    RememberForBack();
                    ScrollToPage(index);
                    break;
                case UnfollowedTarget off:
                    PageLabel.Text = off.Reason;
                    break;
            }
        }

        /// <summary>
        /// Gives the one-based page number, or null when the page is gone.
        /// </summary>
        private int? PageNumberOf(PageTarget target)
            => PageFor(target.PageObjectNumber) is { } page ? page.Index + 1 : null;

        /// <summary>
        /// A map entry counts only if that page still sits at its recorded index in _pages, so
        /// entries for removed or moved pages give null.
        /// </summary>
        private PageItemViewModel? PageFor(int objectNumber)
            => _byObjectNumber.TryGetValue(objectNumber, out var page) && PageAtIndex(page.Index) == page
                ? page : null;

        private void GoTo(PageTarget target)
        {
            if (Scroll is null || _edit is null)
                return;
            if (PageFor(target.PageObjectNumber) is not { } page)
            {
                PageLabel.Text = "That page is no longer in the document.";
                return;
            }
            double fromTop = _edit.Navigation.FromTop(target) ?? 0;
            RememberForBack();
            // The fraction becomes an offset scaled by the displayed page height: 0.25 on a page
            // displayed 800 high passes -200.
            PageViewport.ScrollTo(PagesList, Scroll, page.Index, -fromTop * page.DisplayHeight, _spread);
        }

        private void RememberForBack()
        {
            if (Scroll is not null &&
                PageViewport.At(PagesList, Scroll, _pages, 0, _spread) is { } at)
                _back.Add((_pages[at.Page], at.Fraction));
            // At most one entry is added per call, so removing the oldest once keeps the list at
            // 50.
            const int Kept = 50;
            if (_back.Count > Kept)
                _back.RemoveAt(0);
        }

        private void GoBack()
        {
            // Entries are popped until one whose page is still at its recorded index; stale ones
            // are discarded along the way. An empty list does nothing.
            while (Scroll is not null && _back.Count > 0)
            {
                var (page, fromTop) = _back[^1];
                _back.RemoveAt(_back.Count - 1);
                if (PageAtIndex(page.Index) == page)
                {
                    PageViewport.ScrollTo(PagesList, Scroll, page.Index, -fromTop * page.DisplayHeight, _spread);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null for any index outside _pages instead of throwing.
        /// </summary>
        private PageItemViewModel? PageAtIndex(int index)
            => index < 0 || index >= _pages.Count ? null : _pages[index];

        /// <summary>
        /// An empty author setting is treated as no author.
        /// </summary>
        private string? NoteAuthor => _settings.NoteAuthor.Length > 0 ? _settings.NoteAuthor : null;

        // Read once per open document; a failed read counts as no request.
        private bool AuthorAsksNoComments()
        {
            // A cached answer is reused. With no document open, false is returned without caching,
            // so the next document is asked afresh.
            if (_commentsAsked is { } asked)
                return asked;
            if (_edit is null)
                return false;
            try
            {
                // Blocks on the document info for the current bytes and password. The request
                // counts only when the file is protected and disallows comments.
                var info = PdfHelper.Wait(PdfHelper.Shared.InfoAsync(_edit.CurrentBytes(), _password), OnTheSpot);
                _commentsAsked = info.IsProtected && !info.AllowsComments;
            }
            catch (Exception) { _commentsAsked = false; }
            return _commentsAsked.Value;
        }

        /// <summary>
        /// A disabled, informational entry: it cannot be clicked and only explains the author's
        /// setting.
        /// </summary>
        private static MenuItem NoCommentsNotice() => new()
        {
            Header = "The author asks for no comments in this document",
            IsEnabled = false,
            [ToolTip.TipProperty] = "Keen lets you add them anyway. Saving keeps the author's setting in the file.",
        };

        // The notes belong to the open document; whatever belonged to the one before it is gone.
        private void ForgetNotes()
        {
            // Form state goes first, then the per-page annotation cache and the hover state tied
            // to it.
            ForgetForm();
            _annotations.Clear();
            _overNote = null;
            HideNoteTip();
        }

        private IReadOnlyList<PageAnnotation> AnnotationsOn(PageItemViewModel page)
        {
            if (_edit is null)
                return Array.Empty<PageAnnotation>();
            if (!_annotations.TryGetValue(page.ObjectNumber, out var annotations))
            {
                // The cache is keyed by page object number but read by page index. A failed read
                // caches an empty list instead of retrying.
                try { annotations = _edit.AnnotationsOn(page.Index); }
                catch (Exception) { annotations = Array.Empty<PageAnnotation>(); }
                _annotations[page.ObjectNumber] = annotations;
            }
            return annotations;
        }

        private (PageItemViewModel Page, PageAnnotation Annotation)? AnnotationUnderPointer(PointerEventArgs e)
        {
            if (_edit is null || !TryPageAt(e, onAPage: true, out var page, out double x, out double y))
                return null;
            var notes = AnnotationsOn(page);
            // Searching from the end makes the last-listed annotation win where annotations
            // overlap.
            for (int step = notes.Count - 1; step >= 0; step--)
            {
                var note = notes[step];
                // Annotations with quads are hit if any quad covers the point; those without fall
                // back to their bounding rectangle's corners.
                bool hit = note.Quads.Count > 0
                    ? note.Quads.Any(q => Covers(page, x, y, q.UpperLeft, q.UpperRight, q.LowerLeft, q.LowerRight))
                    : Covers(page, x, y, new QuadPoint(note.Left, note.Top), new QuadPoint(note.Right, note.Bottom));
                if (hit)
                    return (page, note);
            }
            return null;
        }
    }
}
