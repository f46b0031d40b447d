using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Names, with the reason, every file that was dropped or chosen and not opened — so that a drag of a dozen files cannot
/// quietly lose some of them with nothing to explain which ones went.
/// </summary>
internal static class RefusedFilesDialog
{
    /// <summary>What did not open: the name the user knows it by, and the plain-language reason.</summary>
    internal readonly record struct Refused(string Name, string Why);

    /// <summary>The headline of the dialogue.</summary>
    public static string Heading(int refused, int asked) => refused == asked
        ? $"None of the {asked} documents could be opened."
        : $"{refused} of {asked} documents could not be opened.";

    /// <summary>A reason, capitalised as the sentence it now reads as — reasons are kept lower case where they follow
    /// "could not open ", which they no longer do.</summary>
    public static string AsLine(string why) =>
        why.Length == 0 ? why : char.ToUpperInvariant(why[0]) + why[1..];

    /// <param name="refused">What did not open: the name the user knows it by, and the plain-language reason.</param>
    /// <param name="asked">How many files were being opened, of which <paramref name="refused"/> is some.</param>
    public static async Task Show(
        Window? owner, IReadOnlyList<Refused> refused, int asked)
    {
        Window dialog = new()
        {
            Title = "Some documents did not open",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        StackPanel rows = new() { Spacing = 10 };
        // Rows come in the order given, one per refused file, so two refusals with the same name
        // still show up as two entries.
        foreach ((string name, string why) in refused)
        {
            TextBlock reason = new() { Text = AsLine(why), TextWrapping = TextWrapping.Wrap };
            reason.Classes.Add("subtle");
            rows.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    reason,
                },
            });
        }

        // The dialog is both default and cancel, so Enter and Escape each close it.
        Button close = new() { Content = "Close", IsDefault = true, IsCancel = true, Padding = new(16, 6) };
        close.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = Heading(refused.Count, asked), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new ScrollViewer { MaxHeight = 320, Content = rows },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { close } },
            },
        };

        await dialog.ShowDialog(owner);
    }
}
