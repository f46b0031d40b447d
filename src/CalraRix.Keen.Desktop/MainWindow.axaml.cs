using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;
using PointerPressedEventArgs = Avalonia.Input.PointerPressedEventArgs;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Your documents. Every document you open is a tab in this strip. One window.
/// </summary>
public partial class MainWindow : Window
{
    private readonly PdfViewSettings _settings;
    private readonly ObservableCollection<DocumentTab> _tabs = new();
    private readonly MenuFlyout _tabListMenu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
    private DocumentTab? _current;
    private readonly PdfView _empty;
    private DocumentCommands? _commands;
    private readonly List<string> _waitingFiles = new();
    private bool _opened;
    private Task _opening = Task.CompletedTask;
    private bool _closeConfirmed;
    private bool _closed;

    private const string NoSignaturesFolder = "Keen has no settings folder, so it cannot keep signatures.";

    private readonly Dictionary<string, TextBlock> _signMarks = new();
    private SearchOptions _searchOptions;
    private DispatcherTimer? _suggestTimer;
    private bool _typingIsOurs;
    private int _suggestRound;
    private WindowState? _beforeFullScreen;
    private WindowState? _beforePresenting;

    /// <summary>
    /// The view on screen: the document in front of the reader. It is always a
    /// real view, never none: when there is no document open it is the empty one.
    /// </summary>
    internal PdfView View => _current?.View ?? _empty;

    /// <summary>
    /// Built at first use, after construction, so the lambda always asks View for the view in front
    /// now rather than keeping one.
    /// </summary>
    private DocumentCommands Commands => _commands ??= new DocumentCommands(this, () => View);

    public MainWindow()
        : this(Array.Empty<string>())
    {
    }

    public MainWindow(IReadOnlyList<string> startupFiles)
    {
        _settings = NewSettings();
            InitializeComponent();
        WindowPlacement.Restore(this);
        Opened += OnWindowOpened;
        Closing += OnWindowClosing;

        // A tab added or closed is the collection telling the strip.
        TabsList.ItemsSource = _tabs;
        _tabs.CollectionChanged += (_, _) => ShowTabCount();

        // A mouse wheel over the strip means sideways.
        TabScroll.AddHandler(PointerWheelChangedEvent, OnTabStripWheel, RoutingStrategies.Tunnel);

        _empty = NewView();

            Bring(null);
            SizeChanged += (_, _) => ApplyToolbarLayout();
            ApplyToolbarLayout();
            ShowFocusOn(SearchPill, SearchBox);
            RebuildOpenMenu();
            ((MenuFlyout)OpenSplitButton.Flyout!).Closed += (_, _) => RebuildOpenMenu();
            RebuildSignMenu();
            ((MenuFlyout)SignButton.Flyout!).Closed += (_, _) => RebuildSignMenu();

        AllowDroppingFiles();

        // Routes straight down, so it is the one place that always hears the screen
        // keys even when a tab of the strip has the focus.
        AddHandler(KeyDownEvent, OnScreenKeys, RoutingStrategies.Tunnel);

        // A file the system handed us before the window is open waits for it.
        _waitingFiles.AddRange(startupFiles);
    }

