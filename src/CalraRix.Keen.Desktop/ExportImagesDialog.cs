/*
 * Builds two modal dialogs for the image export flow. Ask collects pages, format and resolution
 * and returns an ExportRequest, or null when the window closes without Export. ConfirmReplace asks
 * before existing pictures are overwritten and returns whether to go ahead. Each one awaits
 * ShowDialog on the owner and then returns a local variable that only a button's click handler
 * sets. Group gives each section a bold title above its controls.
 */
using System;
using System.Linq;
using CalraRix.Pdf.Viewer;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace CalraRix.Keen.Desktop;

/// <summary>What Export makes, asked, before a single byte is written.</summary>
/// <remarks>
/// Pages, format and resolution, with a sentence that shows the current page's pixel size as the resolution changes.
/// </remarks>
internal static class ExportImagesDialog
{
    /// <summary>Asks what to export and how, and returns null when the writer decides against it.</summary>
    public static async Task<ExportRequest?> Ask(
        Window owner,
        int currentPage,
        int selectedCount,
        int pageCount,
        (double Width, double Height) currentSize,
        PageImageFormat format,
        int dpi)
    {
        // Stays null unless Export is clicked, so Cancel, Escape and the window's close button all
        // return null.
        ExportRequest? request = null;
        var dialog = new Window
        {
            Title = "Export as image",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // currentPage is zero-based and is shown one-based, so index 4 reads "This page (5)".
        var onePage = new RadioButton { Content = $"This page ({currentPage + 1})", GroupName = "pages", IsChecked = true };
        // Choices that would add nothing are hidden: this one for a single selected page, the next
        // one for a one-page document.
        var selected = new RadioButton { Content = $"The {selectedCount} selected pages", GroupName = "pages", IsVisible = selectedCount > 1 };
        var all = new RadioButton { Content = $"All pages ({pageCount})", GroupName = "pages", IsVisible = pageCount > 1 };
        // With a real selection, it becomes the starting choice, which unchecks the current page
        // within the shared "pages" group.
        if (selectedCount > 1)
        {
            selected.IsChecked = true;
        }

        // If format is neither Png nor Jpeg, no button starts checked, and Export then produces
        // PNG.
        var png = new RadioButton { Content = "PNG, exact, for text and drawings", GroupName = "format", IsChecked = format == PageImageFormat.Png };
        var jpeg = new RadioButton { Content = "JPEG, smaller, for photographs", GroupName = "format", IsChecked = format == PageImageFormat.Jpeg };

        // When the incoming dpi is not one of the offered resolutions, IndexOf gives -1 and the
        // list starts at the default resolution instead.
        var resolution = new ComboBox
        {
            ItemsSource = PageImages.Resolutions.Select(r => $"{r} dpi").ToList(),
            SelectedIndex = Array.IndexOf(PageImages.Resolutions, dpi) is var found && found >= 0
                ? found
                : Array.IndexOf(PageImages.Resolutions, PageImages.DefaultResolution),
            Width = 120,
        };
        var pixels = new TextBlock { Classes = { "subtle" }, VerticalAlignment = VerticalAlignment.Center };

        // Keeps the pixel-size sentence in step with the chosen resolution; it is also called once
        // below, so the text is filled in before the dialog appears.
        void Recompute()
        {
            var (width, height) = PageImages.PixelSize(currentSize.Width, currentSize.Height, Scale());
            pixels.Text = $"Page {currentPage + 1}: {width:N0} × {height:N0} pixels";
        }

        // Math.Max turns a SelectedIndex of -1 (nothing chosen) into the first resolution, so the
        // lookup cannot go out of range.
        int Scale() => PageImages.Resolutions[Math.Max(0, resolution.SelectedIndex)];

        resolution.SelectionChanged += (_, _) => Recompute();
        Recompute();

        var export = new Button { Content = "Export…", IsDefault = true, Padding = new Thickness(16, 6) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 6) };
        // The scope follows whichever page choice is checked, falling back to the current page,
        // and the format is JPEG only when its button is checked.
        export.Click += (_, _) =>
        {
            var scope = selected.IsChecked == true ? ExportScope.SelectedPages
                : all.IsChecked == true ? ExportScope.AllPages
                : ExportScope.CurrentPage;
            request = new ExportRequest(scope, jpeg.IsChecked == true ? PageImageFormat.Jpeg : PageImageFormat.Png, Scale());
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        // Gives the combo box an accessible name, since the "Resolution" heading that Group adds
        // is a separate TextBlock.
        AutomationProperties.SetName(resolution, "Resolution");

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                Group("Pages", onePage, selected, all),
                Group("Format", png, jpeg),
                Group("Resolution", new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children = { resolution, pixels },
                }),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { export, cancel },
                },
            },
        };

        // Nothing is returned until the window closes, which is when any click handler has already
        // run.
        await dialog.ShowDialog(owner);
        return request;
    }

    /// <summary>
    /// Stacks a semibold title above the given controls, in the order they were passed.
    /// </summary>
    private static Control Group(string title, params Control[] children)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold });
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>Asked before pictures would be put over ones that are already there.</summary>
    public static async Task<bool> ConfirmReplace(Window owner, IReadOnlyList<string> existing, string folder)
    {
        var replace = false;
        var dialog = new Window
        {
            Title = "Replace pictures?",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // Expects at least one name, since existing[0] is read in both branches. With three names
        // and folder C:\Out it reads: 3 of these pictures are already in Out, "p1.png" among them.
        var what = existing.Count == 1
            ? $"\"{existing[0]}\" is already in {System.IO.Path.GetFileName(folder)}."
            : $"{existing.Count} of these pictures are already in {System.IO.Path.GetFileName(folder)}, \"{existing[0]}\" among them.";

        var overwrite = new Button { Content = "Replace", Padding = new Thickness(16, 6) };
        // Cancel is both the default and the cancel button, so Enter and Escape both decline, and
        // replacing takes a deliberate click.
        var cancel = new Button { Content = "Cancel", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };
        overwrite.Click += (_, _) => { replace = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = what, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Replacing them overwrites them with the new pictures.", TextWrapping = TextWrapping.Wrap, Classes = { "subtle" } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { overwrite, cancel },
                },
            },
        };

        // replace becomes true only through the Replace button's handler.
        await dialog.ShowDialog(owner);
        return replace;
    }
}
