/*
 * Shows a modal window that asks for a document's password and returns what was typed, or null if
 * cancelled. The Open and Cancel handlers set a captured local and then close the window, and Ask
 * reads that local once ShowDialog completes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CalraRix.Keen.Desktop;

/// <summary>
///   Asks for a document's password. The password is only used for opening and is
///   not stored.
/// </summary>
internal static class PasswordDialog
{
  /// <summary>The password typed, or null if the dialog is cancelled.</summary>
  public static async Task<string?> Ask(Window owner, string documentName, bool afterWrongAttempt)
  {
    // Stays null unless Open is clicked, so closing the window by its frame also counts as a
    // cancel.
    string? entered = null;
    var box = new TextBox { PasswordChar = '•', PlaceholderText = "Password", Padding = new Thickness(8, 6) };
    var dialog = new Window
    {
      Title = "Password required",
      Width = 420,
      SizeToContent = SizeToContent.Height,
      CanResize = false,
      ShowInTaskbar = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    dialog.Classes.Add("dialog");
    // IsDefault lets Enter in the box press Open, and IsCancel on the next button lets Escape
    // press Cancel.
    var open = new Button { Content = "Open", IsDefault = true, Padding = new Thickness(16, 6) };
    var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };
    open.Click += (_, _) =>
    {
      // An empty box gives an empty string rather than null, so callers can tell an empty attempt
      // from a cancel.
      entered = box.Text ?? string.Empty;
      dialog.Close();
    };
    cancel.Click += (_, _) =>
    {
      entered = null;
      dialog.Close();
    };

    AutomationProperties.SetName(box, "Password");
    dialog.Content = new StackPanel
    {
      Margin = new Thickness(20),
      Spacing = 14,
      Children =
      {
        new TextBlock
        {
          Text = afterWrongAttempt ? $"That password doesn't open {documentName}." : $"{documentName} is protected with a password.",
          TextWrapping = Avalonia.Media.TextWrapping.Wrap,
          FontWeight = Avalonia.Media.FontWeight.SemiBold
        },
        box,
        new TextBlock
        {
          Text = "The password is used to open the document and is not stored anywhere.",
          TextWrapping = Avalonia.Media.TextWrapping.Wrap,
          Classes = { "subtle" }
        },
        new StackPanel
        {
          Orientation = Orientation.Horizontal,
          HorizontalAlignment = HorizontalAlignment.Right,
          Spacing = 8,
          Children = { cancel, open }
        }
      }
    };
    // Focus is set once the window has opened, so typing goes straight into the box.
    dialog.Opened += (_, _) => box.Focus();
    await dialog.ShowDialog(owner);
    return entered;
  }
}
