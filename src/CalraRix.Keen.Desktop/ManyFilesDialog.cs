/*
 * Asks for confirmation before a large batch of documents opens. Callers test the count with
 * NeedsAsking, then await Ask, whose modal window resolves to whether the user chose to open them
 * all.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>Asks before opening more files than is reasonable at once.</summary>
internal static class ManyFilesDialog
{
    /// <summary>More than this and it is asked.</summary>
    public const int AskAbove = 20;

    /// <summary>
    /// The test is strictly greater than: 20 documents open without asking, while 21 bring up the
    /// dialog.
    /// </summary>
    public static bool NeedsAsking(int count) => count > AskAbove;

    /// <summary>True to open them all, false to open none.</summary>
    public static async Task<bool> Ask(Window owner, int count)
    {
        // Only the Open all button sets this, so Cancel, Escape or closing the window from its
        // title bar all mean open none.
        bool open = false;

        var dialog = new Window
        {
            Title = $"Open {count} documents?",
            Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { "dialog" }
        };

        var ok = new Button { Content = "Open all", IsDefault = true, Padding = new Thickness(16, 6) };
        var no = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };
        // The flag is set before Close so it already holds true when ShowDialog returns.
        ok.Click += (_, _) => { open = true; dialog.Close(); };
        no.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = $"Keen was asked to open {count} documents at once.", TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "Each opens in a tab of its own, and so many can take a while and a lot of memory.",
                    TextWrapping = TextWrapping.Wrap, Classes = { "subtle" }
                },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                 Spacing = 8, Children = { no, ok } }
            }
        };

        // This completes only once the dialog has closed, so open holds the final choice.
        await dialog.ShowDialog(owner);
        return open;
    }
}
