using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// A small native About window: Avalonia desktop has no about panel, and the Help pages
/// are for help, not "which version do I have". Modal to the main window so we keep the
/// single-window discipline.
/// </summary>
internal static class AboutDialog
{
    internal const string Site = "https://keen.example/";

    /// <summary>The three places a reader is pointed, in the order they read.</summary>
    internal static readonly IReadOnlyList<(string Label, string Address)> Links =
    [
        ("Website", Site),
        ("Help", "https://keen.example/help.html"),
        ("Privacy", "https://keen.example/privacy.html"),
    ];

    public static async Task Show(Window owner) => await Build().ShowDialog(owner);

    internal static Window Build()
    {
        var dialog = new Window { Title = "About Keen", Width = 520, SizeToContent = SizeToContent.Height, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.Classes.Add("dialog");

        var agreement = new Button { Content = "License agreement", Padding = new Thickness(16, 6) };
        var licenses = new Button { Content = "Third-party licenses", Padding = new Thickness(16, 6) };
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };

        agreement.Click += async (_, _) => await AgreementDialog.ShowAsync(dialog);
        licenses.Click += async (_, _) => await ThirdPartyLicensesDialog.Show(dialog);
        close.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new StackPanel { Spacing = 2, Children = {
                    new TextBlock { Text = "Keen", FontSize = 18, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Name = "VersionLine", Text = VersionLine(), Classes = { "subtle" } },
                } },
                new TextBlock { Text = "A PDF reader that also does the page work: rotate, reorder, extract, insert, split, sign and save.", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "No account, no subscription, no cloud. Documents stay on this computer.", TextWrapping = TextWrapping.Wrap, Classes = { "subtle" } },
                LinkRows(dialog),
                new TextBlock { Text = "(c) CalraRix", Classes = { "subtle" } },
                Buttons(agreement, licenses, close),
            },
        };

        return dialog;
    }

    internal static string VersionLine() => "Version " + ErrorReport.Version();

    /// <summary>The address as someone would read it: no scheme repeat, no trailing slash.</summary>
    internal static string Shown(string address) =>
        address["https://".Length..].TrimEnd('/');

    private static Grid LinkRows(Window dialog)
    {
        var grid = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10, RowSpacing = 2 };

        for (var i = 0; i < Links.Count; i++)
        {
            var (label, address) = Links[i];

            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var title = new TextBlock
            {
                Text = label,
                Classes = { "subtle" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(title);

            // A link, not a caption with a colon after it: blue, underlined, the pointing
            // hand, and reachable by the keyboard and the screen reader as one named thing.
            var link = new HyperlinkButton { Content = Shown(address), Padding = new Thickness(0), Tag = address };
            AutomationProperties.SetName(link, label + ": " + Shown(address));
            link.Click += async (_, _) =>
            {
                if (!await LinkLauncher.OpenAsync(dialog, new(address)))
                {
                    Log.Warning("About: no program to open the address with");
                }
            };
            Grid.SetRow(title, i);
            Grid.SetRow(link, i);
            Grid.SetColumn(link, 1);
            grid.Children.Add(link);
        }

        return grid;
    }

    private static Grid Buttons(Button agreement, Button licenses, Button close)
    {
        agreement.Margin = licenses.Margin = new Thickness(0, 0, 8, 8);
        close.Margin = new Thickness(0, 0, 0, 8);
        close.VerticalAlignment = VerticalAlignment.Bottom;

        // The two secondary buttons wrap over a second row at the dialog's fixed width;
        // Close stays right and level with the last row, whatever the middle does.
        var secondary = new WrapPanel { Children = { agreement, licenses } };
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 0, 0, -8) };
        Grid.SetColumn(close, 1);
        grid.Children.Add(secondary);
        grid.Children.Add(close);
        return grid;
    }
}
