/*
 * Builds a modal window with one row per kept copy and returns the copies the user chose to open
 * once the window closes. Each row is settled on its own: Open adds the copy to the answer, and
 * Discard removes the copy through Recovery and releases its claim if that claim is still held.
 * The window closes itself when every row is settled. Later, Escape or closing the frame ends it
 * early, and undecided copies are then left alone and not in the answer.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>The dialogue that returns last time's unsaved changes to the user, one document at a time.</summary>
internal static class RecoveryDialog
{
    /// <summary>Shows the dialogue and answers with the copies the user wants back.</summary>
    public static async Task<IReadOnlyList<Recovery.Kept>> Ask(
        Window? owner, IReadOnlyList<Recovery.Kept> left)
    {
        // Filled in click order and returned as it stands, so an early close returns only the
        // copies opened so far.
        List<Recovery.Kept> open = [];
        Window dialog = new()
        {
            Title = "Unsaved changes from last time",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        StackPanel rows = new() { Spacing = 12 };
        // Counts down once per settled row. For example, with three copies, one Open and two
        // Discards bring it to zero and close the window. With an empty list it starts at zero and
        // never closes the window on its own.
        int undecided = left.Count;
        foreach (Recovery.Kept kept in left)
        {
            Button open_button = new() { Content = "Open", Padding = new(14, 4) };
            Button discard_button = new() { Content = "Discard", Padding = new(14, 4) };
            TextBlock outcome = new() { VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
            outcome.Classes.Add("subtle");
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(open_button);
            buttons.Children.Add(discard_button);

            void Settle(string words)
            {
                // Hiding the buttons makes each row settle once, so no row can decrement undecided
                // twice.
                buttons.IsVisible = false;
                outcome.Text = words;
                outcome.IsVisible = true;
                if (--undecided == 0) dialog.Close();
            }

            open_button.Click += (_, _) =>
            {
                open.Add(kept);
                Settle("Will open");
            };
            discard_button.Click += (_, _) =>
            {
                // A claim that is no longer held is left untouched, and the row still reads as
                // discarded.
                if (kept.Claim is { Held: true } claim)
                {
                    Recovery.Remove(claim);
                    claim.Dispose();
                }
                Settle("Discarded");
            };

            // Every row has identically labelled buttons, so the document's name tells them apart
            // to assistive technology.
            AutomationProperties.SetName(open_button, "Open " + kept.DisplayName);
            AutomationProperties.SetName(discard_button, "Discard " + kept.DisplayName);

            StackPanel text = new() { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = kept.DisplayName, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            TextBlock where = new() { Text = Where(kept), TextWrapping = TextWrapping.Wrap };
            where.Classes.Add("subtle");
            text.Children.Add(where);

            DockPanel row = new();
            DockPanel.SetDock(buttons, Dock.Right);
            // Both dock right, but only one is visible at a time. The Border added last fills the
            // rest of the row.
            DockPanel.SetDock(outcome, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(outcome);
            row.Children.Add(new Border { Child = text, Margin = new(0, 0, 12, 0) });

            rows.Children.Add(new Border
            {
                Child = row,
                Padding = new(12, 10),
                CornerRadius = new(6),
                BorderThickness = new(1),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("PaperLineStrong"),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("PaperPanel"),
            });
        }

        // IsCancel lets Escape press Later, which closes without settling the remaining rows.
        Button later = new() { Content = "Later", IsCancel = true, Padding = new(16, 6), HorizontalAlignment = HorizontalAlignment.Right };
        later.Click += (_, _) => dialog.Close();
        ToolTip.SetTip(later, "Keep them, and ask again the next time Keen starts.");

        TextBlock intro = new()
        {
            Text = "Keen kept them as they were the last time you changed them. Open one to go on with it: it opens unsaved, and saving it writes to its file, as before. Discard one to throw its changes away.",
            TextWrapping = TextWrapping.Wrap,
        };
        intro.Classes.Add("subtle");

        dialog.Content = new StackPanel
        {
            Margin = new(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = Heading(left.Count), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                intro,
                new ScrollViewer { MaxHeight = 360, Content = rows },
                later,
            },
        };

        DialogFit.ToScreen(dialog, owner);
        // Resumes only after the window closes, whichever way it was closed.
        await dialog.ShowDialog(owner);
        return open;
    }

    /// <summary>
    /// Any count other than one, zero included, takes the plural wording.
    /// </summary>
    internal static string Heading(int count) => count == 1
        ? "Keen closed last time without saving the changes to one document."
        : $"Keen closed last time without saving the changes to {count} documents.";

    /// <summary>Where the document was, and when: its file, or the plain fact that it never had one.</summary>
    internal static string Where(Recovery.Kept kept)
    {
        // The time is converted to local time and formatted with the invariant culture, so month
        // names stay in English whatever the system language.
        string when = kept.When.ToLocalTime().ToString("d MMMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // A null OriginalPath marks a document that never had a file.
        return kept.OriginalPath is null
            ? $"Changed {when}. It was never saved to a file."
            : $"Changed {when}. Its file: {kept.OriginalPath}";
    }
}
