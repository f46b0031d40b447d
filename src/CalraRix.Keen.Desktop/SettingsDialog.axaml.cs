/*
 * Builds and shows the modal settings window, with every control bound to SettingsHooks. Most
 * controls write their change back the moment it happens: the checkboxes, the combo boxes and the
 * folder chooser. The note name is the exception and is stored when the window closes. Each
 * setting goes through Section, which sets its heading beside the control and its explanation.
 * Once the window is built, it is fitted to the owner's screen, its width is capped, and it is
 * shown modally; Show's task completes only when the window closes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Settings: the things you choose to set, each shown as what it is and what it does.
/// </summary>
internal static class SettingsDialog
{
    public static async Task Show(Window owner, SettingsHooks hooks)
    {
        // 880 is only the starting width, since it may be lowered further down;
        // SizeToContent.Height lets the height follow however many sections are present, so the
        // optional Drawing section needs no adjustment.
        Window dialog = new() { Title = "Settings", Width = 880, SizeToContent = SizeToContent.Height, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.Classes.Add("dialog");
        StackPanel body = new() { Margin = new Thickness(24, 20), Spacing = 16 };

        CheckBox checkSaves = new() { Content = "Check every save page by page", IsChecked = hooks.View.CheckSavesPageByPage };
        // Changes apply immediately and nothing stores them for undoing, so closing the window
        // cannot roll a change back.
        checkSaves.IsCheckedChanged += (_, _) => hooks.View.CheckSavesPageByPage = checkSaves.IsChecked == true;
        body.Children.Add(Section("Saving", checkSaves,
            explanation: "Before your file is replaced, Keen draws every page of the saved copy " +
                "and compares it with what you see. If any page differs, your file is left as " +
                "it was. A long document takes longer to save; turn this off for faster saves."));

        CheckBox continueWhere = new() { Content = "Continue where you left off", IsChecked = hooks.ContinueWhereLeftOff() };
        continueWhere.IsCheckedChanged += (_, _) => hooks.SetContinueWhereLeftOff(continueWhere.IsChecked == true);
        body.Children.Add(Section("Starting", continueWhere,
            explanation: "When Keen starts, the documents that were open when you closed it open " +
                "again, each where you left it. A document that has moved or gone since is " +
                "named, and left out."));

        // SelectedIndex comes straight from the enum value, so the item order must match
        // StartZoom's order; for example, value 1 selects "Whole page" and choosing it writes 1
        // back.
        ComboBox startZoom = new()
        {
            ItemsSource = new[] { "Page width", "Whole page", "100%" },
            SelectedIndex = (int) hooks.View.StartZoom,
            MinWidth = 160,
        };
        // The visible label is a separate TextBlock that is not linked to this control, so the
        // name is set here for screen readers.
        AutomationProperties.SetName(startZoom, "Show a new document at");
        // SelectionChanged can report index -1 when nothing is selected; the guard keeps -1 from
        // being cast into an enum value that has no matching option.
        startZoom.SelectionChanged += (_, _) => { if (startZoom.SelectedIndex >= 0) hooks.View.StartZoom = (StartZoom) startZoom.SelectedIndex; };

        ComboBox startSpread = new()
        {
            ItemsSource = new[] { "One page", "Two pages", "Two pages, cover alone" },
            SelectedIndex = (int) hooks.View.StartSpread,
            MinWidth = 160,
        };
        AutomationProperties.SetName(startSpread, "Pages side by side");
        // As with zoom, the three items must stay in PageSpread's order for the cast to pick the
        // right value.
        startSpread.SelectionChanged += (_, _) => { if (startSpread.SelectedIndex >= 0) hooks.View.StartSpread = (PageSpread) startSpread.SelectedIndex; };

        Grid opening = new() { ColumnDefinitions = new("Auto,Auto"), RowDefinitions = new("Auto,Auto"), ColumnSpacing = 10, RowSpacing = 8 };

        // The label keeps the default column 0 while the box goes into column 1 of the same row,
        // giving a two-column form.
        static void AddRow(Grid grid, int row, string label, Control box)
        {
            TextBlock text = new() { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(text);
            grid.Children.Add(box);
        }
        AddRow(opening, 0, "Show a new document at", startZoom);
        AddRow(opening, 1, "Pages side by side", startSpread);

        body.Children.Add(Section("Opening", opening, explanation:
            "For a document Keen has not opened before. One you opened before reopens where " +
            "and how you left it."));
        // The theme: the whole window's colours.
        ComboBox themes = new()
        {
            ItemsSource = new[] { "Same as the system", "Light", "Dark" },
            SelectedIndex = (int) hooks.Theme(),
            MinWidth = 160,
        };
        AutomationProperties.SetName(themes, "Theme");
        themes.SelectionChanged += (_, _) =>
        {
            // The same -1 guard applies, and the three items must follow AppTheme's order.
            if (themes.SelectedIndex >= 0) hooks.SetTheme((AppTheme) themes.SelectedIndex);
        };

        body.Children.Add(Section("Appearance", Labelled("Theme", themes), explanation: null));

        // Your name on what you mark: highlights and notes from here on carry it, so a file
        // sent away says whose they are. Empty puts no name on them.
        TextBox noteName = new() { Text = hooks.View.NoteAuthor, MaxLength = 80, Padding = new(8, 6), PlaceholderText = "No name" };
        AutomationProperties.SetName(noteName, "Your name on notes");
        body.Children.Add(Section("Your name on notes", noteName,
            explanation: "Highlights and notes you make from now on carry this name, and " +
                "anyone you send the file to sees it. Leave it empty to put no name on them."));

        // Where the pictures of your signatures live: the Sign menu offers each as a signature
        // you place by drawing.
        TextBlock folder = new()
        {
            Text = hooks.SignaturesFolder() ?? "None",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button choose = new() { Content = "Choose…", Padding = new(12, 4) };
        choose.Click += async (_, _) =>
        {
            // A null from the chooser leaves the shown folder as it was; only a chosen path
            // replaces the text, including the initial "None".
            if (await hooks.ChooseSignaturesFolder() is { } chosen) folder.Text = chosen;
        };
        // The chooser button is added first and docked right, so the folder text, as the last
        // child, fills and wraps in the remaining width.
        DockPanel folderRow = new() { LastChildFill = true };
        DockPanel.SetDock(choose, Dock.Right);
        folderRow.Children.Add(choose);
        folderRow.Children.Add(new Border { Margin = new(0, 0, 12, 0), Child = folder });
        body.Children.Add(Section("Signatures folder", folderRow, "The pictures of your signatures that the Sign menu offers. Any folder on this computer."));

        // Drawing through the graphics card, where the platform offers the choice.
        if (hooks.OffersOpenGL)
        {
            CheckBox openGL = new()
            {
                Content = "Draw with the graphics card",
                IsChecked = hooks.UseOpenGL(),
            };
            openGL.IsCheckedChanged += (_, _) => hooks.SetOpenGL(openGL.IsChecked == true);
            body.Children.Add(Section("Drawing", openGL,
                "Off uses less memory. Turn it on if pages or the window draw wrongly. Takes " +
                "effect when Keen next starts."));
        }

        // Because the button is both default and cancel, Enter and Escape each close the window,
        // just as a click does.
        Button close = new()
        {
            Content = "Close", IsDefault = true, IsCancel = true,
            Padding = new(16, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.Click += (_, _) => dialog.Close();
        Border box = new() { Child = close, Padding = new(24, 0, 24, 20) };
        DockPanel.SetDock(box, Dock.Bottom);

        // The controls fill this scroll area rather than setting it a width.
        ScrollViewer page = new()
        {
            Content = body,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        // The bottom-docked button row must come before the scroll area; DockPanel then lets the
        // scroll area fill whatever height is left above it.
        dialog.Content = new DockPanel { Children = { box, page } };

        // The name on notes is kept when the dialog closes.
        dialog.Closing += (_, _) => hooks.View.NoteAuthor = (noteName.Text ?? string.Empty).Trim();

        // Fit to the owner's screen, then cap the width: the work area is in device pixels
        // while Width is in logical pixels, so the owner's scaling converts it.
        DialogFit.ToScreen(dialog, owner);
        // ScreenFromWindow may find no screen, in which case the width is left as it is.
        Avalonia.Platform.Screen? screen = owner.Screens.ScreenFromWindow(owner);
        if (screen is not null)
            dialog.Width = Math.Min(dialog.Width, screen.WorkingArea.Width / screen.Scaling - 40);
        // Awaiting ShowDialog keeps Show pending until the window closes, so callers resume only
        // after the Closing handler has stored the note name.
        await dialog.ShowDialog(owner);
    }

    /// <summary>A heading with its control, and what that control does under it.</summary>
    private static Control Section(string title, Control body, string? explanation)
    {
        // The control comes first and any explanation goes below it; passing null, as Appearance
        // does, leaves the explanation out.
        StackPanel stack = new() { Spacing = 6 };
        stack.Children.Add(body);
        if (explanation is not null)
            stack.Children.Add(new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap, Classes = { "subtle" } });
        // The heading wraps within the fixed heading column, so a long title grows downward
        // instead of widening the grid.
        TextBlock heading = new() { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new(0, 6, 16, 0), TextWrapping = TextWrapping.Wrap };
        // A fixed 170-pixel heading column lines up every section's controls along the same edge,
        // and the star column takes the rest of the width.
        Grid grid = new() { ColumnDefinitions = new("170,*") };
        Grid.SetColumn(stack, 1);
        grid.Children.Add(heading);
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>A control with its label beside it in one row.</summary>
    private static Control Labelled(string label, Control control)
    {
        // A horizontal row keeps the label right beside the control rather than in a separate
        // heading column.
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(control);
        return row;
    }
}
