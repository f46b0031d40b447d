/*
 * Builds Keen's print dialog in code and shows it modally over the owner window. The Print
 * button's handler reads the page choice, checks a typed range with PageRange.Parse, and stores a
 * PrintRequest in the captured local picked before closing the window. Ask awaits ShowDialog and
 * then returns that local, so any way of closing without a valid Print yields null. Labelled puts
 * a subtle caption above each control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>The printer, copies and pages the person chose; null pages means all of them.</summary>
internal sealed record PrintRequest(string Printer, int Copies, IReadOnlyList<int>? Pages);

/// <summary>
/// Keen's own print dialog for Linux: printer, copies, and which pages. Each page is fitted to
/// the paper; paper size and two-sided printing are left to the printer's own settings.
/// </summary>
internal static class LinuxPrintDialog
{
    /// <summary>The most copies one request may ask for.</summary>
    public const int MaxCopies = 999;

    /// <summary>Asks for a printer, copies, and which pages (or the current one), and yields what
    /// was chosen, or null when the dialog was closed without printing.</summary>
    public static async Task<PrintRequest?> Ask(
        Window owner,
        IReadOnlyList<CupsPrinter> printers,
        int pageCount,
        int currentPage)
    {
        // The items are built in the same order as printers, so SelectedIndex maps straight back
        // to a printer by position; the first printer starts selected even if another is the
        // default.
        var printer = new ComboBox
        {
            ItemsSource = printers.Select(p => p.IsDefault ? p.Name + " (default)" : p.Name).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // FormatString "0" shows whole numbers only, and the value is clamped again when the
        // request is built.
        var copies = new NumericUpDown
        {
            Minimum = 1,
            Maximum = MaxCopies,
            Value = 1,
            Increment = 1,
            FormatString = "0",
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var all = new RadioButton { Content = $"All pages ({pageCount})", GroupName = "pages", IsChecked = true };
        // currentPage is zero-based and is shown plus one, so 0 reads "Current page (1)"; the
        // request carries it as given.
        var current = new RadioButton { Content = $"Current page ({currentPage + 1})", GroupName = "pages" };
        var pages = new RadioButton { Content = "Pages:", GroupName = "pages", VerticalAlignment = VerticalAlignment.Center };
        var range = new TextBox { PlaceholderText = "1-3, 7", Width = 200, Padding = new Thickness(8, 6) };
        // Clicking into the range box selects "Pages:", so typing a range counts as choosing it.
        range.GotFocus += (_, _) => pages.IsChecked = true;
        // Hidden until a typed range is rejected.
        var problem = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        problem.Classes.Add("subtle");

        var print = new Button { Content = "Print", IsDefault = true, Padding = new Thickness(16, 6) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };

        // Set only by a successful Print click, so Cancel, Escape or closing the window leaves it
        // null.
        PrintRequest? picked = null;
        var dialog = new Window
        {
            Title = "Print",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        print.Click += (_, _) =>
        {
            // Stays null when "All pages" is checked, which PrintRequest reads as every page.
            IReadOnlyList<int>? chosen = null;
            if (current.IsChecked == true) chosen = new[] { currentPage };
            else if (pages.IsChecked == true)
            {
                chosen = PageRange.Parse(range.Text, pageCount, out var why);
                // A rejected range keeps the dialog open, shows Parse's reason and puts focus back
                // in the box.
                if (chosen is null)
                {
                    problem.Text = why;
                    problem.IsVisible = true;
                    range.Focus();
                    return;
                }
            }
            // Math.Max turns a SelectedIndex of -1 into the first printer; an empty copies box
            // reads as null and becomes 1, and a value such as 1500 is clamped to 999.
            picked = new PrintRequest(
                printers[Math.Max(printer.SelectedIndex, 0)].Name,
                (int)Math.Clamp(copies.Value ?? 1, 1, MaxCopies),
                chosen);
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();

        AutomationProperties.SetName(printer, "Printer");
        AutomationProperties.SetName(copies, "Copies");
        AutomationProperties.SetName(range, "Pages to print");

        var note = new TextBlock
        {
            Text = "Each page is fitted to the paper. Paper size and two-sided printing are "
                 + "set in the printer's own settings.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        note.Classes.Add("subtle");

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "Print", FontWeight = FontWeight.SemiBold },
                Labelled("Printer", printer),
                Labelled("Copies", copies),
                Labelled("Pages", new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        all,
                        current,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { pages, range } }
                    }
                }),
                problem,
                note,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancel, print }
                }
            }
        };

        // Print takes focus on opening, so pressing Enter prints with the defaults.
        dialog.Opened += (_, _) => print.Focus();
        await dialog.ShowDialog(owner);
        return picked;
    }

    /// <summary>
    /// Wraps a control in a vertical stack under a subtle caption, spaced 4 apart.
    /// </summary>
    private static Control Labelled(string label, Control control)
    {
        var caption = new TextBlock { Text = label };
        caption.Classes.Add("subtle");
        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                caption,
                control
            }
        };
    }
}
