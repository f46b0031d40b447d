using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Asked before a link in a document takes the reader out of Keen: it shows the whole address,
/// since the text of a link can say anything.
/// </summary>
internal static class OpenAddressDialog
{
    /// <summary>
    /// Modal; true only when Open is clicked. Cancel is the default, so Enter and Escape both stay
    /// in Keen.
    /// </summary>
    public static async Task<bool> Ask(Window owner, string address)
    {
        var open = false;

        var go = new Button { Content = "Open", Padding = new Thickness(16, 6) };
        var cancel = new Button { Content = "Cancel", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };

        var dialog = new Window
        {
            Title = "Open this address?",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { "dialog" }
        };

        go.Click += (_, _) =>
        {
            open = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "This link leads out of the document to:", FontWeight = FontWeight.SemiBold },
                // Selectable, so the address can be copied instead of opened.
                new SelectableTextBlock { Text = address, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "It opens in your web browser or the program this computer uses for it.",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "subtle" }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, go }
                }
            }
        };

        await dialog.ShowDialog(owner);
        return open;
    }
}
