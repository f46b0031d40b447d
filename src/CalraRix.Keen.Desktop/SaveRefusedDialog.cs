using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The answer to overwriting a file that changed since it was opened.
/// </summary>
public enum ChangedFileAnswer
{
    /// <summary>Leave the file on disk as it is.</summary>
    Cancel,

    /// <summary>Write this tab's version as a copy under another name.</summary>
    SaveCopy,

    /// <summary>Replace the file with this tab's version.</summary>
    Replace
}

/// <summary>
/// The dialogs that turn Keen's unconditional save refusals into questions the
/// person can answer. The file is never overwritten silently; the only losing
/// choice is the one they make knowingly.
/// </summary>
internal static class SaveRefusedDialog
{
    /// <summary>
    /// Offers to save the work as a copy under another name, rather than just
    /// refusing. Returns true when the person asked for that.
    /// </summary>
    public static async Task<bool> OfferCopy(Window owner, string fileName, SaveRefusal why)
    {
        var copy = false;
        // Only OpenElsewhere gets the other-tab wording; every other refusal falls back to the
        // read-only or permissions text.
        var open = why == SaveRefusal.OpenElsewhere;

        var dialog = new Window
        {
            Title = open ? "File open in another tab" : why == SaveRefusal.PermissionsNotKept
                ? "Could not keep this file's access" : "Read-only file",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // Save as is the default, so Enter picks the choice that leaves the file untouched.
        var saveAs = new Button { Content = "Save as…", IsDefault = true, Padding = new Thickness(16, 6) };
        // IsCancel lets Escape close the dialog without setting the flag.
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };
        // The flag is set before Close so it is already true when ShowDialog returns below.
        saveAs.Click += (_, _) => { copy = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = open
                        ? $"{fileName} is open in another tab, so Keen will not save over it."
                        : why == SaveRefusal.PermissionsNotKept
                            ? $"Saving over {fileName} would change who may read it, so Keen will not."
                            : $"{fileName} is read-only, so Keen will not save over it.",
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    Text = open
                        ? "The file and that tab are left exactly as they are. Save under another name, "
                          + "or close the other tab first and save again."
                        : "The file is left exactly as it is. Your changes can be saved as a copy under another name.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "subtle" },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, saveAs },
                },
            },
        };

        // Awaits until the dialog closes; the click handlers have run by then.
        await dialog.ShowDialog(owner);
        // Stays false when the window is closed any other way than Save as, including Escape or
        // the title bar, so only an explicit choice leads to a copy.
        return copy;
    }

    /// <summary>
    /// Asks what to do about a file that was changed underneath this tab.
    /// </summary>
    public static Task<ChangedFileAnswer> AskAboutChange(Window owner, string fileName)
        => AskWhatToDo(owner, "File changed by another program",
            $"{fileName} was changed by another program since you opened it here.",
            "Saving over it would throw those changes away. The file is left as it is. Save your version under "
            + "another name, or replace the file with it.", "Replace it");

    /// <summary>
    /// Asks what to do when the file has gone missing.
    /// </summary>
    public static Task<ChangedFileAnswer> AskAboutMissing(Window owner, string fileName)
        => AskWhatToDo(owner, "File no longer there", $"{fileName} is no longer where you opened it from.",
            "It may have been deleted or moved. Save it there again, or choose another place.", "Save it there");

    /// <summary>
    /// Shared by the changed and missing cases; only the wording and the label of the button that
    /// writes over the original place differ.
    /// </summary>
    private static async Task<ChangedFileAnswer> AskWhatToDo(
        Window owner, string title, string heading, string detail, string writeThere)
    {
        // Starts as Cancel so that closing the window without pressing a button leaves the file
        // alone.
        var answer = ChangedFileAnswer.Cancel;

        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // As in OfferCopy, Enter means Save as; the button that writes over the original place is
        // never the default, so it takes a deliberate click.
        var saveAs = new Button { Content = "Save as…", IsDefault = true, Padding = new Thickness(16, 6) };
        var write = new Button { Content = writeThere, Padding = new Thickness(16, 6) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };
        saveAs.Click += (_, _) => { answer = ChangedFileAnswer.SaveCopy; dialog.Close(); };
        // Replace is reported only from this button, which is the sole path that overwrites the
        // file.
        write.Click += (_, _) => { answer = ChangedFileAnswer.Replace; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Classes = { "subtle" } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, write, saveAs },
                }
            },
        };

        await dialog.ShowDialog(owner);
        return answer;
    }
}
