/*
 * Shows a modal window asking what to do with unsaved page edits and returns Save, Discard or
 * Cancel. Each button's click handler stores its answer in a captured local and then closes the
 * window. Ask awaits the modal and returns whatever that local holds once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The three-way prompt over unsaved page edits. Save is the default
/// button; <see cref="UnsavedChoice.Cancel"/> is Escape's answer and the
/// answer when the dialog is closed without a choice.
/// </summary>
internal static class UnsavedChangesDialog
{
    public static async Task<UnsavedChoice> Ask(Window owner, string documentName)
    {
        // Starts as Cancel so that closing the window through its frame, which runs no handler,
        // still answers Cancel.
        var choice = UnsavedChoice.Cancel;
        var dialog = new Window
        {
            Title = "Unsaved changes",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { "dialog" }
        };
        var save = new Button { Content = "Save", IsDefault = true, Padding = new Thickness(16, 6) };
        var discard = new Button { Content = "Discard", Padding = new Thickness(16, 6) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };
        // The choice is set before Close because Ask reads it as soon as the awaited ShowDialog
        // returns, and Close is what ends that wait.
        save.Click += (_, _) => { choice = UnsavedChoice.Save; dialog.Close(); };
        discard.Click += (_, _) => { choice = UnsavedChoice.Discard; dialog.Close(); };
        cancel.Click += (_, _) => { choice = UnsavedChoice.Cancel; dialog.Close(); };
        // The buttons are listed Cancel, Discard, Save in a right-aligned row, so Save, the
        // default, sits at the far right.
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = documentName + " has page edits that haven't been saved.",
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = "Discarding leaves the file on disk exactly as it is now.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "subtle" }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, discard, save }
                }
            }
        };
        // Resumes only after the dialog closes, whether through a button, Escape or the window
        // frame.
        await dialog.ShowDialog(owner);
        return choice;
    }
}
