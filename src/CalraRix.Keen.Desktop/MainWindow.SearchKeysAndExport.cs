using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace CalraRix.Keen.Desktop;

public partial class MainWindow : Window
{

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up when SuggestionPopup.IsOpen:
                MoveThroughSuggestions(-1);
                e.Handled = true;
                break;
            case Key.Down when SuggestionPopup.IsOpen:
                MoveThroughSuggestions(1);
                e.Handled = true;
                break;
            // Shift+Enter is matched before plain Enter, because the plain case has no guard and
            // would catch it first.
            case Key.Enter when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                CloseSuggestions();
                StepSearch(forward: false);
                e.Handled = true;
                break;
            case Key.Enter:
                if (SuggestionPopup.IsOpen && SearchSuggestions.SelectedItem is WordSuggestion suggestion)
                {
                    TakeSuggestion(suggestion);
                    e.Handled = true;
                }
                else
                {
                    CloseSuggestions();
                    // Enter steps to the next match only when neither the text nor the options
                    // have changed since the last search. Any change searches afresh, and results
                    // for an old query are never stepped through.
                    StepSearch(forward: true);
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                if (SuggestionPopup.IsOpen)
                {
                    CloseSuggestions();
                    e.Handled = true;
                }
                else
                {
                    ClearSearch();
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>Moves to the next or previous match, or searches first if
    /// nothing has been found yet or the text or options have changed.</summary>
    private void StepSearch(bool forward)
    {
        if (!View.HasSearchResults || View.SearchQuery != SearchBox.Text || View.SearchedWith != _searchOptions)
            View.Search(SearchBox.Text, _searchOptions);
        else
            View.StepSearch(forward);
    }

    private void ClearSearch()
    {
        CloseSuggestions();
        SearchBox.Text = string.Empty;
        View.ClearSearch();
    }

    /// <summary>Says how many match the search — or that none do.</summary>
    private void ShowSearch()
    {
        SearchCount.Text = View.SearchSummary;
        SearchCount.IsVisible = View.SearchSummary.Length > 0;
        SearchPrevious.IsVisible = View.HasSearchResults;
        SearchNext.IsVisible = View.HasSearchResults;
        SearchClear.IsVisible = View.SearchQuery.Length > 0;
        SearchOptionsButton.IsVisible = View.SearchQuery.Length > 0 || !string.IsNullOrEmpty(SearchBox.Text);
        // The button shows as checked whenever any option differs from the default. This is also
        // restored on click, because the toggle button flips itself.
        SearchOptionsButton.IsChecked = _searchOptions != default(SearchOptions);
        MatchCaseItem.IsChecked = _searchOptions.MatchCase;
        WholeWordItem.IsChecked = _searchOptions.WholeWord;
    }

    /// <summary>Opening the menu is not a choice. Without this the little arrow
    /// comes on before you have chosen anything, and then whatever you choose
    /// is missing from it.</summary>
    private void OnSearchOptionsClick(object? sender, RoutedEventArgs e)
    {
        SearchOptionsButton.IsChecked = _searchOptions != default(SearchOptions);
    }

    private void OnMatchCase(object? sender, RoutedEventArgs e)
    {
        // SearchOptions is copied by value here, so _searchOptions changes only through
        // SetSearchOptions, which also runs the search again.
        SetSearchOptions(_searchOptions with { MatchCase = !_searchOptions.MatchCase });
    }

    private void OnWholeWord(object? sender, RoutedEventArgs e)
    {
        SetSearchOptions(_searchOptions with { WholeWord = !_searchOptions.WholeWord });
    }

    /// <summary>Changing a rule is itself a choice about the search, so it is
    /// looked for again straight away rather than waiting to be asked twice.</summary>
    private void SetSearchOptions(SearchOptions options)
    {
        _searchOptions = options;
        // With an empty box there is nothing to look for, so only the display is refreshed.
        if (!string.IsNullOrEmpty(SearchBox.Text))
            View.Search(SearchBox.Text, _searchOptions);
        ShowSearch();
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        SearchOptionsButton.IsVisible = View.SearchQuery.Length > 0 || !string.IsNullOrEmpty(SearchBox.Text);

        // Ourselves — taking a word from the list, or putting the search text
        // back — and so not the reader typing more. Asking again then is
        // pointless: it suggests exactly what was just replaced.
        if (_typingIsOurs)
            return;

        // Restarting on every keystroke pushes the suggestions back until typing has paused for
        // SuggestAfterTyping. The timer is made once and reused.
        _suggestTimer ??= NewSuggestTimer();
        _suggestTimer.Stop();
        _suggestTimer.Start();
    }

    /// <summary>Offers suggestions once the typing has paused.</summary>
    private DispatcherTimer NewSuggestTimer()
    {
        var timer = new DispatcherTimer { Interval = SuggestAfterTyping };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so each pause offers suggestions only once.
            timer.Stop();
            UpdateSuggestions();
        };
        return timer;
    }

    /// <summary>Moves the highlight by the given steps, going round through
    /// having nothing highlighted at either end.</summary>
    private void MoveThroughSuggestions(int by)
    {
        int count = SearchSuggestions.ItemCount;
        if (count == 0)
            return;
        int move = SearchSuggestions.SelectedIndex + by;
        // Wrapping passes through -1, so the steps are: last, ..., 0, -1 (nothing highlighted),
        // last. With 3 items, Up from -1 gives 2 and Down from 2 gives -1.
        SearchSuggestions.SelectedIndex = move < -1 ? count - 1 : move >= count ? -1 : move;
    }

    private void OnSuggestionTapped(object? sender, TappedEventArgs e)
    {
        if (SearchSuggestions.SelectedItem is WordSuggestion suggestion)
            TakeSuggestion(suggestion);
    }

    /// <summary>
    /// Searches for the word. Nothing is done to it first — what the list
    /// offered is exactly what is written in the document, so what is looked
    /// for cannot depend on how anything else spells a word.
    /// </summary>
    private void TakeSuggestion(WordSuggestion picked)
    {
        // The flag stays set only for the two assignments, so the change events those raise skip
        // the suggestion timer. It is cleared before the search runs.
        _typingIsOurs = true;
        SearchBox.Text = picked.Word;
        SearchBox.CaretIndex = picked.Word.Length;
        _typingIsOurs = false;
        CloseSuggestions();
        SearchBox.Focus();
        View.Search(picked.Word, _searchOptions);
    }

    private void OnSearchLostFocus(object? sender, RoutedEventArgs e)
    {
        // A press on a suggestion takes the keyboard into the list; the list stays for its tap.
        if (!SearchSuggestions.IsKeyboardFocusWithin)
            CloseSuggestions();
    }

    private void CloseSuggestions()
    {
        // Bumping the round marks any suggestion request already under way as out of date, so a
        // late answer cannot reopen the popup after it was closed.
        _suggestRound++;
        _suggestTimer?.Stop();
        SuggestionPopup.IsOpen = false;
        SearchSuggestions.SelectedIndex = -1;
    }

    /// <summary>Marks the pill around a field while the field has the focus.</summary>
    private static void ShowFocusOn(Border pill, TextBox field)
    {
        field.GotFocus += (_, _) => pill.Classes.Add("focused");
        field.LostFocus += (_, _) => pill.Classes.Remove("focused");
    }

    private void ApplyToolbarLayout()
    {
        var layout = ToolbarLayout.For(Bounds.Width);
        PageOperations.IsVisible = layout.ShowPageOperations;
        DocumentOperations.IsVisible = layout.ShowDocumentOperations;
    }

    private void OnSearchNext(object? sender, RoutedEventArgs e) => StepSearch(true);
    private void OnSearchPrevious(object? sender, RoutedEventArgs e) => StepSearch(false);
    private void OnSearchClear(object? sender, RoutedEventArgs e) => ClearSearch();

    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>
    /// The key this window gives a page action, as a menu shows it beside the action; null when
    /// the action has none. None of the page menu's actions (rotate, duplicate, extract) has a key
    /// of the window's.
    /// </summary>
    internal string? KeyTextFor(string action) => null;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base handler and focused controls get the key first. Anything they already handled
        // is left alone.
        base.OnKeyDown(e);
        if (e.Handled)
            return;

        bool inApp = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Fixed keys — their meaning does not change with what is open, so they
        // are the same in every document.
        if (inApp && TakeWindowKey(e.Key, shift))
        {
            e.Handled = true;
            return;
        }

        // The rest are the view's, unless something is being typed.
        if (SearchBox.IsFocused || View.IsTyping)
            return;
        if (View.HandleKey(e))
        {
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Escape when View.SearchQuery.Length > 0:
                ClearSearch();
                break;
            // While saving, print, properties and export are swallowed rather than started, but
            // the key still counts as handled.
            case Key.P or Key.D or Key.E when inApp && View.IsSaving:
                break;
            case Key.P when inApp:
                Commands.Print();
                break;
            case Key.D when inApp:
                Commands.ShowProperties();
                break;
            case Key.E when inApp:
                // Started without waiting. Its failures are reported through View.Status inside
                // ExportImages.
                _ = ExportImages();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    /// <summary>The keys Keen owns in full — the same in every document.</summary>
    private bool TakeWindowKey(Key key, bool shift)
    {
        switch (key)
        {
            case Key.F:
                FocusSearch();
                return true;
            case Key.G:
                View.FocusPageBox();
                return true;
            case Key.O:
                OnOpen(this, new RoutedEventArgs());
                return true;
            case Key.W:
                if (_current is { } closing)
                    CloseTab(closing);
                return true;
            // Ctrl+Shift+S is not taken here, so it falls through to the number check, gets 0 and
            // is left for other handlers.
            case Key.S when !shift:
                // The key is still reported as taken, so a second save cannot start during the
                // first.
                if (View.IsSaving)
                    return true;
                // Edits still in progress are committed first, so IsDirty reflects them.
                View.FinishEditing();
                if (View.IsDirty)
                    OnSave(this, new RoutedEventArgs());
                return true;
            case Key.Tab: StepTab(!shift); return true;
            case Key.PageDown: StepTab(forward: true); return true;
            case Key.PageUp: StepTab(forward: false); return true;
        }

        // A key is not always the number it carries — the top row is D1–D9,
        // and the keypad is NumPad1–NumPad9, same place, different name.
        int number = key switch
        {
            >= Key.D1 and <= Key.D9 => key - Key.D0,
            >= Key.NumPad1 and <= Key.NumPad9 => key - Key.NumPad0,
            _ => 0,
        };
        if (number == 0)
            return false;

        int i = TabOrder.ByNumber(_tabs.Count, number);
        // A number with no matching tab is still taken, so it does nothing instead of reaching the
        // view.
        if (i >= 0)
            Bring(_tabs[i]);
        return true;
    }

    private async void OnCombine(object? sender, RoutedEventArgs e)
    {
        await CombineFiles();
    }

    /// <summary>
    /// Combines two or more documents into a new one.
    /// </summary>
    /// <remarks>
    /// The dialog opens on the open document, since combining it with another
    /// is the obvious intent. When the document in front of them cannot be
    /// combined — encrypted, or its rules declining — the dialog takes only
    /// files and says so, rather than opening empty.
    /// </remarks>
    private async Task CombineFiles()
    {
        CombineEntry? current = null;
        // An empty or unopened document offers no starting entry and sets no message. Only one
        // that is present but refused explains itself.
        if (View.DocumentBytes is { } openBytes
            && View.PageCount > 0
            && Combining.TryOpen(openBytes, View.BaseName(), View.Password, reportProtected: true, out current, out var problem)
                is not CombineOpen.Added)
        {
            View.Status = $"This document cannot be combined: {problem ?? "Keen cannot read it"}. Add the files to combine.";
        }

        var chosen = await CombineDialog.Ask(this, current);
        // Combining fewer than two documents is treated as cancelling.
        if (chosen is not { Count: >= 2 })
            return;

        // Any failure while combining becomes a status message. The open documents are left
        // untouched.
        try { OpenDerived(Combining.Combine(chosen), "Combined"); }
        catch (Exception failure) { View.Status = $"Not combined: {failure.Message}"; }
    }

    private void AllowDroppingFiles()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only file drags show the copy effect. Everything else is refused at the pointer.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // A missing list counts as empty, so the logging and reasons below still run.
        var dropped = Dropped.Sort(e.DataTransfer.TryGetFiles() ?? []);

        Serilog.Log.Information("Dropped: {Files} file(s), {Folders} folder(s), {Elsewhere} not on this computer",
            dropped.Files.Count, dropped.Folders, dropped.Elsewhere);

        if (dropped.Files.Count > 0)
            OpenFromElsewhere(dropped.Files);

        // A reason is shown even when some files opened, for example when folders were dropped
        // alongside them.
        if (dropped.Why() is { } reason)
            View.Status = reason;
    }

    private async void OnExportImages(object? sender, RoutedEventArgs e)
    {
        await ExportImages();
    }

    private async void OnExportSelectedImages(object? sender, EventArgs e)
    {
        var selected = View.SelectedPageIndices;
        // The chosen page is passed only when exactly one page is selected. Otherwise the dialog
        // falls back to the current page.
        int? current = selected is { Count: 1 } ? selected[0] : null;
        await ExportImages(current);
    }

    /// <summary>
    /// Renders the pages to images — one per page, despite the name.
    /// </summary>
    /// <remarks>
    /// A single page is asked for with a save dialog, since there is one
    /// obvious name for it. Two or more, and what was asked for was the pages
    /// rather than a file the reader wants to think of a name for: they are
    /// written beside one another in a folder chosen once.
    /// </remarks>
    private async Task ExportImages(int? page = null)
    {
        // View is read once. Every step after an await uses this same view, even if another tab is
        // brought to the front meanwhile.
        var view = View;
        var pdf = view.DocumentBytes;
        if (pdf is null || view.PageCount == 0)
            return;

        // Whoever made this set it so its contents could not be copied, and
        // Keen honours that.
        if (!view.AllowsCopying)
        {
            view.Status = "Not exported: whoever made this document set it so its content cannot be copied.";
            return;
        }

        // Captured before the dialog — the page under the pointer is evidence
        // of where the reader was looking, and work on the document could move
        // something there by the time the choice is made.
        var sizes = view.PageSizes;
        var documentPath = view.FilePath;
        var displayName = view.DisplayName;
        var password = view.Password;
        var current = page ?? view.CurrentPageIndex;
        var selected = view.SelectedPageIndices.ToList();

        // The last choices are remembered, so a reader exporting a whole
        // document does not make two decisions on every page of it.
        var (format, dpi) = PreferencesStore.LoadImageExport();
        // sizes[current] assumes current is a valid page index.
        var request = await ExportImagesDialog.Ask(this, current, selected.Count, sizes.Count, sizes[current], format, dpi);
        if (request is null)
            return;

        PreferencesStore.SaveImageExport(request.Format, request.Dpi);

        var pages = request.Scope switch
        {
            ExportScope.SelectedPages => selected,
            ExportScope.AllPages => Enumerable.Range(0, sizes.Count).ToList(),
            _ => [current],
        };

        foreach (var p in pages)
        {
            var (pixelWidth, pixelHeight) = PageImages.PixelSize(sizes[p].Width, sizes[p].Height, request.Dpi);
            // Multiplied as long so that large pages at high dpi cannot overflow int. The whole
            // export is refused before any dialog or file, even if only one page is too big.
            if ((long)pixelWidth * pixelHeight > PageImages.MaxPixels)
            {
                view.Status = $"Not exported: page {p + 1} at {request.Dpi} dpi would be {pixelWidth:N0} × {pixelHeight:N0} pixels, " +
                              "too large to make. Choose a lower resolution.";
                return;
            }
        }

        // Where the pictures go. One page is one name and so one question;
        // several are names Keen has to invent, which need a folder.
        var targets = new List<(int Page, string Path)>();
        // A single page, even from a selection or all-pages choice, uses the save dialog.
        if (pages.Count == 1)
        {
            var extension = PageImages.Extension(request.Format);
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export page as image",
                SuggestedFileName = PageImages.FileName(documentPath, displayName, pages[0], 1, request.Format),
                DefaultExtension = extension,
                FileTypeChoices = [new FilePickerFileType(request.Format == PageImageFormat.Png ? "PNG image" : "JPEG image")
                {
                    Patterns = request.Format == PageImageFormat.Png ? ["*.png"] : ["*.jpg", "*.jpeg"],
                }],
            });

            // Cancelling, or a location with no local path, ends the export without a message.
            if (file?.TryGetLocalPath() is not { } chosen)
                return;
            targets.Add((pages[0], chosen));
        }
        else
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = $"Choose a folder for the {pages.Count} pictures",
                AllowMultiple = false,
                SuggestedStartLocation = documentPath is not null
                    && Path.GetDirectoryName(Path.GetFullPath(documentPath)) is { } beside
                    ? await StorageProvider.TryGetFolderFromPathAsync(beside)
                    : null,
            });

            if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } chosen)
                return;

            foreach (var p in pages)
                targets.Add((p, Path.Combine(chosen, PageImages.FileName(documentPath, displayName, p, sizes.Count, request.Format))));

            // Replacing a file is said before the first is written, and once
            // for all of them — not once per page.
            var existing = targets.Where(t => File.Exists(t.Path)).Select(t => Path.GetFileName(t.Path)).ToList();
            if (existing.Count > 0 && !await ExportImagesDialog.ConfirmReplace(this, existing, chosen))
                return;
        }

        var written = 0;
        try
        {
            // The scale is dpi / 72, which is pixels per PDF point. For example, 144 dpi renders
            // at 2.0. Disposing the session ends it, even after a failure.
            using var session = new RemoteSession(PdfHelper.Shared!, pdf, request.Dpi / 72.0, password);
            foreach (var (index, path) in targets)
            {
                if (targets.Count > 1)
                {
                    view.Status = $"Exporting page {index + 1} ({written + 1} of {targets.Count})…";
                    // Yielding at background priority lets the status text draw before the next
                    // page renders.
                    await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
                }

                var rendered = await session.RenderPageAsync(index, HelperPriority.FullPage, true);
                PageImages.WriteFile(path, PageImages.Encode(rendered, request.Format, request.Dpi));
                written++;
            }
        }
        catch (Exception failure)
        {
            // Pictures already written are kept. The message says how far the export got.
            view.Status = written == 0
                ? $"Not exported: {failure.Message}"
                : $"Stopped after {written} of {targets.Count} pictures: {failure.Message}";
            return;
        }

        view.Status = targets.Count == 1
            ? $"Exported page {targets[0].Page + 1} as \"{Path.GetFileName(targets[0].Path)}\"."
            : $"Exported {targets.Count} pages as pictures to {Path.GetFileName(Path.GetDirectoryName(targets[0].Path))}.";
    }

    private void OnScreenKeys(object? sender, KeyEventArgs e)
    {
        // While presenting, keys with a modifier are swallowed.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            if (_beforePresenting is not null)
                e.Handled = true;
            return;
        }

        // F5 starts presenting and stops it again.
        var presenting = e.Key == Key.F5;
        if (presenting)
        {
            if (_beforePresenting is not null)
                StopPresenting();
            else
                StartPresenting();
            e.Handled = true;
            return;
        }

        // While presenting, every other key is the presentation's.
        if (_beforePresenting is not null)
        {
            // The key counts as handled whether or not the view used it, so nothing reaches the
            // window while presenting.
            View.HandleKey(e);
            e.Handled = true;
            return;
        }

        // F11 toggles full screen; Escape leaves it when nothing else is
        // taking the key.
        var toggle = e.Key == Key.F11
            || (e.Key == Key.Escape && _beforeFullScreen is not null
                && !SearchBox.IsFocused && !View.IsTyping && View.SearchQuery.Length == 0);
        if (!toggle)
            return;

        // The same key with a meaning of its own, left with it.
        if (e.Key == Key.Escape && View.HandleKey(e))
        {
            e.Handled = true;
            return;
        }

        ToggleFullScreen();
        e.Handled = true;
    }

    private void ToggleFullScreen()
    {
        if (_beforeFullScreen is { } restored)
        {
            _beforeFullScreen = null;
            // The earlier window state is restored, not simply Normal, so a maximised window comes
            // back maximised.
            WindowState = restored;
        }
        else
        {
            _beforeFullScreen = WindowState;
            WindowState = WindowState.FullScreen;
        }
    }

    private void StartPresenting()
    {
        // Presenting starts only if the view agrees. A refusal leaves the window unchanged.
        if (_beforePresenting is not null || !View.StartPresenting())
            return;

        // This is saved separately from _beforeFullScreen, so presenting from full screen returns
        // to full screen.
        _beforePresenting = WindowState;
        ToolbarBar.IsVisible = false;
        TabStripBar.IsVisible = false;
        WindowState = WindowState.FullScreen;
    }

    private void StopPresenting()
    {
        if (_beforePresenting is not { } restored)
            return;

        _beforePresenting = null;
        View.StopPresenting();
        ToolbarBar.IsVisible = true;
        TabStripBar.IsVisible = true;
        WindowState = restored;
    }
}
