using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The one place that asks for the text of a note, new or edited.
/// </summary>
internal static class NoteDialog
{
    /// <summary>
    /// Modal; the confirm button is the default, Cancel closes with null. The text comes back
    /// trimmed, so an all-white entry is empty.
    /// </summary>
    /// <param name="about">Who wrote the note and when, shown under the heading; null shows nothing.</param>
    public static async Task<string?> Ask(
        Window owner,
        string heading,
        string text,
        string confirm,
        string? about = null)
    {
        // Stays null unless the confirm button sets it, so closing the window any other way yields
        // no text.
        string? written = null;

        // A note can run to several lines; Enter makes a new line, so the confirm button is
        // reached by Tab or the mouse.
        var box = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 240,
            Padding = new Thickness(8, 6)
        };

        var save = new Button { Content = confirm, IsDefault = true, Padding = new Thickness(16, 6) };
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

        save.Click += (_, _) =>
        {
            written = (box.Text ?? string.Empty).Trim();
            dialog.Close();
        };

        // Also reached by Escape through IsCancel; it leaves written null.
        cancel.Click += (_, _) => dialog.Close();

        AutomationProperties.SetName(box, "Note");

        var content = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        content.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.SemiBold });
        if (about is not null)
        {
            content.Children.Add(new TextBlock { Text = about, TextWrapping = TextWrapping.Wrap, Classes = { "subtle" } });
        }

        content.Children.Add(box);
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, save }
        });
        dialog.Content = content;

        // Focus cannot move into the box before the window is shown; the caret goes to the end so
        // typing adds to an existing note.
        dialog.Opened += (_, _) =>
        {
            box.Focus();
            box.CaretIndex = box.Text?.Length ?? 0;
        };

        await dialog.ShowDialog(owner);

        return written;
    }
}
