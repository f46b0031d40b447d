/*
 * Builds the main window's menu click handlers, its search suggestion popup and the templates for
 * suggestion rows and document tabs in code. Each menu handler hides its flyout before it acts.
 * Document opens are chained: each awaits the task before it, and refusals and failures go into
 * one shared list. Suggestion lookups are async and numbered by a shared round counter, so only
 * the newest answer for the same view is shown. Templates build their controls directly and bind
 * to item properties by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CalraRix.Pdf.Viewer;
using Serilog;

namespace CalraRix.Keen.Desktop
{
    public partial class MainWindow : Window
    {
        private static ReadingView? ReadingPositionOf(string path) => ReadingPositionsStore.For(path);

        // Opens one document after its predecessor has finished; a refusal or a failure
        // lands in the merged list that is reported once all of them are done.
        private async Task OpenAfterAsync(Task before, string path, List<RefusedFilesDialog.Refused> refused)
        {
            // Awaiting the previous link runs the opens one at a time, in chain order.
            await before;
            try
            {
                // A null reason means the document opened; any other string is why it was refused.
                var reason = await OpenAsync(path);
                if (reason != null)
                    refused.Add(new RefusedFilesDialog.Refused(Path.GetFileName(path), reason));
            }
            catch (Exception ex)
            {
                // A thrown error is treated like a refusal, so it still reaches the merged report;
                // the status bar shows only the latest failure.
                Log.Error(ex, "A document could not be opened");
                refused.Add(new RefusedFilesDialog.Refused(Path.GetFileName(path), ex.Message));
                View.Status = $"Cannot open {Path.GetFileName(path)}: {ex.Message}";
            }
        }

        private void BringTabIntoView(DocumentTab tab)
        {
            // ContainerFromItem gives null when no container exists for the tab, and then nothing
            // scrolls.
            TabsList.ContainerFromItem(tab)?.BringIntoView();
        }

        // ── Open menu ─────────────────────────────────────────────────────
        private EventHandler<RoutedEventArgs> OpenFromMenuHandler(MenuFlyout menu) => (sender, e) =>
        {
            menu.Hide();
            OnOpen(sender, e);
        };

        private EventHandler<RoutedEventArgs> ClearRecentHandler(MenuFlyout menu) => (_, _) =>
        {
            menu.Hide();
            RecentFilesStore.Clear();
            // The menu is rebuilt so its recent list reflects the store that was just cleared.
            RebuildOpenMenu();
        };

        private static EventHandler<RoutedEventArgs> ShowRecentInFolderHandler(MenuFlyout menu, string path) => (_, e) =>
        {
            // Marking the event handled stops the click from bubbling further up the tree.
            e.Handled = true;
            menu.Hide();
            FileManager.ShowInFolder(path);
        };

        private static EventHandler<RoutedEventArgs> TogglePinHandler(string path, bool isPinned, Button pin) => (_, e) =>
        {
            e.Handled = true;
            // isPinned is captured by the lambda, so the assignment below carries over to the next
            // click: unpinned, first click pins, second click unpins.
            var pinned = !isPinned;
            if (pinned)
                RecentFilesStore.Pin(path);
            else
                RecentFilesStore.Unpin(path);
            isPinned = pinned;
            ((Avalonia.Svg.Skia.Svg)pin.Content!).Path = pinned ? "/Assets/pin-filled.svg" : "/Assets/pin.svg";
            ToolTip.SetTip(pin, pinned ? "Unpin" : "Pin to top");
        };

        private EventHandler<RoutedEventArgs> OpenRecentHandler(MenuFlyout menu, string path) => (_, _) =>
        {
            menu.Hide();
            Open(path);
        };

        // ── Signatures menu ───────────────────────────────────────────────
        private EventHandler<RoutedEventArgs> ChooseSignaturesFolderHandler(MenuFlyout menu) => async (_, _) =>
        {
            menu.Hide();
            await ChooseSignaturesFolder();
        };

        private EventHandler<RoutedEventArgs> AddSignatureHandler(MenuFlyout menu) => (_, _) =>
        {
            menu.Hide();
            AddSignature();
        };

        private static EventHandler<RoutedEventArgs> OpenSignaturesFolderHandler(MenuFlyout menu, SignatureShelf shelf) => (_, _) =>
        {
            menu.Hide();
            FileManager.OpenFolder(shelf.Folder);
        };

        private EventHandler<RoutedEventArgs> ArmSignatureHandler(MenuFlyout menu, Signature chosen) => (_, _) =>
        {
            menu.Hide();
            View.ArmSignature(chosen.Name, chosen.Path);
        };

        /// <summary>
        /// Adding and removing the "focused" class lets styles mark the pill while it has focus.
        /// </summary>
        private static EventHandler<FocusChangedEventArgs> MarkPillFocused(Border pill) => (_, _) => pill.Classes.Add("focused");

        private static EventHandler<FocusChangedEventArgs> UnmarkPillFocused(Border pill) => (_, _) => pill.Classes.Remove("focused");

        // ── Search suggestions ────────────────────────────────────────────
        // Each call starts a new round; an answer that arrives after a newer round,
        // another view or a lost focus is dropped.
        private async void UpdateSuggestions()
        {
            // Every call, even one that closes the popup, bumps the round, so any lookup still
            // pending is discarded.
            var round = ++_suggestRound;
            var query = SearchBox.Text?.Trim() ?? string.Empty;
            // "ab" goes on to a lookup; "a", "ab cd", an empty document, an unfocused box or the
            // query already searched close the popup.
            if (query.Length < 2 || query.Contains(' ') || View.PageCount == 0 || !SearchBox.IsFocused || query == View.SearchQuery)
            {
                CloseSuggestions();
                return;
            }
            // The view is captured so a document switch during the await can be detected.
            var view = View;
            var words = await view.SuggestAsync(query);
            if (round != _suggestRound || view != View || words == null || !SearchBox.IsFocused)
                return;
            // && binds tighter than ||, so with one result "PDF" for the query "pdf" the popup
            // closes because it would offer nothing new.
            if (words.Count == 0 || words.Count == 1 && string.Equals(words[0].Word, query, StringComparison.CurrentCultureIgnoreCase))
            {
                CloseSuggestions();
                return;
            }
            SearchSuggestions.ItemsSource = words;
            // Clearing the selection means no row starts highlighted.
            SearchSuggestions.SelectedIndex = -1;
            SuggestionPopup.IsOpen = true;
        }

        /// <summary>
        /// The count is docked right and added first, so the word, as the last child, fills the
        /// remaining width and trims with an ellipsis.
        /// </summary>
        private static readonly FuncDataTemplate<object> SuggestionTemplate = new((_, _) =>
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(2, 1, 2, 1) };

            var count = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(count, Dock.Right);
            count.Bind(TextBlock.TextProperty, new Binding("Count"));
            // Resource observables keep the colours following the current theme resources.
            count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("InkMuted"));
            row.Children.Add(count);

            var word = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            word.Bind(TextBlock.TextProperty, new Binding("Word"));
            word.Bind(TextBlock.ForegroundProperty, word.GetResourceObservable("InkBody"));
            row.Children.Add(word);

            return row;
        });

        /// <summary>
        /// Lays items out in a single horizontal row.
        /// </summary>
        private static readonly FuncTemplate<Panel?> HorizontalItemsPanel =
            new(() => new StackPanel { Orientation = Orientation.Horizontal });

        /// <summary>
        /// One document's chip in the tab strip: a line along its top, its name, a dot while it has
        /// unsaved changes and a button that closes it. A press brings it forward, a middle click
        /// closes it, and its tooltip is the full path.
        /// </summary>
        private FuncDataTemplate<DocumentTab> DocTabTemplate() => new((_, _) =>
        {
            var accent = new Border();
            accent.Classes.Add("tabaccent");
            DockPanel.SetDock(accent, Dock.Top);

            var title = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 220,
                VerticalAlignment = VerticalAlignment.Center,
            };
            title.Classes.Add("doctab");
            title.Bind(TextBlock.TextProperty, new Binding(nameof(DocumentTab.Title)));

            // The dot is shown only while the tab's IsDirty binding is true.
            var unsaved = new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
            unsaved.Classes.Add("unsaved");
            unsaved.Bind(IsVisibleProperty, new Binding(nameof(DocumentTab.IsDirty)));

            var close = new Button { Content = AssetIcon("/Assets/close.svg", 10) };
            close.Classes.Add("tabclose");
            AutomationProperties.SetName(close, "Close tab");
            ToolTip.SetTip(close, "Close (Ctrl+W)");
            close.Click += OnTabCloseClicked;

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(11, 2, 5, 4),
            };
            row.Children.Add(title);
            row.Children.Add(unsaved);
            row.Children.Add(close);

            var body = new DockPanel();
            // The accent is docked to the top, and the row, as the last child, fills the rest.
            body.Children.Add(accent);
            body.Children.Add(row);

            var chip = new Border { Child = body };
            chip.Classes.Add("doctab");
            // The "current" class tracks IsCurrent, so styles can mark the active tab.
            chip.BindClass("current", new Binding(nameof(DocumentTab.IsCurrent)), null!);
            chip.Bind(ToolTip.TipProperty, new Binding(nameof(DocumentTab.Tip)));
            chip.PointerPressed += OnTabPressed;
            chip.PointerReleased += OnTabReleased;
            return chip;
        });
    }
}
