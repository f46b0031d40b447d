/*
 * Saves the edited document and reacts to each kind of save refusal with dialogs and the file
 * picker. It also drives the save and print progress bars, the page-number box and the view's
 * keyboard shortcuts. IsSaving is set by BeginSaving and cleared by EndSaving; while it is true, a
 * second save is refused, Actions is empty, undo, redo and sign are off, and HandleKey swallows
 * every key. TakeBaseline stores the pages and content objects that FromBaseline later matches
 * against the current pages. AsTheBaselineHadIt uses that match to turn written bytes back toward
 * the baseline's page orientation.
 */
using System.Globalization;
using Avalonia;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Viewer;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FromOriginal = CalraRix.Pdf.Rendering.Helper.FromOriginal;

namespace CalraRix.Keen.Desktop;
    public partial class PdfView : UserControl
    {
        /// <summary>
        /// True when the two angles differ by an odd number of quarter turns, e.g. 0 and 270 give
        /// 270 % 180 = 90, while 90 and 270 give 180 % 180 = 0; Math.Abs keeps the remainder
        /// non-negative whichever argument is larger.
        /// </summary>
        private static bool IsQuarterTurnApart(int a, int b) => Math.Abs(a - b) % 180 == 90;

        /// <summary>
        /// Every flag needs an edit session. All but the fifth also need at least one selected
        /// thumbnail. The second is false when every page is selected (3 of 3 pages fails n &lt;
        /// 3). The last is false when the first selected index is page 0.
        /// </summary>
        private PageActions AvailableActions()
        {
            var edit = _edit;
            // A null SelectedItems counts as no selection.
            var n = ThumbsList.SelectedItems?.Count ?? 0;
            return new PageActions(
                edit is not null && n > 0,
                edit is not null && n > 0 && n < _pages.Count,
                edit is not null && n > 0,
                edit is not null && n > 0,
                edit is not null,
                edit is not null && n > 0,
                edit is not null && n > 0 && SelectedIndices()[0] > 0);
        }

        /// <summary>
        /// One-based number taken from the last entry of SelectedIndices, e.g. indices 2 and 5 give
        /// 6; zero means nothing is selected.
        /// </summary>
        private int LastSelectedPageNumber()
        {
            var sel = SelectedIndices();
            return sel.Count == 0 ? 0 : sel[^1] + 1;
        }

        /// <summary>Which page actions can run now.</summary>
        public PageActions Actions => IsSaving ? default : AvailableActions();

        /// <summary>
        /// Undo and redo stay off for the whole save and whenever there is no edit session.
        /// </summary>
        public bool CanUndo => !IsSaving && (_edit?.CanUndo ?? false);
        public bool CanRedo => !IsSaving && (_edit?.CanRedo ?? false);

        /// <summary>
        /// Signing needs an edit session and at least one page, and is blocked while saving.
        /// </summary>
        public bool CanSign => !IsSaving && _edit is not null && _pages.Count > 0;

        /// <summary>
        /// Listeners of StateChanged re-read Actions, CanUndo, CanRedo and CanSign, which all
        /// depend on IsSaving and the session.
        /// </summary>
        private void UpdateEditCommands() => StateChanged?.Invoke(this, EventArgs.Empty);
        /// <summary>Save over the original; for a document opened in memory, ask where.</summary>
        public async Task<bool> SaveAsync()
        {
            // A save already in progress makes this call return false without touching the file or
            // asking anything.
            if (IsSaving) return false;
            FinishEditing();
            if (_path is not null) return await SaveOrOfferCopy(_path);
            // No file behind this document, so "Save" means "Save as copy": ask.
            var where = await AskWhereToSave();
            // A cancelled picker returns false without attempting a save.
            return where is not null && await SaveOrOfferCopy(where);
        }

        public Func<string, bool>? IsOpenElsewhere { get; set; }

        /// <summary>Save under another name: always asks where.</summary>
        public async Task<bool> SaveAsAsync()
        {
            if (IsSaving) return false;
            FinishEditing();
            var where = await AskWhereToSave();
            return where is not null && await SaveOrOfferCopy(where);
        }

        /// <summary>
        /// Tries the save, then offers a way out that depends on the refusal. ChangedOnDisk and
        /// MissingOnDisk ask whether to replace or to save a copy. Elsewhere asks for a new place
        /// and saves there unchecked. None gives up silently. Any other refusal first asks whether
        /// to save a copy at all.
        /// </summary>
        private async Task<bool> SaveOrOfferCopy(string path)
        {
            // Save reports whether it wrote the file and, if not, which refusal stopped it; the
            // branches below handle each refusal.
            var (saved, refusal) = await Save(path);
            if (saved) return true;
            if (refusal is SaveRefusal.ChangedOnDisk or SaveRefusal.MissingOnDisk)
            {
                // Both dialogs return the same answer type, so the Replace and SaveCopy handling
                // below is shared by the changed and the missing case.
                var answer = refusal == SaveRefusal.ChangedOnDisk
                    ? await SaveRefusedDialog.AskAboutChange(Owner, Path.GetFileName(path))
                    : await SaveRefusedDialog.AskAboutMissing(Owner, Path.GetFileName(path));
                switch (answer)
                {
                    case ChangedFileAnswer.Replace:
                        // Replace retries the same path with replaceChanged set; a second refusal
                        // simply returns false.
                        return (await Save(path, replaceChanged: true)).Item1;
                    case ChangedFileAnswer.SaveCopy:
                        // The copy is saved with default checks, and a refusal there ends with
                        // false instead of another dialog.
                        var copy = await AskWhereToSave();
                        return copy is not null && (await Save(copy)).Item1;
                    default:
                        return false;
                }
            }
            // Elsewhere comes from the user stopping the check and asking for another place; that
            // save is done with unchecked_ set.
            if (refusal == SaveRefusal.Elsewhere)
            {
                var again = await AskWhereToSave();
                return again is not null && (await Save(again, unchecked_: true)).Item1;
            }
            // None is a refusal that needs no dialog, so the method gives up quietly.
            if (refusal == SaveRefusal.None) return false;
            if (!await SaveRefusedDialog.OfferCopy(Owner, Path.GetFileName(path), refusal)) return false;
            var where = await AskWhereToSave();
            return where is not null && (await Save(where)).Item1;
        }
        /// <summary>
        /// Returns null when there is no edit session, when the picker is cancelled, or when the
        /// chosen file has no local path, since TryGetLocalPath yields null for storage items
        /// outside the local file system.
        /// </summary>
        private async Task<string?> AskWhereToSave()
        {
            if (_edit is null) return null;
            // Assumes the view is hosted in an owner window; the picker comes from that window's
            // storage provider.
            var provider = Owner!.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Save PDF as",
                SuggestedFileName = DocumentNaming.SuggestFileName(_path, _displayName),
                DefaultExtension = "pdf",
                FileTypeChoices = [new("PDF documents") { Patterns = ["*.pdf"] }],
            };
            var file = await provider.SaveFilePickerAsync(options);
            return file?.TryGetLocalPath();
        }
        /// <summary>True while the document is being written back to a PDF.</summary>
        public bool IsSaving { get; private set; }

        /// <summary>
        /// A null file clears the baseline pages and content lists too, so FromBaseline then
        /// returns null. Otherwise it stores the session's page list and, for each page index, the
        /// content object numbers ContentObjectsOf reports.
        /// </summary>
        private void TakeBaseline(byte[]? file, string? password)
        {
            _baseline = file;
            _baselinePages = file is null ? null : _edit?.Pages;
            _baselineContents = file is not null && _edit is { } edit
                ? Enumerable.Range(0, edit.Pages.Count).Select<int, IReadOnlyList<int>>(edit.ContentObjectsOf).ToList()
                : null;
            _baselinePassword = password;
        }

        /// <summary>
        /// Maps each current page to the baseline page with the same object number, giving null
        /// where none matches. A page whose Drawing is unchanged maps with a flag telling whether
        /// its Content changed. A page whose drawing changed still maps when its content objects
        /// contain the baseline's list as one unbroken run, i.e. something was added around the old
        /// drawing.
        /// </summary>
        private IReadOnlyList<FromOriginal?>? FromBaseline(IReadOnlyList<EditedPage> pages)
        {
            if (_baselinePages is not { } before || _edit is not { } edit) return null;
            var byObject = new Dictionary<int, int>();
            for (var i = 0; i < before.Count; i++)
                byObject.TryAdd(before[i].ObjectNumber, i);
            var from = new FromOriginal?[pages.Count];
            for (var i = 0; i < pages.Count; i++)
            {
                if (!byObject.TryGetValue(pages[i].ObjectNumber, out var was)) continue;
                // Turn from baseline to now, normalised to 0..3: was 90, now 0 gives (-1 % 4 + 4)
                // % 4 = 3; was 270, now 90 gives -2, so 2.
                var quarterTurns = ((pages[i].Rotation - before[was].Rotation) / 90 % 4 + 4) % 4;
                if (before[was].Drawing == pages[i].Drawing)
                    from[i] = new FromOriginal(was, quarterTurns, before[was].Content != pages[i].Content, null);
                else if (_baselineContents?[was] is { Count: > 0 } drew
                         && edit.ContentObjectsOf(i) is { } draws
                         && draws.Count > drew.Count && Wraps(draws, drew))
                    from[i] = new FromOriginal(was, quarterTurns, true, drew);
            }
            return from;

            // Slides a window of drew's length over draws, e.g. draws [4,7,9,12] and drew [7,9]
            // match at start 1; the caller guarantees draws is longer, so the range is never
            // empty.
            static bool Wraps(IReadOnlyList<int> draws, IReadOnlyList<int> drew) =>
                Enumerable.Range(0, draws.Count - drew.Count + 1)
                    .Any(start => draws.Skip(start).Take(drew.Count).SequenceEqual(drew));
        }

        /// <summary>
        /// Without any entry marked HeldToTheCopy, returns null bytes and the map unchanged.
        /// Otherwise it reopens the written bytes, falling back to OpenHeavy when TryOpen yields
        /// null. It drops entries whose stamped objects fail DrawOnlyForCheck or whose index lies
        /// past the copy's pages. It then rotates each remaining turned page back before returning
        /// the copy's bytes with the reduced map.
        /// </summary>
        private static (byte[]? Bytes, IReadOnlyList<FromOriginal?>? From) AsTheBaselineHadIt(
            byte[] written, string? password, IReadOnlyList<FromOriginal?>? from)
        {
            if (from is null || !from.Any(page => page is { HeldToTheCopy: true })) return (null, from);
            var copy = PdfEditSession.TryOpen(written, out _, password)
                ?? PdfEditSession.OpenHeavy(written, password, null).Session;
            if (copy is null) return (null, from);
            // Works on a new array so the map passed in keeps its original entries.
            var held = from.ToArray();
            for (var i = 0; i < held.Length; i++)
                if (held[i] is { StampedOver: { } stamped }
                    && (i >= copy.Pages.Count || !copy.DrawOnlyForCheck(i, stamped)))
                    held[i] = null;
            // Pages with the same turn are rotated in one call by 360 - 90k, e.g. one quarter turn
            // becomes 270, undoing the turn found by FromBaseline.
            foreach (var turn in held.Select((page, index) => (page, index))
                         .Where(p => p.page is { QuarterTurns: not 0 })
                         .GroupBy(p => p.page!.Value.QuarterTurns))
                copy.Rotate(turn.Select(p => p.index).ToList(), 360 - 90 * turn.Key);
            return (copy.CurrentBytes(), held);
        }

        /// <summary>
        /// Stop is offered only for a checking save. Save-now and save-elsewhere stay hidden until
        /// ShowSaveProgress judges the check slow, and are re-enabled here after an earlier save
        /// disabled them. The page rail stops taking clicks until EndSaving.
        /// </summary>
        private void BeginSaving(string name, CancellationTokenSource stop, CancellationTokenSource finishNow, bool checking)
        {
            IsSaving = true;
            _saveStop = stop;
            _saveFinishNow = finishNow;
            _saveElsewhere = false;
            _checkedSoFar = (0, 0);
            _checkStarted = DateTime.UtcNow;
            SaveBarText.Text = "Saving " + name + "...";
            SaveStopButton.IsVisible = checking;
            SaveStopButton.IsEnabled = true;
            SaveNowButton.IsVisible = SaveElsewhereButton.IsVisible = false;
            SaveNowButton.IsEnabled = SaveElsewhereButton.IsEnabled = true;
            SaveBar.IsVisible = true;
            RailGrid.IsHitTestVisible = false;
            UpdateEditCommands();
        }

        /// <summary>
        /// Ignores progress that arrives after EndSaving. The remaining time is estimated linearly:
        /// 4 s for 10 of 30 pages gives 0.4 × 20 = 8 s. The shortcut buttons appear once at least 3
        /// s have passed and 5 s or more remain. Nothing here hides them again.
        /// </summary>
        private void ShowSaveProgress(string name, int done, int total)
        {
            if (!IsSaving) return;
            _checkedSoFar = (done, total);
            SaveBarText.Text = string.Create(CultureInfo.InvariantCulture,
                $"Checking the saved copy against what you see: page {done:N0} of {total:N0}. " +
                $"{name} is replaced only if every page matches.");
            var elapsed = (DateTime.UtcNow - _checkStarted).TotalSeconds;
            var remaining = done > 0 ? elapsed / done * (total - done) : 0;
            if (!SaveNowButton.IsVisible && elapsed >= 3 && remaining >= 5)
                SaveNowButton.IsVisible = SaveElsewhereButton.IsVisible = true;
        }

        /// <summary>
        /// Cancels the finish-now source rather than the stop source, and disables all three
        /// buttons so no second choice can follow.
        /// </summary>
        private void OnSaveNowUnchecked(object? sender, RoutedEventArgs e)
        {
            SaveNowButton.IsEnabled = SaveElsewhereButton.IsEnabled = SaveStopButton.IsEnabled = false;
            SaveBarText.Text = "Saving now, without checking the rest of the pages.";
            _saveFinishNow?.Cancel();
        }

        /// <summary>
        /// The flag is set before Cancel so it is already true when the cancellation is observed,
        /// which is what tells this apart from a plain stop.
        /// </summary>
        private void OnSaveElsewhere(object? sender, RoutedEventArgs e)
        {
            SaveNowButton.IsEnabled = SaveElsewhereButton.IsEnabled = SaveStopButton.IsEnabled = false;
            SaveBarText.Text = "Stopping. Your file stays as it was; then choose where to save instead.";
            _saveElsewhere = true;
            _saveStop?.Cancel();
        }

        /// <summary>
        /// The returned Progress posts reports to the context it was created on. Reports after
        /// EndPrinting are dropped because the bar is hidden or the source cleared. Once Done
        /// reaches Of, the text switches from a page count to a finishing message.
        /// </summary>
        internal IProgress<(int Done, int Of)> BeginPrinting(string title, CancellationTokenSource stop)
        {
            _printStop = stop;
            PrintStopButton.IsEnabled = true;
            PrintBarText.Text = $"Printing \"{title}\". You can go on working meanwhile.";
            PrintBar.IsVisible = true;
            return new Progress<(int Done, int Of)>(p =>
            {
                if (!PrintBar.IsVisible || _printStop is null) return;
                PrintBarText.Text = p.Done < p.Of
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"Printing \"{title}\": page {p.Done:N0} of {p.Of:N0}. You can go on working meanwhile.")
                    : string.Create(CultureInfo.InvariantCulture,
                        $"All {p.Of:N0} pages of \"{title}\" are with the printer; it is finishing the job. You can go on working.");
            });
        }
        /// <summary>
        /// Exposes the print cancellation source only while the print bar is showing.
        /// </summary>
        internal CancellationTokenSource? PrintShownForTests => PrintBar.IsVisible ? _printStop : null;

        internal void EndPrinting()
        {
            _printStop = null;
            PrintBar.IsVisible = false;
        }

        /// <summary>
        /// Disabling the button keeps a second click from repeating the stop.
        /// </summary>
        private void OnStopPrinting(object? sender, RoutedEventArgs e)
        {
            PrintStopButton.IsEnabled = false;
            PrintBarText.Text = "Stopping the print.";
            _printStop?.Cancel();
        }

        internal void SaveNowUncheckedForTests() => OnSaveNowUnchecked(null, new RoutedEventArgs());

        /// <summary>
        /// Clears both cancellation sources so the bar buttons can no longer cancel a finished
        /// save, then gives the rail back its clicks and refreshes the commands.
        /// </summary>
        private void EndSaving()
        {
            IsSaving = false;
            _saveStop = _saveFinishNow = null;
            SaveBar.IsVisible = false;
            RailGrid.IsHitTestVisible = true;
            UpdateEditCommands();
        }

        internal void StopSavingForTests() => OnStopSaving(null, new RoutedEventArgs());
        /// <summary>
        /// Only the stop source is cancelled; _saveElsewhere stays false, unlike OnSaveElsewhere.
        /// </summary>
        private void OnStopSaving(object? sender, RoutedEventArgs e)
        {
            SaveStopButton.IsEnabled = false;
            SaveBarText.Text = "Stopping. Nothing is saved, and your file stays as it was.";
            _saveStop?.Cancel();
        }

        /// <summary>
        /// The flag keeps the handler from being attached twice. Each scroll both updates the
        /// current page and ends any typing in progress.
        /// </summary>
        private void EnsureScrollHooked()
        {
            if (_scrollHooked || Scroll is null) return;
            Scroll.ScrollChanged += (_, _) =>
            {
                UpdateCurrentPage();
                EndTyping(true);
            };
            _scrollHooked = true;
        }

        /// <summary>
        /// Picks the page at the vertical middle of the viewport, taking the spread layout into
        /// account. When that page changes, IsCurrent moves to it, and the thumbnail list scrolls
        /// to it only if a thumbnail exists for its index.
        /// </summary>
        private void UpdateCurrentPage()
        {
            if (Scroll is null || _pages.Count == 0) return;
            if (PageViewport.At(PagesList, Scroll, _pages, Scroll.Viewport.Height / 2, _spread) is not { } position) return;
            var page = position.Page;
            var item = _pages[page];
            if (item != _currentPage)
            {
                if (_currentPage is not null) _currentPage.IsCurrent = false;
                item.IsCurrent = true;
                _currentPage = item;
                if (item.Index < _thumbs.Count) ThumbsList.ScrollIntoView(item);
            }
            PageLabel.Text = PagePositionText(page);
            ShowPagePosition();
        }

        /// <summary>
        /// A focused page box is left alone so a number being typed is not overwritten by
        /// scrolling. Otherwise it shows the one-based current page, or nothing without pages.
        /// </summary>
        private void ShowPagePosition()
        {
            PagePill.IsVisible = _pages.Count > 0;
            PageCountText.Text = _pages.Count > 0 ? $"of {_pages.Count}" : "";
            if (!PageBox.IsFocused)
                PageBox.Text = _currentPage is { } p && _pages.Count > 0
                    ? (p.Index + 1).ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Does nothing when the pill is hidden, i.e. the document has no pages.
        /// </summary>
        public void FocusPageBox()
        {
            if (!PagePill.IsVisible) return;
            PageBox.Focus();
            PageBox.SelectAll();
        }

        /// <summary>
        /// Only Return and Escape are handled; every other key reaches the textbox.
        /// </summary>
        private void OnPageBoxKeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return: GoToTypedPage(); e.Handled = true; return;
                case Key.Escape: LeavePageBox(); e.Handled = true; return;
            }
        }

        /// <summary>
        /// Losing focus throws away unconfirmed text and shows the real page again.
        /// </summary>
        private void OnPageBoxLostFocus(object? sender, RoutedEventArgs e) => ShowPagePosition();

        /// <summary>Moves to the typed page and records where Back should return to.</summary>
        private void GoToTypedPage()
        {
            // Text PageNumber cannot read, or the page already shown, just leaves the box, so Back
            // is recorded only for a real move.
            if (PageNumber.TryRead(PageBox.Text, _pages.Count, out var page))
                if (page != _currentPage?.Index)
                {
                    RememberForBack();
                    ScrollToPage(page);
                }
            LeavePageBox();
        }

        private void LeavePageBox()
        {
            Focus();   // the document keeps the keyboard
            ShowPagePosition();
        }

        /// <summary>True while any textbox has the keyboard, so window shortcuts
        /// (fit, zoom) leave the typing alone.</summary>
        public bool IsTyping => ZoomBox.IsFocused || PageBox.IsFocused || _typing is not null;

        /// <summary>
        /// Returns true when the key was consumed. While saving every key is swallowed; presenting
        /// mode gets its own handler. With a focused textbox it returns false so typing is not
        /// hijacked. Case order matters: Ctrl+H is tested before plain H, Ctrl+Shift+Z before
        /// Ctrl+Z, and Escape clears a pending signature before a drag or a text selection.
        /// </summary>
        public bool HandleKey(KeyEventArgs e)
        {
            if (IsSaving) return true;
            if (_presenting is not null) return PresentingKey(e);
            if (Scroll is null || IsTyping) return false;
            var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (FieldKey(e)) return true;
            switch (e.Key)
            {
                case Key.Escape when _pending is not null || _armed is not null:
                    _armed = null;
                    EscapePendingSignature();
                    ApplyPageCursor();
                    return true;
                case Key.Escape when _dragging: CancelDrag(); return true;
                case Key.Escape when _textSelection is not null: SetSelection(null); return true;
                case Key.Return when _pending is not null: CommitPendingSignature(); return true;
                case Key.Delete when _pending is not null: CancelPendingSignature(); return true;
                case Key.Delete when ThumbsList.SelectedItems?.Count > 0: DeleteSelection(); return true;
                case Key.Left when e.KeyModifiers.HasFlag(KeyModifiers.Alt): GoBack(); return true;
                case Key.B when ctrl: AddBookmarkHere(); return true;
                case Key.C when ctrl: CopySelection(); return true;
                case Key.A when ctrl: SelectAllText(); return true;
                case Key.H when ctrl: HighlightSelection(); return true;
                case Key.H: SetTool(PointerTool.Hand, true); return true;
                case Key.V when !ctrl: SetTool(PointerTool.Select, true); return true;
                case Key.Z when ctrl && shift: RedoEdit(); return true;
                case Key.Z when ctrl: UndoEdit(); return true;
                case Key.Y when ctrl: RedoEdit(); return true;
                // Scrolls 92% of the viewport, so a strip of the previous screen stays visible.
                case Key.Space or Key.PageDown: ScrollByY(Scroll.Viewport.Height * 0.92); return true;
                case Key.PageUp: ScrollByY(-Scroll.Viewport.Height * 0.92); return true;
                case Key.Down: ScrollByY(90); return true;
                case Key.Up: ScrollByY(-90); return true;
                case Key.Home: SetScrollY(0); return true;
                case Key.End: SetScrollY(double.MaxValue); return true;
                case Key.Add or Key.OemPlus when ctrl: _zoom.StepIn(); ApplyZoom(forceRender: true); return true;
                case Key.Subtract or Key.OemMinus when ctrl: _zoom.StepOut(); ApplyZoom(forceRender: true); return true;
                case Key.D0 when ctrl: SetZoomMode(ZoomMode.FitWidth); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Relative scroll built on SetScrollY from the current vertical offset.
        /// </summary>
        private void ScrollByY(double delta) => SetScrollY(Scroll.Offset.Y + delta);
    }