    /// <summary>
    /// The view a new tab is built from: one settings object, shared by every
    /// tab, so what the reader sets is what their next document is shown with.
    /// </summary>
    private PdfView NewView()
    {
        // Views start hidden; only Bring makes one visible, so there is at most one on screen in
        // the shared host.
        var view = new PdfView(_settings) { IsVisible = false };
        view.StateChanged += OnViewStateChanged;
        view.SearchChanged += (sender, _) =>
        {
            // Every view raises these events, but only the view in front acts on the window; a
            // hidden tab's request is ignored.
            if (ReferenceEquals(sender, View)) ShowSearch();
        };
        view.FindRequested += (sender, _) =>
        {
            if (ReferenceEquals(sender, View)) FocusSearch();
        };
        view.StopPresentingRequested += (sender, _) =>
        {
            if (ReferenceEquals(sender, View)) StopPresenting();
        };
        view.FullScreenRequested += (sender, _) =>
        {
            if (ReferenceEquals(sender, View)) ToggleFullScreen();
        };
        view.PresentRequested += (sender, _) =>
        {
            if (ReferenceEquals(sender, View)) StartPresenting();
        };

        // A document derived from this one becomes its own tab, under its own name.
        view.DocumentDerived += (_, e) => OpenDerived(e.Pdf, e.DisplayName);

        // Every document you save goes into the recent files, and the Open menu shows it.
        view.Saved += (_, path) => { RecentFilesStore.Add(path); RebuildOpenMenu(); };

        view.ExportSelectedPagesRequested += OnExportSelectedImages;

        // Whether the same file is already open in another tab.
        view.IsOpenElsewhere = path => TabOrder.IndexOfFile(
            _tabs.Where(tab => !ReferenceEquals(tab.View, view)).Select(tab => tab.View.FilePath).ToList(), path) >= 0;

        ViewHost.Children.Add(view);
        return view;
    }

    /// <summary>
    /// Everything a new tab is built from, loaded once: the preferences that are
    /// saved for the next time the reader starts this program.
    /// </summary>
    private static PdfViewSettings NewSettings()
    {
        var (highlight, line) = PreferencesStore.LoadMarkColours();
        var settings = new PdfViewSettings
        {
            Tool = PreferencesStore.LoadTool(),
            HighlightFields = PreferencesStore.LoadHighlightFields(),
            HighlightColour = highlight,
            LineColour = line,
            NoteAuthor = PreferencesStore.LoadNoteAuthor(),
            CheckSavesPageByPage = PreferencesStore.LoadCheckSavesPageByPage(),
            StartZoom = PreferencesStore.LoadStartZoom(),
            StartSpread = PreferencesStore.LoadStartSpread()
        };

        // Where each document was left off is kept by the shell.
        settings.PlaceOf = path => ReadingPositionsStore.For(path);
        settings.RememberPlace = ReadingPositionsStore.Remember;
        // A static handler on the one shared settings object, so a change made in any tab is saved
        // once.
        settings.PropertyChanged += SaveSetting;
        return settings;
    }

    /// <summary>
    /// Saves a preference the moment the reader switches it somewhere else,
    /// whether that is the toolbar, the command set, or the preferences panel.
    /// </summary>
    private static void SaveSetting(object? sender, PropertyChangedEventArgs e)
    {
        // The cast depends on SaveSetting being hooked to PdfViewSettings alone; property names
        // with no case here are not saved.
        var settings = (PdfViewSettings)sender!;
        switch (e.PropertyName)
        {
            case nameof(PdfViewSettings.Tool):
                PreferencesStore.SaveTool(settings.Tool);
                break;
            case nameof(PdfViewSettings.HighlightFields):
                PreferencesStore.SaveHighlightFields(settings.HighlightFields);
                break;
            case nameof(PdfViewSettings.HighlightColour):
                PreferencesStore.SaveHighlightColour(settings.HighlightColour);
                break;
            case nameof(PdfViewSettings.LineColour):
                PreferencesStore.SaveLineColour(settings.LineColour);
                break;
            case nameof(PdfViewSettings.NoteAuthor):
                PreferencesStore.SaveNoteAuthor(settings.NoteAuthor);
                break;
            case nameof(PdfViewSettings.CheckSavesPageByPage):
                PreferencesStore.SaveCheckSavesPageByPage(settings.CheckSavesPageByPage);
                break;
            case nameof(PdfViewSettings.StartZoom):
                PreferencesStore.SaveStartZoom(settings.StartZoom);
                break;
            case nameof(PdfViewSettings.StartSpread):
                PreferencesStore.SaveStartSpread(settings.StartSpread);
                break;
        }
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // The handler takes itself off, so a second Opened never runs startup again.
        Opened -= OnWindowOpened;
        // Once shown, every monitor it could be on is known, and a window that was
        // off the desk we have is brought back here.
        WindowPlacement.ReclampOnceShown(this);
        _opened = true;

        // Where the reader left off, when they asked for that; otherwise just the
        // files handed to us.
        var plan = PreferencesStore.LoadContinueWhereLeftOff()
            ? LastSession.For(LastSession.Load(), _waitingFiles.ToList(), path => File.Exists(path))
            : new LastSession.Plan(_waitingFiles.ToList(), _waitingFiles.LastOrDefault(), Array.Empty<string>());
        _waitingFiles.Clear();
        _ = ContinueWhereLeftOff(plan);
    }

