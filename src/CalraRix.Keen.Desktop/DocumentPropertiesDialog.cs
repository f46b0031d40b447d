/*
 * Builds a fixed-width properties window for the owner and waits until the user closes it. The
 * window shows a heading, one titled block per PropertySection and a Close button. Show builds the
 * window and stacks the sections in a vertical scroller. Section turns one section into a bold
 * title, a grid with a label and a value on each row, and an optional note. The returned task
 * completes only when the window closes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalraRix.Keen.Desktop;

/// <summary>File > Properties: one window holding a grouped list for each section the document has.</summary>
internal static class DocumentPropertiesDialog
{
    public static async Task Show(Window owner, string heading, IReadOnlyList<PropertySection> sections)
    {
        // The width stays at 580 and the height follows the content up to 720, so a long list of
        // sections scrolls instead of making the window taller.
        var dialog = new Window
        {
            Title = "Document properties",
            Width = 580,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 720,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.Classes.Add("dialog");

        // Close is both the default and the cancel button, so Enter and Escape each close the
        // window.
        var close = new Button
        {
            Content = "Close",
            IsDefault = true,
            IsCancel = true,
            Padding = new Avalonia.Thickness(16, 6),
        };
        close.Click += (_, _) => dialog.Close();

        var stack = new StackPanel { Spacing = 16, Margin = new Avalonia.Thickness(0, 0, 16, 0) };
        // An empty sections list leaves only the heading and the Close button.
        foreach (var section in sections)
            stack.Children.Add(Section(section));

        var title = new TextBlock
        {
            Text = heading,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 14),
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
            Children = { close },
        };
        // The heading and button bar are docked to the top and bottom, and the ScrollViewer is
        // added last. The DockPanel lets that last child fill the space between them, so only the
        // sections scroll.
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);

        dialog.Content = new DockPanel
        {
            Margin = new Avalonia.Thickness(20),
            Children =
            {
                title,
                buttons,
                new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
            },
        };
        DialogFit.ToScreen(dialog, owner);
        await dialog.ShowDialog(owner);
    }

    private static Control Section(PropertySection section)
    {
        // Labels sit in a 150-wide column and wrap there; values take the rest of the width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowSpacing = 6,
            ColumnSpacing = 12,
        };

        for (var i = 0; i < section.Rows.Count; i++)
        {
            var row = section.Rows[i];
            // Each row is Auto height, so a wrapped label or value makes its row taller. Row i of
            // the grid holds Rows[i].
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var label = new TextBlock { Text = row.Label, TextWrapping = TextWrapping.Wrap };
            label.Classes.Add("subtle");

            Control value;
            // A Missing row shows its value as plain subtle text that cannot be selected; every
            // other value is a SelectableTextBlock, so it can be copied.
            if (row.Missing)
            {
                var faint = new TextBlock { Text = row.Value, TextWrapping = TextWrapping.Wrap };
                faint.Classes.Add("subtle");
                value = faint;
            }
            else
            {
                value = new SelectableTextBlock { Text = row.Value, TextWrapping = TextWrapping.Wrap };
            }

            Grid.SetRow(label, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = section.Title, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(grid);
        // The note is skipped only when it is null; an empty string still adds an empty line.
        if (section.Note is not null)
        {
            var note = new TextBlock { Text = section.Note, TextWrapping = TextWrapping.Wrap };
            note.Classes.Add("subtle");
            panel.Children.Add(note);
        }
        return panel;
    }
}
