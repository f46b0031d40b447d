using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The Help → Check for updates dialog. The request runs inside the dialog, after it has opened,
/// rather than before it is shown, so a slow or unreachable update feed never keeps the window
/// from appearing.
/// </summary>
internal static class UpdateCheckDialog
{
    public const string Checking = "Checking for updates…";
    public const string UpToDate = "Keen is up to date.";
    public const string Available = "A newer version of Keen is available.";
    public const string Failed =
        "Couldn't check for updates. Please check your connection, or visit the website.";

    /// <summary>
    /// Shown in the dialog, where the user chose to check.
    /// </summary>
    public const string PrivacyNote =
        "Checking for updates sends no documents, file names, passwords or usage data. It makes a "
        + "standard request for update information, so the server receives ordinary connection data.";

    /// <summary>
    /// The check is disposed only after the dialog closes, because the request may still be running
    /// on it until then.
    /// </summary>
    public static async Task Show(Window owner)
    {
        using UpdateCheck check = UpdateCheck.ForThisComputer();
        await Build(check.RunAsync).ShowDialog(owner);
    }

    internal static Window Build(Func<CancellationToken, Task<UpdateCheckResult>> run)
    {
        Window dialog = new() { Title = "Check for updates", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.Classes.Add("dialog");

        TextBlock result = new() { Name = "Result", Text = Checking, TextWrapping = TextWrapping.Wrap };
        TextBlock detail = new() { Name = "Detail", IsVisible = false };
        detail.Classes.Add("subtle");
        Button download = new() { Content = "Open download page", IsVisible = false, Padding = new Thickness(16, 6) };
        Button notes = new() { Content = "Release notes", IsVisible = false, Padding = new Thickness(16, 6) };
        Button website = new() { Content = "Open website", IsVisible = false, Padding = new Thickness(16, 6) };
        Button close = new() { Content = "Close", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };

        string? downloadUrl = null;
        string? notesUrl = null;
        // The handlers read the captured addresses when clicked, so they pick up what the result
        // set later.
        download.Click += async (_, _) => await Open(dialog, downloadUrl);
        notes.Click += async (_, _) => await Open(dialog, notesUrl);
        website.Click += async (_, _) => await Open(dialog, AboutDialog.Site);
        close.Click += (_, _) => dialog.Close();

        CancellationTokenSource stop = new();
        // Closing cancels a request still in flight; the result handler then sees the cancellation
        // and leaves the closed window's controls alone.
        dialog.Closed += (_, _) => stop.Cancel();
        dialog.Opened += async (_, _) =>
        {
            UpdateCheckResult outcome;
            try
            {
                // Runs after the window is shown, so the checking text is visible while the
                // request is slow.
                outcome = await run(stop.Token);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Update check failed unexpectedly");
                // A throwing check is treated like a failed one, so the dialog always leaves the
                // checking state.
                outcome = UpdateCheckResult.Failed(ErrorReport.Version());
            }

            Log.Information("Update check: {Status}", outcome.Status);
            // Logged even when closed early, but the controls of a closed dialog are not updated.
            if (stop.IsCancellationRequested) return;

            switch (outcome.Status)
            {
                case UpdateCheckStatus.UpToDate:
                    result.Text = UpToDate;
                    break;
                case UpdateCheckStatus.UpdateAvailable:
                    result.Text = Available;
                    detail.Text = $"Version {outcome.LatestVersion} is available.";
                    detail.IsVisible = true;
                    downloadUrl = outcome.DownloadUrl;
                    notesUrl = outcome.ReleaseNotesUrl;
                    // Each link appears only when the feed gave its address, so no button opens
                    // nothing.
                    download.IsVisible = downloadUrl is not null;
                    notes.IsVisible = notesUrl is not null;
                    // Without a download address the website is the fallback, so there is always
                    // somewhere to go.
                    website.IsVisible = downloadUrl is null;
                    break;
                default:
                    result.Text = Failed;
                    website.IsVisible = true;
                    break;
            }
        };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = "Check for updates", FontSize = 18, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = "You have Keen " + ErrorReport.Version() + ".", Classes = { "subtle" } },
                    },
                },
                new StackPanel { Spacing = 6, Children = { result, detail } },
                new TextBlock { Text = PrivacyNote, TextWrapping = TextWrapping.Wrap, FontSize = 12, Classes = { "subtle" } },
                Buttons(new[] { download, notes, website }, close),
            },
        };
        return dialog;
    }

    private static async Task Open(Window owner, string? address)
    {
        // Only an https address is opened; a missing or other address is silently ignored and not
        // logged as a failure.
        bool failed = UpdateCheck.TryHttps(address, out Uri? uri) && !await LinkLauncher.OpenAsync(owner, uri!);

        // A link that will not open is not worth interrupting the user: the message above it
        // already names the website, so there is nothing the reader is waiting for.
        if (failed) Log.Warning("Update dialog: no program to open the address with");
    }

    /// <summary>
    /// Links on the left, closing on the right — a common dialog arrangement. The links flow onto
    /// further rows when the dialog is narrowed, so translated wording or a larger text size cannot
    /// push a button off the edge; the close button keeps a fixed place, to its right.
    /// </summary>
    private static Grid Buttons(Button[] left, Button close)
    {
        // Bottom and right margins space the wrapped rows; the grid's negative bottom margin
        // cancels the last row's 8.
        foreach (Button button in left) button.Margin = new Thickness(0, 0, 8, 8);
        close.Margin = new Thickness(0, 0, 0, 8);
        // Keeps Close level with the last row of links when they wrap onto several rows.
        close.VerticalAlignment = VerticalAlignment.Bottom;

        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, -8),
        };
        WrapPanel links = new();
        links.Children.AddRange(left);
        Grid.SetColumn(close, 1);
        row.Children.Add(links);
        row.Children.Add(close);
        return row;
    }
}