    /// <summary>
    /// Offers what was left unsaved, opens the documents of the plan, puts the
    /// right one in front, and names the files that are no longer there.
    /// </summary>
    private async Task ContinueWhereLeftOff(LastSession.Plan plan)
    {
        // What was left unsaved is asked about before anything else happens.
        var left = Recovery.Left();
        DocumentTab? lastRecovered = null;
        try
        {
            var recover = left.Count > 0 ? await RecoveryDialog.Ask(this, left) : Array.Empty<Recovery.Kept>();
            var recovered = recover.Select(kept => kept.OriginalPath).OfType<string>().ToList();

            // The files of the plan open normally, except those whose unsaved copy
            // is being recovered.
            await OpenAll(plan.Open.Where(file => !recovered.Any(path =>
                TabOrder.IndexOfFile([ path ], file) == 0)));
            // The last one recovered is the one put in front.
            foreach (var kept in recover)
                lastRecovered = await OpenRecovered(kept) ?? lastRecovered;
        }
        finally
        {
            // What was left is let go even when the dialog or an open throws, so the same
            // leftovers are not held after this.
            Recovery.LetGo(left);
        }

        // The window may have closed while recovery or opening was awaited; nothing is brought in
        // front of a closed window.
        if (_closed) return;
        if (lastRecovered is not null) Bring(lastRecovered);
        else if (plan.Front is { } front)
        {
            var tab = _tabs.FirstOrDefault(tab => tab.View.FilePath is { } path &&
                TabOrder.IndexOfFile([ path ], front) == 0);
            if (tab is not null) Bring(tab);
        }

        if (plan.Missing.Count > 0)
            await RefusedFilesDialog.Show(this,
                plan.Missing.Select(file => new RefusedFilesDialog.Refused(Path.GetFileName(file),
                    "it was open when Keen last closed, and is no longer where it was.")).ToList(),
                plan.Open.Count + plan.Missing.Count);
    }

