/*
 * Shows a modal dialog that builds an ordered list of PDF entries and returns it when Combine is
 * clicked, or null otherwise. Buttons, Alt+arrow keys, Delete and a drag on each row's handle all
 * reorder or remove through the same shared local state (the entries collection, the list's
 * selection and the dragging entry), and each path then refreshes the buttons and summary through
 * UpdateButtons. Added files go through Open, which reads the bytes, calls Combining.TryOpen and
 * keeps asking for a password until the file opens, is refused or the user cancels. RowAt turns a
 * pointer height into a row index for dragging.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace CalraRix.Keen.Desktop;

// Choosing files to combine: an ordered list, each row grabbable by its handle to change the order, removable with its own button or the keyboard,
// with Up/Down buttons beside it for anyone working without the mouse. The order is the order the files go together, which is most of what this dialog is for.
internal static class CombineDialog
{
    // null when the dialog is closed without combining.
    public static async Task<IReadOnlyList<CombineEntry>?> Ask(Window owner, CombineEntry? openDocument)
    {
        // Set only by the Combine button, so closing any other way returns null.
        IReadOnlyList<CombineEntry>? result = null;
        // An observable collection, so Add, Move and RemoveAt show in the list without rebinding
        // ItemsSource.
        ObservableCollection<CombineEntry> entries = new();
        if (openDocument is not null)
            entries.Add(openDocument);

        Window dialog = new()
        {
            Title = "Combine files",
            Width = 560,
            Height = 480,
            MinWidth = 440,
            MinHeight = 340,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // Shared by the row handles and the list's pointer handlers; it is non-null only from a
        // left press on a handle until release or loss of capture.
        CombineEntry? dragging = null;

        ListBox list = new() { ItemsSource = entries };
        AutomationProperties.SetName(list, "Files to combine");
        // The false argument turns off recycling, so each row is built for its own entry and the
        // press handler's captured entry matches the row shown.
        list.ItemTemplate = new FuncDataTemplate<CombineEntry>((entry, _) =>
        {
            StackPanel description = new() { Spacing = 2,
                Children = { new TextBlock { Text = entry?.Name, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                             new TextBlock { Text = entry?.Details, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "subtle" } } } };
            Control handle = DragHandle();
            handle.PointerPressed += (_, e) =>
            {
                if (entry is null || !e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
                    return;
                dragging = entry;
                list.SelectedItem = entry;
                // Capture goes to the list, not the handle, so moves and the release still arrive
                // while the pointer travels over other rows; marking it handled stops the press
                // from going on to the list's own handling.
                e.Pointer.Capture(list);
                e.Handled = true;
            };
            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new(2, 4) };
            Grid.SetColumn(handle, 1);
            row.Children.Add(description);
            row.Children.Add(handle);
            return row;
        }, false);

        Button up = new() { Content = "Move up", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        Button down = new() { Content = "Move down", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        Button remove = new() { Content = "Remove", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        Button add = new() { Content = "Add files…", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        TextBlock problem = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        TextBlock note = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "subtle" } };
        Button combine = new() { Content = "Combine", IsDefault = true, Padding = new(16, 6) };
        Button cancel = new() { Content = "Cancel", IsCancel = true, Padding = new(16, 6) };

        void UpdateButtons()
        {
            int selected = list.SelectedIndex;
            up.IsEnabled = selected > 0;
            // With 3 entries and row 2 selected, 2 < 2 is false, so the last row cannot move down.
            down.IsEnabled = selected >= 0 && selected < entries.Count - 1;
            remove.IsEnabled = selected >= 0;
            // Combining needs at least two documents; fewer would have nothing to put together.
            combine.IsEnabled = entries.Count >= 2;

            // Sums pages over every entry for the summary, e.g. 3 and 12 pages give "2 documents,
            // 15 pages".
            int total = entries.Sum(e => e.Pages);
            note.Text = entries.Count < 2
                ? "Add the PDFs to combine. They are put together in the order shown."
                : $"{entries.Count} documents, {total:N0} pages, become one new document with a bookmark for each, " +
                  "in its own window, unsaved." + (entries.Any(e => e.IsProtected) ? " It is not password-protected, whatever these files are." : "");
        }

        void Move(int by)
        {
            int selected = list.SelectedIndex;
            // Refuses moves past either end, e.g. selected 0 with by -1 gives -1 and nothing
            // happens.
            if (selected < 0 || (selected + by) < 0 || (selected + by) >= entries.Count)
                return;
            entries.Move(selected, selected + by);
            list.SelectedIndex = selected + by;
            UpdateButtons();
        }

        void Remove()
        {
            int selected = list.SelectedIndex;
            if (selected < 0)
                return;
            entries.RemoveAt(selected);
            // Keeps the selection at the same position or the new last row: removing row 2 of 3
            // gives Min(2, 1) = 1, and removing the only row gives -1, clearing the selection.
            list.SelectedIndex = Math.Min(selected, entries.Count - 1);
            UpdateButtons();
        }

        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        remove.Click += (_, _) => Remove();
        list.KeyDown += (_, e) =>
        {
            // Only Alt with Up or Down moves a row, so plain arrows still change the selection;
            // the keys are marked handled so the list does not act on them too.
            if (e.KeyModifiers == KeyModifiers.Alt && (e.Key == Avalonia.Input.Key.Up || e.Key == Avalonia.Input.Key.Down))
            { Move(e.Key == Avalonia.Input.Key.Up ? -1 : 1); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.Delete)
            { Remove(); e.Handled = true; }
        };

        // Dragging a row over the others moves it there. Only while a grab is active, so the list keeps its own mouse behaviour the rest of the time.
        list.PointerMoved += (_, e) =>
        {
            if (dragging is null)
                return;
            // Looked up on every move because the dragged entry's index changes as it travels.
            int from = entries.IndexOf(dragging);
            int to = RowAt(list, entries.Count, e.GetPosition(list).Y);
            // A negative index means the dragged entry is no longer in the list.
            if (from < 0 || to == from)
                return;
            entries.Move(from, to);
            // Buttons are not refreshed mid-drag; EndDrag does it once when the drag is over.
            list.SelectedIndex = to;
        };
        // Releasing capture can also raise capture loss, so EndDrag may run twice; its null check
        // makes the second call do nothing.
        list.PointerReleased += (_, e) => { e.Pointer.Capture(null); EndDrag(); };
        list.PointerCaptureLost += (_, _) => EndDrag();
        void EndDrag()
        {
            if (dragging is null)
                return;
            dragging = null;
            UpdateButtons();
        }

        list.SelectionChanged += (_, _) => UpdateButtons();

        add.Click += async (_, _) =>
        {
            IReadOnlyList<IStorageFile> files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Add PDFs to combine",
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("PDF documents") { Patterns = new[] { "*.pdf" } } },
            });
            List<string> refused = new();
            foreach (IStorageFile file in files)
            {
                // Files without a local path are skipped without any message.
                string? path = file.TryGetLocalPath();
                if (path is null)
                    continue;
                (CombineEntry? entry, string? message) = await Open(dialog, path);
                // An entry means it opened; a message means it was refused; both null means the
                // password prompt was cancelled, which neither adds nor reports.
                if (entry is not null)
                    entries.Add(entry);
                else if (message is not null)
                    refused.Add(message);
            }
            // Replaced on each Add, so refusals from an earlier pick disappear.
            problem.Text = string.Join("\n", refused);
            problem.IsVisible = refused.Count > 0;
            // Selects the last row, which is the last file added when any opened.
            if (files.Count > 0 && entries.Count > 0)
                list.SelectedIndex = entries.Count - 1;
            UpdateButtons();
        };

        // Copies the collection so the caller gets the order as it stood at Combine.
        combine.Click += (_, _) => { result = entries.ToList(); dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();

        StackPanel side = new() { Spacing = 8, Width = 130, Children = { add, up, down, remove } };
        StackPanel below = new() { Spacing = 12, Margin = new(0, 14, 0, 0),
            Children = { problem, note,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { combine, cancel } } } };
        DockPanel layout = new() { Margin = new(20) };
        // below sits at the bottom, the buttons on the right; the list fills what remains.
        DockPanel.SetDock(below, Dock.Bottom);
        DockPanel.SetDock(side, Dock.Right);
        side.Margin = new(12, 0, 0, 0);
        layout.Children.Add(below);
        layout.Children.Add(side);
        layout.Children.Add(new Border { Classes = { "sheet" }, Child = list });

        dialog.Content = layout;
        // Sets the buttons and note for the starting list before the dialog is first shown.
        UpdateButtons();
        DialogFit.ToScreen(dialog, owner);
        await dialog.ShowDialog(owner);
        return result;
    }

    // The grab handle: a six-dot column. It drags; it is not a button.
    private static Control DragHandle()
    {
        // Three rows by two columns of 4-unit dots at a 7-unit step: columns at 0 and 7 span 11,
        // rows at 0, 7 and 14 span 18, the canvas size.
        Canvas dots = new() { Width = 11, Height = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        for (int row = 0; row < 3; row++)
        for (int column = 0; column < 2; column++)
        {
            Avalonia.Controls.Shapes.Ellipse dot = new() { Width = 4, Height = 4, Classes = { "grip" } };
            Canvas.SetLeft(dot, column * 7);
            Canvas.SetTop(dot, row * 7);
            dots.Children.Add(dot);
        }
        // The transparent background makes the whole 32 by 32 area respond to the pointer, not
        // just the dots.
        Border handle = new() { Width = 32, Height = 32, Margin = new(8, 0, 0, 0), Background = Avalonia.Media.Brushes.Transparent,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = dots };
        ToolTip.SetTip(handle, "Drag to change the order");
        return handle;
    }

    /// <summary>
    /// Returns the first realized row whose bottom lies below y; with rows 40 high from 0, y = 95
    /// passes rows 0 and 1 and gives 2. Points above the list give 0, points below all rows give
    /// the last index, and rows with no container are skipped.
    /// </summary>
    private static int RowAt(ListBox list, int count, double y)
    {
        for (int i = 0; i < count; i++)
        {
            Control? container = list.ContainerFromIndex(i);
            if (container is null)
                continue;
            Point? top = container.TranslatePoint(new Point(), list);
            if (top is { } offset && y < offset.Y + container.Bounds.Height)
                return i;
        }
        return count - 1;
    }

    // One file's entry, reading its catalogue once so the form shows how many pages it has and whether it is shielded.
    private static async Task<(CombineEntry? Entry, string? Message)> Open(Window owner, string path)
    {
        // The file name without its extension becomes the entry's name.
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        byte[] pdf;
        // A read failure becomes a refusal message naming the file instead of an exception.
        try { pdf = FileBytes.Read(path); }
        catch (Exception ex) { return (null, $"{System.IO.Path.GetFileName(path)} was not added: {ex.Message}"); }

        string? password = null;
        bool retried = false;
        while (true)
        {
            // reportProtected is false, so a file whose permissions forbid assembly is still
            // added, only marked as protected.
            switch (Combining.TryOpen(pdf, name, password, reportProtected: false, out CombineEntry? entry, out string? message))
            {
                case CombineOpen.Added:
                    return (entry, null);
                case CombineOpen.Refused:
                    return (null, $"{System.IO.Path.GetFileName(path)} was not added: {message}");
            }
            // Password-protected: ask. Cancelling leaves the list alone.
            password = await PasswordDialog.Ask(owner, System.IO.Path.GetFileName(path), retried);
            if (password is null)
                return (null, null);
            retried = true;
        }
    }
}
