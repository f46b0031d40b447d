/*
 * Shows an error window for an exception, with a fixed message and a line saying whether the error
 * was logged. The redacted exception text sits behind a Details expander, next to buttons to save
 * an error report or close. With an owner the window is modal over it. Without one it opens on its
 * own and appears in the taskbar, but the returned task still completes only when the window is
 * closed.
 */
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>Tells the user that something went wrong, shows the details, and offers to save an error report.</summary>
internal static class ErrorDialog
{
    public static async Task Show(Window? owner, Exception ex)
    {
        // Whether there is an owner decides two things: centring on the owner or on the screen,
        // and whether the window appears in the taskbar.
        var dialog = new Window
        {
            Title = "Something went wrong",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = owner is null,
            WindowStartupLocation =
                owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // This line starts hidden and appears only once a save attempt returns a message.
        var said = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };
        said.Classes.Add("subtle");
        var save = new Button { Content = "Save error report…", Padding = new Thickness(16, 6) };
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };
        close.Click += (_, _) => dialog.Close();
        // SaveAsync returns null when the picker is cancelled or gives no local path, and then
        // nothing changes. Otherwise its text, whether it reports success or failure, replaces any
        // earlier message, so saving again overwrites it.
        save.Click += async (_, _) =>
        {
            var path = await ErrorReport.SaveAsync(dialog);
            if (path is not null)
            {
                said.Text = path;
                said.IsVisible = true;
            }
        };

        // The second paragraph is chosen once, while the dialog is built, by whether
        // LoggingSetup.LogsDirectory is null. The details show ex.ToString() after
        // LogPrivacy.Redact, in a scroller capped at 220 high.
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = "Keen ran into an unexpected error, and what you were doing may not have finished.",
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    Text =
                        LoggingSetup.LogsDirectory is null
                            ? "Your files are as you last saved them. Keen has no folder for logs, so the error was not written down; the details below are all there is."
                            : "Your files are as you last saved them. The error has been written to Keen's log, and an error report collects it for you to send if you want to.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "subtle" },
                },
                new Expander
                {
                    Header = "Details",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = new ScrollViewer
                    {
                        MaxHeight = 220,
                        Content = new SelectableTextBlock
                        {
                            Text = LogPrivacy.Redact(ex.ToString()),
                            TextWrapping = TextWrapping.Wrap,
                            FontFamily = new FontFamily("monospace"),
                            FontSize = 11,
                        },
                    },
                },
                said,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { save, close },
                },
            },
        };

        // With an owner, ShowDialog keeps input away from the owner until the dialog closes.
        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
            return;
        }

        // No parent window to be modal over: show it on its own and wait until it is closed.
        var shut = new TaskCompletionSource();
        // TrySetResult does not throw if Closed is raised more than once.
        dialog.Closed += (_, _) => shut.TrySetResult();
        dialog.Show();
        // Awaiting here makes the ownerless path wait for the close, like the modal path does.
        await shut.Task;
    }
}
