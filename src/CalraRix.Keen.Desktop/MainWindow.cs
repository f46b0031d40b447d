using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalraRix.Pdf.Core.Images;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace CalraRix.Keen.Desktop;

public partial class MainWindow : Window
{
    private void OnTabStripWheel(object? sender, PointerWheelEventArgs e)
    {
        // A wheel with only a horizontal delta, such as a tilt wheel or trackpad, still scrolls
        // the strip.
        double change = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        TabScroll.Offset = new Vector(TabOrder.StripOffsetAfterWheel(
            TabScroll.Offset.X, TabScroll.Extent.Width, TabScroll.Viewport.Width, change), 0);
        // Handled so the wheel does not also scroll an outer container.
        e.Handled = true;
    }

    private void OnTabReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Middle click closes a tab on release, matching common tab strips; any other button, or a
        // sender without a tab as its data context, is ignored.
        if (e.InitialPressMouseButton != MouseButton.Middle || sender is not Control c || c.DataContext is not DocumentTab tab)
        {
            return;
        }
        e.Handled = true;
        CloseTab(tab);
    }

    private void OnTabCloseClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is DocumentTab tab)
        {
            CloseTab(tab);
        }
    }

    private void OnViewStateChanged(object? sender, EventArgs e)
    {
        // Every tab's own entry is refreshed, but title and toolbar only follow the view being
        // shown.
        _tabs.FirstOrDefault(tab => tab.View == sender)?.Refresh();
        if (sender != View)
        {
            return;
        }
        UpdateTitle();
        UpdateToolbar();
    }

    private void UpdateTitle()
    {
        if (View.DisplayName is null)
        {
            Title = "Keen";
            return;
        }
        string mark = View.IsDirty ? " •" : string.Empty;
        Title = $"Keen - {View.DisplayName}{mark}";
    }

    private void UpdateToolbar()
    {
        PdfView.PageActions actions = View.Actions;
        RotateLeftButton.IsEnabled = actions.Rotate;
        RotateRightButton.IsEnabled = actions.Rotate;
        DeleteButton.IsEnabled = actions.Delete;
        ExtractButton.IsEnabled = actions.Extract;
        InsertButton.IsEnabled = actions.Insert;
        SplitButton.IsEnabled = actions.Split;
        UndoButton.IsEnabled = View.CanUndo;
        RedoButton.IsEnabled = View.CanRedo;
        SignButton.IsEnabled = View.CanSign;
        ShowSignMarks();
        // Save needs unsaved edits and no save already running; printing and exporting are only
        // blocked while saving.
        SaveSplitButton.IsEnabled = View.IsDirty && !View.IsSaving;
        bool canWriteOut = !View.IsSaving;
        PrintItem.IsEnabled = canWriteOut;
        ExportItem.IsEnabled = canWriteOut;
        PropertiesItem.IsEnabled = canWriteOut;
        ClearFormItem.IsEnabled = canWriteOut;
        ClearFormItem.IsVisible = View.HasFillableForm;
    }

    private void OnToggleRail(object? sender, RoutedEventArgs e)
    {
        View.ToggleRail();
    }

    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        await Commands.Print();
    }

    private async void OnDocumentProperties(object? sender, RoutedEventArgs e)
    {
        await Commands.ShowProperties();
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        await View.SaveAsync();
    }

    private async void OnSaveAs(object? sender, RoutedEventArgs e)
    {
        await View.SaveAsAsync();
    }

    private void OnRotateLeft(object? sender, RoutedEventArgs e)
    {
        // 270 degrees clockwise turns the pages a quarter turn to the left.
        View.RotateSelection(270);
    }

    private void OnRotateRight(object? sender, RoutedEventArgs e)
    {
        View.RotateSelection(90);
    }

    private void OnDeletePages(object? sender, RoutedEventArgs e)
    {
        View.DeleteSelection();
    }

    private void OnExtract(object? sender, RoutedEventArgs e)
    {
        View.ExtractSelection();
    }

    private void OnInsertPages(object? sender, RoutedEventArgs e)
    {
        View.InsertPages();
    }

    private void OnSplit(object? sender, RoutedEventArgs e)
    {
        View.SplitAtSelection();
    }

    private void OnUndo(object? sender, RoutedEventArgs e)
    {
        View.UndoEdit();
    }

    private void OnRedo(object? sender, RoutedEventArgs e)
    {
        View.RedoEdit();
    }

    private void OnClearForm(object? sender, RoutedEventArgs e)
    {
        View.ClearForm();
    }

    // A new document made from this one, opened in a tab of its own
    private void OpenDerived(byte[] pdf, string displayName)
    {
        DocumentTab tab = new DocumentTab(NewView());
        _tabs.Add(tab);
        Bring(tab);
        tab.View.ShowDocument(pdf, displayName);
        tab.Refresh();
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open PDF",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PDF documents") { Patterns = ["*.pdf"] }]
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            Open(path);
        }
    }

    /// <summary>
    /// Opens a file.
    /// </summary>
    /// <remarks>Discards the reason on purpose: it is already shown in the status bar.</remarks>
    private async void Open(string path)
    {
        await OpenAsync(path);
    }

    // And knows when it refused, so the caller can say why.
    private async Task<string?> OpenAsync(string path)
    {
        // A path already open in a tab is brought forward instead of parsed again, and counts as
        // no refusal.
        if (BringIfOpen(path))
        {
            return null;
        }

        DocumentTab tab = new DocumentTab(NewView());
        // The view showing at the start is captured, because the user may switch tabs while the
        // file is being prepared and the status belongs to the view that announced it.
        PdfView told = View;
        string before = told.Status;
        string opening = $"Opening {System.IO.Path.GetFileName(path)}…";
        told.Status = opening;
        // The picker-free parse runs in a tab not yet in _tabs or shown, so awaiting here leaves
        // the current tab usable and a failure needs no tab to be removed from the strip.
        PdfView.PreparedDocument? prepared = await tab.View.PrepareFile(path);
        // Status is restored only if it still holds this exact text; a message set by anything
        // else during the await is left standing.
        if (told.Status == opening)
        {
            // Put back only when nothing else has spoken meanwhile.
            told.Status = before;
        }
        if (prepared is null)
        {
            return GiveUp(tab, path);
        }
        // The window may have been closed while the file was being parsed, and another
        // copy of the same file may have finished opening first; neither should leave a
        // zombie tab behind.
        if (_closed || BringIfOpen(path))
        {
            Discard(tab);
            return null;
        }

        // The tab that is showing now is remembered, so it can come back if the new one
        // cannot be shown.
        DocumentTab? stayed = _current;
        // The new tab is brought forward before ShowPrepared, and only added to _tabs once that
        // succeeds, so a refused file never appears in the strip.
        Bring(tab);
        if (!tab.View.ShowPrepared(prepared))
        {
            // Put the choice back where they had it, so the only thing that changed is which
            // file did not open.
            string refused = tab.View.Status;
            string? reason = tab.View.OpenFailure;
            Discard(tab);
            // stayed may be null when no tab was current; Bring is then given null and the window
            // returns to whatever it shows with no tab.
            Bring(stayed);
            View.Status = reason is null ? refused : $"Cannot open {Path.GetFileName(path)}: {reason}";
            return reason;
        }

        // Added to the strip only after it is shown, which is why the scroll into view is posted
        // rather than done at once.
        _tabs.Add(tab);
        tab.Refresh();
        tab.IsCurrent = true;
        // Let the strip lay the new tab out before scrolling it into view.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (TabsList.ContainerFromItem(tab) is { } container)
                {
                    container.BringIntoView();
                }
            },
            DispatcherPriority.Loaded);
        // Only a file that actually opened is recorded as recent and the Open menu rebuilt to list
        // it.
        RecentFilesStore.Add(path);
        RebuildOpenMenu();
        return null;
    }

    /// <summary>
    /// Opens a file Keen itself put aside, exactly as it was, unsaved edits included, and hands
    /// the claim on it to the tab that comes out of it.
    /// </summary>
    /// <returns>The tab that was opened, or null when the file was not put back.</returns>
    internal async Task<DocumentTab?> OpenRecovered(Recovery.Kept kept)
    {
        RecoveryClaim? claim = kept.Claim;
        // A claim that was never held, or has already been taken by another tab, means the same
        // kept file may be open already; opening it again would give two tabs one claim.
        if (claim is null || !claim.Held || claim.Taken)
        {
            // Without a held claim the file may be open already, so it is not opened a second time.
            View.Status = $"{kept.DisplayName} is open already, so it was not opened again.";
            return null;
        }

        string? unreadable;
        byte[]? content = Recovery.Read(kept, out unreadable);
        if (content is null)
        {
            // A null reason with null content means the kept file no longer exists, so its claim
            // is dropped; with a reason, the claim is left so the file is offered again at the
            // next start.
            if (unreadable is null)
            {
                // The kept file is gone; there is nothing to go back to.
                Recovery.Remove(claim);
            }
            else
            {
                // Kept put aside, with the reason, and left to be offered again next start.
                View.Status = $"Could not read back {kept.DisplayName}: {unreadable} It is still kept, and is offered again at the next start.";
            }
            return null;
        }

        DocumentTab tab = new DocumentTab(NewView());
        PdfView.PreparedDocument? prepared = await tab.View.PrepareRecovered(
            content, kept.OriginalPath, kept.DisplayName, kept.OnDiskFingerprint, claim);
        // Checked after the await: the window may have closed while the content was parsed, and no
        // tab should be added to a closed window.
        if (prepared is null || _closed)
        {
            Discard(tab);
            return null;
        }

        // Unlike OpenAsync, the tab is added before ShowPrepared, so a refusal here must also
        // remove it from _tabs.
        _tabs.Add(tab);
        Bring(tab);
        if (!tab.View.ShowPrepared(prepared))
        {
            _tabs.Remove(tab);
            Discard(tab);
            return null;
        }
        // Not added to the recent files.
        tab.Refresh();
        tab.View.Status = $"{kept.DisplayName} is back as you left it, with the changes not yet saved.";
        return tab;
    }

    /// <summary>
    /// Shared by the failure paths of OpenAsync: the view's status is copied before Discard,
    /// because the discarded view's text is lost once it is closed.
    /// </summary>
    private string? GiveUp(DocumentTab tab, string path)
    {
        string refused = tab.View.Status;
        string? reason = tab.View.OpenFailure;
        Discard(tab);
        View.Status = reason is null ? refused : $"Cannot open {Path.GetFileName(path)}: {reason}";
        return reason;
    }

    private bool BringIfOpen(string path)
    {
        int index = TabOrder.IndexOfFile(_tabs.Select(t => t.View.FilePath).ToList(), path);
        if (index < 0)
        {
            return false;
        }
        Bring(_tabs[index]);
        return true;
    }

    /// <summary>
    /// Order matters: the document is closed and the view deactivated before it leaves the host,
    /// and _current is cleared so nothing later treats a discarded tab as the showing one.
    /// </summary>
    private void Discard(DocumentTab tab)
    {
        tab.View.CloseDocument();
        tab.View.Deactivate();
        tab.View.IsVisible = false;
        if (_current == tab)
        {
            _current = null;
        }
        ViewHost.Children.Remove(tab.View);
    }

    private void RebuildOpenMenu()
    {
        MenuFlyout menu = (MenuFlyout)OpenSplitButton.Flyout!;
        ItemCollection items = menu.Items;
        items.Clear();

        MenuItem browse = new MenuItem { Header = "Open file…" };
        browse.Click += (s, e) =>
        {
            menu.Hide();
            OnOpen(s, e);
        };
        items.Add(browse);
        items.Add(new Separator());

        RecentFilesState files = RecentFilesStore.Load();
        foreach (string pinned in files.Pinned)
        {
            items.Add(BuildRecentItem(menu, pinned, files, isPinned: true));
        }
        // The separator between groups appears only when both groups have entries.
        if (files.Pinned.Count > 0 && files.Recent.Count > 0)
        {
            items.Add(new Separator());
        }
        foreach (string recent in files.Recent)
        {
            items.Add(BuildRecentItem(menu, recent, files, isPinned: false));
        }
        if (files.Pinned.Count == 0 && files.Recent.Count == 0)
        {
            items.Add(new MenuItem { Header = "No recent files", IsEnabled = false });
        }

        items.Add(new Separator());
        // Disabled when only pinned files are listed, since clearing leaves pinned ones in place.
        MenuItem clear = new MenuItem { Header = "Clear recent", IsEnabled = files.Recent.Count > 0 };
        ToolTip.SetTip(clear, "Forget the recent documents. Pinned ones stay.");
        clear.Click += (_, _) =>
        {
            menu.Hide();
            RecentFilesStore.Clear();
            RebuildOpenMenu();
        };
        items.Add(clear);
    }

    private MenuItem BuildRecentItem(MenuFlyout menu, string path, RecentFilesState files, bool isPinned)
    {
        TextBlock name = new TextBlock { Text = Path.GetFileName(path), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

        Button show = RowButton("/Assets/folder.svg", "Show in folder");
        show.Click += (_, e) =>
        {
            e.Handled = true;
            menu.Hide();
            FileManager.ShowInFolder(path);
        };

        // A pinned row can always be unpinned; an unpinned one can be pinned only while
        // RecentFiles.CanPin allows it.
        bool allowed = isPinned || RecentFiles.CanPin(files, path);
        string pinTip = isPinned
            ? "Unpin"
            : allowed ? "Pin to top" : "15 documents are already pinned. Unpin one first.";
        Button pin = RowButton(isPinned ? "/Assets/pin-filled.svg" : "/Assets/pin.svg", pinTip);
        pin.IsEnabled = allowed;
        pin.Click += (_, e) =>
        {
            // Pinning does not close the menu, so the button shows its new state in place.
            e.Handled = true;
            bool nowPinned = !isPinned;
            if (nowPinned)
            {
                RecentFilesStore.Pin(path);
            }
            else
            {
                RecentFilesStore.Unpin(path);
            }
            isPinned = nowPinned;
            ((Avalonia.Svg.Skia.Svg)pin.Content!).Path = nowPinned ? "/Assets/pin-filled.svg" : "/Assets/pin.svg";
            ToolTip.SetTip(pin, nowPinned ? "Unpin" : "Pin to top");
        };

        // Keeps the row wide enough that a short file name still leaves the two buttons at the
        // right edge.
        const double ColumnWidth = 260; // file name plus room for the two buttons.
        Grid row = new Grid { MinWidth = ColumnWidth };
        row.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
        Grid.SetColumn(name, 0);
        Grid.SetColumn(show, 1);
        Grid.SetColumn(pin, 2);
        row.Children.Add(name);
        row.Children.Add(show);
        row.Children.Add(pin);

        MenuItem item = new MenuItem { Header = row };
        ToolTip.SetTip(item, path);
        item.Click += (_, _) =>
        {
            menu.Hide();
            Open(path);
        };
        return item;
    }

    private static Button RowButton(string icon, string tip)
    {
        Button button = new Button
        {
            Content = new Avalonia.Svg.Skia.Svg(new Uri("avares://Keen/Assets")) { Path = icon, Width = 14, Height = 14 },
            Padding = new Thickness(5, 3),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tip);
        // The tooltip text doubles as the accessible name, since the button shows only an icon.
        Avalonia.Automation.AutomationProperties.SetName(button, tip);
        return button;
    }

    private async void OnAbout(object? sender, RoutedEventArgs e)
    {
        await AboutDialog.Show(this);
    }

    private async void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        await UpdateCheckDialog.Show(this);
    }

    private async void OnSaveErrorReport(object? sender, RoutedEventArgs e)
    {
        string? message = await ErrorReport.SaveAsync(this);
        if (message is not null)
        {
            View.Status = message;
        }
    }

    private async void OnSettings(object? sender, RoutedEventArgs e)
    {
        await SettingsDialog.Show(this, new SettingsHooks(
            _settings,
            PreferencesStore.LoadTheme,
            ApplyTheme,
            () => SignaturesFolder().Folder,
            ChooseSignaturesFolder,
            OperatingSystem.IsLinux(),
            PreferencesStore.LoadUseOpenGL,
            SetOpenGL,
            PreferencesStore.LoadContinueWhereLeftOff,
            PreferencesStore.SaveContinueWhereLeftOff));
    }

    private static void ApplyTheme(AppTheme theme)
    {
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = AppThemes.ToVariant(theme);
        }
        PreferencesStore.SaveTheme(theme);
    }

    private void SetOpenGL(bool on)
    {
        PreferencesStore.SaveUseOpenGL(on);
        // Nothing here can change how this run draws: the renderer is chosen at start, so this
        // compares with how this run draws rather than with what was just saved above.
        View.Status = on == Program.DrawsWithOpenGL
            ? "Keen draws " + (on ? "with" : "without") + " the graphics card, as now."
            : "Keen will draw " + (on ? "with" : "without") + " the graphics card from its next start.";
    }

    /// <summary>
    /// The folder the Sign menu reads from, and whether someone chose it.
    /// </summary>
    /// <remarks>
    /// Null when no folder is available; the menu then says what to do instead of listing pictures.
    /// </remarks>
    private static (string? Folder, bool Chosen) SignaturesFolder()
    {
        string? chosen = PreferencesStore.LoadSignaturesFolder();
        // An empty stored choice is treated as no choice and falls back to the default folder,
        // which may itself be null.
        return string.IsNullOrEmpty(chosen) ? (SignatureLibrary.DefaultFolder, false) : (chosen, true);
    }

    private static SignatureShelf ReadSignatures()
    {
        (string? folder, bool chosen) = SignaturesFolder();
        return folder is null
            ? new SignatureShelf(string.Empty, NoSignaturesFolder, [], 0)
            : SignatureLibrary.Read(folder, chosen, png => PngSupport.CanEmbed(png, out string problem) ? null : problem);
    }

    private void RebuildSignMenu()
    {
        MenuFlyout menu = (MenuFlyout)SignButton.Flyout!;
        ItemCollection items = menu.Items;
        items.Clear();

        SignatureShelf shelf = ReadSignatures();
        if (shelf.FolderProblem is { } problem)
        {
            MenuItem notice = new MenuItem { Header = problem, IsEnabled = false };
            ToolTip.SetTip(notice, shelf.Folder);
            items.Add(notice);
            // The way to put it right is offered where the problem is shown.
            if (SettingsFolder.Path is not null)
            {
                MenuItem change = new MenuItem { Header = "Choose signatures folder…" };
                change.Click += async (_, _) =>
                {
                    menu.Hide();
                    await ChooseSignaturesFolder();
                };
                items.Add(change);
            }
            return;
        }

        // Tick marks are rebuilt with the menu; when the folder has a problem the earlier marks
        // are kept, as the method returns before this point.
        _signMarks.Clear();
        foreach (Signature signature in shelf.Shown)
        {
            // Copied into a local per picture so each click handler arms its own signature.
            Signature chosen = signature;
            TextBlock tick = new TextBlock { Text = "✓" };
            _signMarks[signature.Path] = tick;
            // Every shown picture is listed, also one that cannot be embedded, so it does not
            // seem to have vanished.
            MenuItem item = new MenuItem
            {
                Header = signature.IsUsable ? signature.Name : $"{signature.Name} (cannot be used)",
                IsEnabled = signature.IsUsable,
                Icon = tick
            };
            ToolTip.SetTip(item, signature.IsUsable ? signature.Path : $"{signature.Path}\n{signature.Problem}");
            // The tooltip still shows on a disabled item, so the reason can be read.
            ToolTip.SetShowOnDisabled(item, true);
            item.Click += (_, _) =>
            {
                menu.Hide();
                View.ArmSignature(chosen.Name, chosen.Path);
            };
            items.Add(item);
        }
        ShowSignMarks();

        if (shelf.NotShown > 0)
        {
            items.Add(new MenuItem
            {
                Header = shelf.NotShown == 1 ? "1 more in the folder" : $"{shelf.NotShown} more in the folder",
                IsEnabled = false
            });
        }
        if (shelf.Shown.Count > 0)
        {
            items.Add(new Separator());
        }

        MenuItem add = new MenuItem { Header = "Add a signature…" };
        add.Click += (_, _) =>
        {
            menu.Hide();
            AddSignature();
        };
        items.Add(add);

        // The folder may be named but not exist yet; the open entry is only offered when there is
        // one to open.
        if (Directory.Exists(shelf.Folder))
        {
            MenuItem open = new MenuItem { Header = "Open signatures folder" };
            open.Click += (_, _) =>
            {
                menu.Hide();
                FileManager.OpenFolder(shelf.Folder);
            };
            items.Add(open);
        }
    }

    /// <summary>
    /// Ticks the signatures currently in use among those the menu was built from.
    /// </summary>
    private void ShowSignMarks()
    {
        // The current view's stamped labels are matched against each picture's path, the key the
        // marks were stored under.
        IReadOnlySet<string> using_ = View.StampedLabels;
        foreach ((string path, TextBlock tick) in _signMarks)
        {
            tick.IsVisible = using_.Contains(path);
        }
    }

    private async Task<string?> ChooseSignaturesFolder()
    {
        // With nowhere to keep settings the choice could not be remembered, so the picker is
        // not opened.
        if (SettingsFolder.Path is null)
        {
            View.Status = NoSignaturesFolder;
            return null;
        }

        // The current folder is only suggested as the start location when it exists on disk.
        string? current = SignaturesFolder().Folder;
        IReadOnlyList<IStorageFolder> chosen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder that holds your signatures",
            AllowMultiple = false,
            SuggestedStartLocation = current is not null && Directory.Exists(current)
                ? await StorageProvider.TryGetFolderFromPathAsync(current)
                : null
        });
        if (chosen.Count == 0 || chosen[0].TryGetLocalPath() is not { } folder)
        {
            // Cancelled, or a folder with no local path: leave the choice alone.
            return null;
        }

        PreferencesStore.SaveSignaturesFolder(folder);
        RebuildSignMenu();

        SignatureShelf shelf = ReadSignatures();
        // Counts include pictures beyond those shown; for example 3 shown with 2 usable and 4 not
        // shown reads "2 of 7".
        int good = shelf.Shown.Count(s => s.IsUsable);
        View.Status = shelf.FolderProblem
            ?? (shelf.Shown.Count + shelf.NotShown == 0
                ? "Signatures folder set. It has no PNG pictures in it yet."
                : $"Signatures folder set: {good} of {shelf.Shown.Count + shelf.NotShown} pictures can be used.");
        return folder;
    }

    private async void AddSignature()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a signature image",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PNG images") { Patterns = ["*.png", "*.PNG"] }]
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
        {
            return;
        }

        // The same test the folder applies, so a picture that is added is one the menu then
        // lists as usable.
        try
        {
            // Read errors and a refused picture are reported separately, and in either case
            // nothing is copied into the folder.
            if (!PngSupport.CanEmbed(FileBytes.Read(path), out string refusal))
            {
                View.Status = $"That image can't be used: {refusal}";
                return;
            }
        }
        catch (Exception ex)
        {
            View.Status = $"Cannot read that image: {ex.Message}";
            return;
        }

        string added;
        try
        {
            string? folder = SignaturesFolder().Folder;
            if (folder is null)
            {
                View.Status = NoSignaturesFolder;
                return;
            }
            added = SignatureLibrary.AddTo(folder, path);
        }
        catch (Exception ex)
        {
            View.Status = $"Cannot put that picture in the signatures folder: {ex.Message}";
            return;
        }

        RebuildSignMenu();
        // The copied file's name without extension becomes the label, and its path in the folder,
        // not the picked one, is armed.
        View.ArmSignature(Path.GetFileNameWithoutExtension(added), added);
    }
}
