using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The third-party license notices. The notice text ships next to the app
/// (`THIRD-PARTY-NOTICES.txt`); this dialog is the in-app reader.
/// </summary>
public static class ThirdPartyLicensesDialog
{
    /// <summary>The notice file that ships next to Keen.</summary>
    public const string NoticesFileName = "THIRD-PARTY-NOTICES.txt";

    /// <summary>
    /// Shows the notices; Copy all puts the whole text on the clipboard.
    /// </summary>
    public static async Task Show(Window owner)
    {
        var dialog = new Window
        {
            Title = "Third-party licenses",
            Width = 780,
            Height = 560,
            CanResize = true,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { "dialog" }
        };
        // Read never throws: a missing or unreadable file gives a pointer line instead, so the
        // dialog always has text to show and to copy.
        var notice = Read(AppContext.BaseDirectory);

        var (root, lines, copyAll, close) = BuildBody(notice);
        copyAll.Click += async (_, _) =>
        {
            // The clipboard hangs off the dialog's top level; a host without one leaves Copy all
            // doing nothing rather than failing.
            var clipboard = TopLevel.GetTopLevel(dialog)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            try
            {
                // The whole notice goes on the clipboard as read, not the split lines, so the line
                // breaks copy back exactly as shipped.
                await clipboard.SetTextAsync(notice);
            }
            catch (Exception)
            {
                // No usable clipboard on this host; nothing to copy to.
            }
        };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = root;
        // Fit to the screen before showing, so the fixed 780 by 560 size is settled on a small
        // display before the window appears.
        DialogFit.ToScreen(dialog, owner);
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// The parts the dialog shows, kept together so a test builds the real thing. The header
    /// note wraps; the notice itself stays wide, so it sits in a scroll viewer with no wrapping
    /// (the copyrights and urls must not break); Copy all and Close sit at the bottom right.
    /// </summary>
    public static Body BuildBody(string notice)
    {
        // The notices have long lines (URLs, full licence names) that must not
        // wrap. One `SelectableTextBlock` per line inside a virtualizing panel
        // keeps a long notice cheap: only the lines in view are built.
        var lines = new ItemsControl
        {
            ItemsSource = notice.Split('\n'),
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel>(() => new VirtualizingStackPanel()),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>(
                (line, _) =>
                {
                    // Not a tab stop, so Tab moves past the notice lines to the buttons instead of
                    // stepping through every line.
                    var block = new SelectableTextBlock { Text = line, Classes = { "mono" }, IsTabStop = false };

                    // A blank line has no reader value;
                    // keep the automation tree to the text lines.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        // Blank lines come from empty entries of the split on '\n'; they stay in
                        // the list so the spacing between notices keeps showing.
                        block.Focusable = false;
                        AutomationProperties.SetAccessibilityView(block, AccessibilityView.Raw);
                    }

                    return block;
                },
                true)
        };
        // The list and its scroll viewer carry the same name, so a screen reader announces the
        // notice the same way whichever one gets focus.
        AutomationProperties.SetName(lines, "Third-party notices");
        var scroll = new ScrollViewer
        {
            Content = lines,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Padding = new Thickness(10, 8),
            Focusable = true
        };
        // The scroll viewer takes focus, so the keyboard can still scroll the notice even though
        // the lines themselves are not tab stops.
        AutomationProperties.SetName(scroll, "Third-party notices");
        var copyAll = new Button { Content = "Copy all", Padding = new Thickness(16, 6) };
        // Close is both default and cancel, so Enter and Escape each dismiss the reader.
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };

        var note = new TextBlock
        {
            Text = "Keen includes the open-source components listed below. The same notice ships as "
                   + $"{NoticesFileName}, in the folder Keen is installed in.",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "subtle" },
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(note, Dock.Top);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { copyAll, close }
        };
        DockPanel.SetDock(buttons, Dock.Bottom);

        var root = new DockPanel { Margin = new Thickness(20) };
        root.Children.Add(note);
        root.Children.Add(buttons);
        // The last child of a dock panel fills the space left, so the notice must be added after
        // the note and buttons dock to the top and bottom.
        root.Children.Add(new Border { Classes = { "sheet" }, Child = scroll });

        return new Body(root, lines, copyAll, close);
    }

    /// <summary>The parts the dialog shows: the root, the notice lines, and Copy all / Close.</summary>
    public sealed record Body(Control Root, ItemsControl Lines, Button CopyAll, Button Close);

    /// <summary>
    /// The notices to show: the file shipped next to the app, or - when the
    /// file is not there - a line pointing at where it is.
    /// </summary>
    public static string Read(string baseDirectory)
    {
        // Path building and file access can both throw on a bad base directory or a locked file;
        // either one falls back to the pointer line.
        try
        {
            var path = Path.Combine(baseDirectory, NoticesFileName);
            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }
        }
        catch (Exception)
        {
            // Fall through to the pointer line.
        }

        return "The third-party license notices are in the file " + NoticesFileName +
            ", in the folder Keen is installed in.";
    }
}
