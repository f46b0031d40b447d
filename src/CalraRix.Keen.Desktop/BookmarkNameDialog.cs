/*
 * Shows a modal window that asks for a bookmark name and returns the trimmed entry, or null when
 * the user cancels or leaves it blank. Ask builds a text box, a Cancel button and a confirm button
 * inside a window. Only the confirm handler sets the captured local that Ask returns once the
 * window has closed.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The one place that asks for a bookmark name.
/// </summary>
internal static class BookmarkNameDialog
{
    public const int MaxLength = 200;

    /// <summary>
    /// Modal; the confirm button is the default, Cancel closes without a name.
    /// An empty or all-white entry is no name.
    /// </summary>
    public static async Task<string?> Ask(
        Window owner,
        string heading,
        string suggested,
        string confirm)
    {
        // Stays null unless confirm is clicked with some non-blank text, so Cancel or any other
        // way of closing the window gives null.
        string? named = null;

        // The suggested text is filled in, and typing is capped at MaxLength characters.
        var box = new TextBox { Text = suggested, MaxLength = MaxLength, Padding = new Thickness(8, 6) };

        var create = new Button { Content = confirm, IsDefault = true, Padding = new Thickness(16, 6) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };

        var dialog = new Window
        {
            Title = heading,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { "dialog" }
        };

        create.Click += (_, _) =>
        {
            var trimmed = (box.Text ?? string.Empty).Trim();
            // For example, "  Chapter 2 " becomes "Chapter 2", while "   " becomes null.
            named = trimmed.Length > 0 ? trimmed : null;
            dialog.Close();
        };

        cancel.Click += (_, _) => dialog.Close();

        // Gives screen readers a name for the box, since the heading text is not tied to it.
        AutomationProperties.SetName(box, "Bookmark name");

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = heading, FontWeight = FontWeight.SemiBold },
                box,
                new TextBlock
                {
                    Text = "Bookmarks are saved in the PDF, so other PDF readers show them too.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "subtle" }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, create }
                }
            }
        };

        // Selected on arrival, so typing replaces rather than appends.
        dialog.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        // Completes only after Close, so named already holds its final value when it is returned.
        await dialog.ShowDialog(owner);

        return named;
    }
}