    public void OpenFromElsewhere(IReadOnlyList<string> paths)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Before the window has opened, paths wait in _waitingFiles and are opened with the
        // startup plan.
        if (_opened) _ = OpenAll(paths);
        else _waitingFiles.AddRange(paths);
    }

    /// <summary>
    /// Opens one file at a time, each in its own tab, in the order they were
    /// given to us. When several were given, the files that could not be opened
    /// are named afterwards, together.
    /// </summary>
    private async Task OpenAll(IEnumerable<string> paths)
    {
        var files = paths.ToList();

        // Very many files at once are counted and asked about once.
        if (ManyFilesDialog.NeedsAsking(files.Count) && !await ManyFilesDialog.Ask(this, files.Count))
            return;

        var refused = new List<RefusedFilesDialog.Refused>();
        // Each open is chained onto the one before it, so files open one at a time in the order
        // given, and a later call to OpenAll queues behind the files still opening rather than
        // running beside them.
        foreach (var path in files)
            _opening = OpenAfterAsync(_opening, path, refused);
        // Awaiting the end of the chain waits for every earlier open too, including any left
        // running by a previous call, before the refused files are named.
        await _opening;

        // The full count is passed, so the dialog can say how many of them failed.
        if (files.Count >= 2 && refused.Count > 0 && !_closed) await RefusedFilesDialog.Show(this, refused, files.Count);
    }

    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // A presentation is read-only, so there is nothing to settle first.
        StopPresenting();

        // A document being printed holds the window like a save does.
        if (WindowsPrinting.IsPrinting)
        {
            e.Cancel = true;
            View.Status = "A document is being printed. Wait for it to finish, or press Stop, then close Keen.";
            return;
        }

        // A save still running holds the window: closing under it would lose
        // the work in it.
        var saving = _tabs.FirstOrDefault(tab => tab.View.IsSaving);
        if (saving is not null)
        {
            e.Cancel = true;
            Bring(saving);
            saving.View.Status = "This document is being saved. Wait for it to finish, or press Stop, then close Keen.";
            return;
        }

        if (!_closeConfirmed)
        {
            // Edits still pending are settled before the documents are asked about.
            foreach (var tab in _tabs) tab.View.FinishEditing();

            // Asked about every document that would be lost, one at a time.
            var dirty = _tabs.Where(tab => tab.View.IsDirty).ToList();
            if (dirty.Count > 0)
            {
                // The close is cancelled right away because the handler returns to the caller at
                // its first await; the questions are asked afterwards, and closing again is left
                // to the call below.
                e.Cancel = true;
                foreach (var tab in dirty)
                    if (!await SettleUnsaved(tab)) return;

                // What was just asked about is not asked about again.
                _closeConfirmed = true;
                // Close is called again with _closeConfirmed set, so that second pass skips the
                // questions and goes on to remember the session and close the documents.
                Close();
                return;
            }
        }

        // Marks the window as gone, so startup work still awaiting a dialog puts no tab in front
        // and shows no further dialog.
        _closed = true;

        // What is open now, and which one is in front, is what the next start can reopen.
        LastSession.Remember(
            _tabs.Select(tab => tab.View.FilePath).OfType<string>().ToList(),
            _current?.View.FilePath,
            PreferencesStore.LoadContinueWhereLeftOff());

        foreach (var tab in _tabs)
            tab.View.CloseDocument();
        _empty.CloseDocument();
        WindowPlacement.Remember(this);
    }

    /// <summary>
    /// Asks whether THIS document's changes are to be saved. False when the
    /// reader cancelled, or when the save did not succeed.
    /// </summary>
    private async Task<bool> SettleUnsaved(DocumentTab tab)
    {
        // A tab that is no longer dirty, because it was saved or settled earlier, is not asked
        // about again.
        if (!tab.View.IsDirty) return true;
        Bring(tab);
        var choice = await UnsavedChangesDialog.Ask(this,
            tab.View.FilePath is { } path ? Path.GetFileName(path) : tab.Title);
        // Any choice that is neither Save nor Cancel lets the document close without its changes.
        return choice switch
        {
            UnsavedChoice.Save => await tab.View.SaveAsync(),
            UnsavedChoice.Cancel => false,
            _ => true
        };
    }

    /// <summary>
    /// Puts a document in front: its view on screen, its name in the title,
    /// and the search with what it carried.
    /// </summary>
    private void Bring(DocumentTab? tab)
    {
        var view = tab?.View ?? _empty;
        // Asked again with the same view in front, this does nothing at all.
        if (ReferenceEquals(view, View) && view.IsVisible) return;

        CloseSuggestions();

        // Put down what is leaving before the new one is standing.
        if (!ReferenceEquals(View, view) && View.IsVisible)
        {
            View.Deactivate();
            View.IsVisible = false;
        }

        if (_current is not null) _current.IsCurrent = false;
        _current = tab;
        if (tab is not null) tab.IsCurrent = true;

        view.IsVisible = true;

        // The view just put in front is measured now, so it is not drawn at a stale size.
        if (IsVisible) UpdateLayout();

        view.Activate();

        // When nothing visible holds the keyboard, the viewer gets it.
        if (FocusManager?.GetFocusedElement() is not Visual keyboard || !keyboard.IsEffectivelyVisible)
            view.Focus();

        // Showing the query of the one just stood up is not the reader typing.
        _typingIsOurs = true;
        SearchBox.Text = view.SearchQuery;
        _typingIsOurs = false;
        ShowSearch();

        UpdateTitle();
        UpdateToolbar();

        // Its tab is brought into view once the strip has its layout.
        if (tab is not null)
            Dispatcher.UIThread.Post(() =>
            {
                if (TabsList.ContainerFromItem(tab) is { } chip) chip.BringIntoView();
            }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Closes one document. A document with unsaved changes is asked about first,
    /// and stays open when the reader cancels.
    /// </summary>
    private async Task<bool> CloseTab(DocumentTab tab)
    {
        // A tab that is still saving cannot close; the tab is put in front with the reason shown
        // on it.
        if (tab.View.IsSaving)
        {
            Bring(tab);
            tab.View.Status = "This document is being saved. Wait for it to finish, or press Stop, then close it.";
            return false;
        }

        // Edits still pending are settled before its changes are asked about.
        tab.View.FinishEditing();
        if (!await SettleUnsaved(tab)) return false;

        var index = _tabs.IndexOf(tab);
        if (index >= 0)
        {
            // Read while the tab is still in the strip: TabOrder.AfterClose names
            // the rule the move obeys.
            var next = TabOrder.AfterClose(
                _tabs.Count, _current is null ? -1 : _tabs.IndexOf(_current), index);

            // The document is closed before the view leaves the host, and a current view is put
            // down here, so the Bring below finds no visible view to deactivate and raises the
            // chosen one.
            tab.View.CloseDocument();
            if (ReferenceEquals(tab, _current))
            {
                tab.View.Deactivate();
                tab.View.IsVisible = false;
                _current = null;
            }
            _tabs.RemoveAt(index);
            ViewHost.Children.Remove(tab.View);
            // A next of -1 means no tab is left, and the empty view is brought in front.
            Bring(next >= 0 ? _tabs[next] : null);

            // A heavy document gives its memory back once it is gone.
            if (tab.View.WasHeavy) Dispatcher.UIThread.Post(PdfView.GiveMemoryBack, DispatcherPriority.Background);
        }
        return true;
    }

    /// <summary>Moves to the previous (forward false) or next (forward true) document.</summary>
    private void StepTab(bool forward)
    {
        // Step gives -1 when there is nowhere to move, and then nothing changes.
        var next = TabOrder.Step(_tabs.Count, _current is null ? -1 : _tabs.IndexOf(_current), forward);
        if (next >= 0) Bring(_tabs[next]);
    }

    /// <summary>The event is left standing, so the close button on a tab still closes it.</summary>
    private void OnTabPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control chip && chip.DataContext is DocumentTab tab
            && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            Bring(tab);
    }

    private void ShowTabCount()
    {
        // The list button is only shown when there are at least two tabs.
        TabListButton.IsVisible = _tabs.Count >= 2;
        TabCount.Text = _tabs.Count.ToString(CultureInfo.InvariantCulture);
    }

    private void OnTabListClicked(object? sender, RoutedEventArgs e)
    {
        _tabListMenu.Items.Clear();

        MenuItem? currentRow = null;
        foreach (var tab in _tabs)
        {
            var row = new MenuItem
            {
                Header = new TextBlock
                {
                    // A document that has not been saved says so in the list.
                    Text = tab.IsDirty ? $"{tab.Title} •" : tab.Title,
                    MaxWidth = 460,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = ReferenceEquals(tab, _current) ? FontWeight.SemiBold : FontWeight.Normal
                },
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = ReferenceEquals(tab, _current)
            };
            ToolTip.SetTip(row, tab.Tip);
            row.Click += (_, _) =>
            {
                _tabListMenu.Hide();
                // The tab may have closed while the menu stayed open, so a stale row does nothing.
                if (_tabs.Contains(tab)) Bring(tab);
            };
            _tabListMenu.Items.Add(row);
            if (ReferenceEquals(tab, _current)) currentRow = row;
        }

        _tabListMenu.ShowAt(TabListButton);

        // The current one is scrolled into view once the menu has its layout.
        Dispatcher.UIThread.Post(() => currentRow?.BringIntoView(), DispatcherPriority.Loaded);
    }
}
