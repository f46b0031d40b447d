/*
 * Builds the document view's whole control tree in code and keeps each named part in a field for
 * the rest of the partial class. InitializeComponent creates the leaf controls first, so the
 * containers can take them in their initializers. It wires their events to handlers defined
 * elsewhere in the class. It then registers the named elements in a NameScope on the view, so they
 * can be found by name. Res, Icon and Styled are small factories it uses throughout.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The document view: a status bar with the page box, the hand tool, the zoom and screen controls and the
/// file's badges; a side rail with its pages, bookmarks, notes and results panels; the page list with the
/// large-file and form bars above it; and the presenting hint, the field edit layer and the print and save bars
/// laid over it all.
/// </summary>
public partial class PdfView : UserControl
{
    /// <summary>
    /// Each of these fields is declared with null! and only assigned in InitializeComponent, so
    /// reading one before that call runs gives null.
    /// </summary>
    private Border StatusBar = null!;
    private Border PagePill = null!;
    private TextBox PageBox = null!;
    private TextBlock PageCountText = null!;
    private Border ToolPill = null!;
    private ToggleButton HandToolToggle = null!;
    private Border ZoomPill = null!;
    private TextBox ZoomBox = null!;
    private MenuItem SpreadOneItem = null!;
    private MenuItem SpreadTwoItem = null!;
    private MenuItem SpreadCoverItem = null!;
    private Button ScreenButton = null!;
    private MenuItem FullScreenItem = null!;
    private MenuItem PresentItem = null!;
    private TextBlock PageLabel = null!;
    private Border ReadOnlyBadge = null!;
    private Border RecoveredBadge = null!;
    private Border UnlockedBadge = null!;
    private Grid RailGrid = null!;
    private Border ThumbPanel = null!;
    private Button RailPagesTab = null!;
    private Button RailBookmarksTab = null!;
    private Button RailNotesTab = null!;
    private Button RailResultsTab = null!;
    private ListBox ThumbsList = null!;
    private ListBox ResultsList = null!;
    private TreeView BookmarksTree = null!;
    private TextBlock BookmarksEmpty = null!;
    private ListBox NotesList = null!;
    private TextBlock NotesEmpty = null!;
    /// <summary>
    /// Holds DropCaret over the rail's panels; it is built with hit testing off and clipping on, so
    /// it never takes pointer input from the lists beneath it.
    /// </summary>
    private Canvas DropLayer = null!;
    private Rectangle DropCaret = null!;
    private GridSplitter RailSplitter = null!;
    private Border HeavyBar = null!;
    private Button HeavyBarClose = null!;
    private Button EditAnywayButton = null!;
    private TextBlock HeavyBarText = null!;
    private Border FormBar = null!;
    private ToggleButton HighlightFieldsToggle = null!;
    private TextBlock FormBarText = null!;
    private ListBox PagesList = null!;
    private Border PresentHint = null!;
    private Border PanOverlay = null!;
    /// <summary>
    /// Covers the whole view but is not hit-testable, so only controls placed on it later can
    /// receive input.
    /// </summary>
    private Canvas FieldEditLayer = null!;
    private Border PrintBar = null!;
    private Button PrintStopButton = null!;
    private TextBlock PrintBarText = null!;
    private Border SaveBar = null!;
    private Button SaveStopButton = null!;
    private Button SaveElsewhereButton = null!;
    private Button SaveNowButton = null!;
    private TextBlock SaveBarText = null!;

    /// <summary>A theme resource, looked up by key and followed when the theme changes.</summary>
    private static DynamicResourceExtension Res(string key) => new(key);

    /// <summary>One of the app's icons, drawn square at the given size.</summary>
    private static Avalonia.Svg.Skia.Svg Icon(string path, double size) =>
        new(new Uri("avares://Keen/PdfView.axaml")) { Path = path, Width = size, Height = size };

    /// <summary>A style for the selector, holding the setters in order.</summary>
    private static Style Styled(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        // Setters are added in the order passed; with none, the style comes back with no setters.
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// The outer Grid stacks its children in one cell, so PresentHint, PanOverlay, FieldEditLayer,
    /// PrintBar and SaveBar draw over the docked status bar and rail in that order. The rail grid's
    /// columns are 200 pixels for the side panel, Auto for the splitter and the rest for the pages.
    /// </summary>
    private void InitializeComponent()
    {
        AutomationProperties.SetName(this, "Document");
        Focusable = true;

        // The page box.
        PageBox = new TextBox
        {
            Name = "PageBox",
            [AutomationProperties.NameProperty] = "Page number",
            Classes = { "flat" },
            MinWidth = 24,
            Text = "",
            TextAlignment = TextAlignment.Right,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "Go to page: type its number and press Enter (Ctrl+G)",
        };
        PageBox.KeyDown += OnPageBoxKeyDown;
        PageBox.LostFocus += OnPageBoxLostFocus;

        PageCountText = new TextBlock
        {
            Name = "PageCountText",
            Text = "",
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = Res("InkMuted"),
            Margin = new Thickness(4, 0, 2, 0),
        };

        PagePill = new Border
        {
            Name = "PagePill",
            Classes = { "pill" },
            Padding = new Thickness(6, 2),
            IsVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { PageBox, PageCountText },
            },
        };

        // The hand tool.
        HandToolToggle = new ToggleButton
        {
            Name = "HandToolToggle",
            [AutomationProperties.NameProperty] = "Hand tool",
            Padding = new Thickness(7, 4),
            [ToolTip.TipProperty] = "Hand tool: drag to move the page (H).\nOff, a drag selects text (V).",
            Content = Icon("/Assets/hand-open.svg", Gutter),
        };
        HandToolToggle.Click += OnToggleHandTool;

        ToolPill = new Border
        {
            Name = "ToolPill",
            Classes = { "pill" },
            Padding = new Thickness(2),
            Child = HandToolToggle,
        };

        // The zoom pill.
        var zoomOut = new Button
        {
            [ToolTip.TipProperty] = "Zoom out",
            [AutomationProperties.NameProperty] = "Zoom out",
            Padding = new Thickness(7, 4),
            Content = Icon("/Assets/minus.svg", Gutter),
        };
        zoomOut.Click += OnZoomOut;

        ZoomBox = new TextBox
        {
            Name = "ZoomBox",
            [AutomationProperties.NameProperty] = "Zoom percent",
            Classes = { "flat" },
            Width = 40,
            Text = "-",
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        ZoomBox.KeyDown += OnZoomBoxKeyDown;
        ZoomBox.LostFocus += OnZoomBoxLostFocus;

        var zoomIn = new Button
        {
            [ToolTip.TipProperty] = "Zoom in",
            [AutomationProperties.NameProperty] = "Zoom in",
            Padding = new Thickness(7, 4),
            Content = Icon("/Assets/plus.svg", Gutter),
        };
        zoomIn.Click += OnZoomIn;

        var fitWidth = new MenuItem { Header = "Fit width" };
        fitWidth.Click += OnFitWidth;
        var fitPage = new MenuItem { Header = "Fit page" };
        fitPage.Click += OnFitPage;

        SpreadOneItem = new MenuItem
        {
            Name = "SpreadOneItem",
            Header = "One page",
            ToggleType = MenuItemToggleType.Radio,
            GroupName = "spread",
        };
        SpreadOneItem.Click += OnSpreadOne;
        SpreadTwoItem = new MenuItem
        {
            Name = "SpreadTwoItem",
            Header = "Two pages",
            ToggleType = MenuItemToggleType.Radio,
            GroupName = "spread",
        };
        SpreadTwoItem.Click += OnSpreadTwo;
        SpreadCoverItem = new MenuItem
        {
            Name = "SpreadCoverItem",
            Header = "Two pages, cover alone",
            ToggleType = MenuItemToggleType.Radio,
            GroupName = "spread",
        };
        SpreadCoverItem.Click += OnSpreadCover;

        MenuItem Preset(string percent)
        {
            var item = new MenuItem { Header = percent + "%", Tag = percent };
            item.Click += OnZoomPreset;
            return item;
        }

        var zoomPresets = new Button
        {
            [ToolTip.TipProperty] = "Zoom presets & fit",
            [AutomationProperties.NameProperty] = "Zoom presets",
            Padding = new Thickness(5, 4),
            Flyout = new MenuFlyout
            {
                Items =
                {
                    fitWidth,
                    fitPage,
                    new Separator(),
                    SpreadOneItem,
                    SpreadTwoItem,
                    SpreadCoverItem,
                    new Separator(),
                    Preset("50"),
                    Preset("75"),
                    Preset("100"),
                    Preset("125"),
                    Preset("150"),
                    Preset("200"),
                },
            },
            Content = Icon("/Assets/chevron-down.svg", 14),
        };

        FullScreenItem = new MenuItem
        {
            Name = "FullScreenItem",
            Header = "Full screen",
            InputGesture = Avalonia.Input.KeyGesture.Parse("F11"),
        };
        FullScreenItem.Click += OnFullScreenItem;
        PresentItem = new MenuItem
        {
            Name = "PresentItem",
            Header = "Present",
            InputGesture = Avalonia.Input.KeyGesture.Parse("F5"),
        };
        PresentItem.Click += OnPresentItem;

        var screenMenu = new MenuFlyout { Items = { FullScreenItem, PresentItem } };
        screenMenu.Opening += OnScreenMenuOpening;

        ScreenButton = new Button
        {
            Name = "ScreenButton",
            [ToolTip.TipProperty] = "Full screen (F11) and presenting (F5)",
            [AutomationProperties.NameProperty] = "Full screen and presenting",
            Padding = new Thickness(5, 4),
            Flyout = screenMenu,
            Content = Icon("/Assets/full-screen.svg", 15),
        };

        ZoomPill = new Border
        {
            Name = "ZoomPill",
            Classes = { "pill" },
            Padding = new Thickness(2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    zoomOut,
                    ZoomBox,
                    new TextBlock
                    {
                        Text = "%",
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = Res("InkMuted"),
                        Margin = new Thickness(1, 0, 4, 0),
                    },
                    zoomIn,
                    new Rectangle { Width = 1, [!Shape.FillProperty] = Res("PaperLine"), Margin = new Thickness(2, 3) },
                    zoomPresets,
                    new Rectangle { Width = 1, [!Shape.FillProperty] = Res("PaperLine"), Margin = new Thickness(2, 3) },
                    ScreenButton,
                },
            },
        };

        // The page label and the file's badges.
        PageLabel = new TextBlock
        {
            Name = "PageLabel",
            Text = "Open a PDF to begin",
            [!TextBlock.ForegroundProperty] = Res("InkMuted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ReadOnlyBadge = new Border
        {
            Name = "ReadOnlyBadge",
            Classes = { "badge" },
            IsVisible = false,
            Child = new TextBlock { Text = "Read-only" },
        };
        RecoveredBadge = new Border
        {
            Name = "RecoveredBadge",
            Classes = { "badge", "caution" },
            IsVisible = false,
            Child = new TextBlock { Text = "Recovered" },
        };
        UnlockedBadge = new Border
        {
            Name = "UnlockedBadge",
            Classes = { "badge" },
            IsVisible = false,
            Child = new TextBlock { Text = "Protected" },
        };

        StatusBar = new Border
        {
            Name = "StatusBar",
            [DockPanel.DockProperty] = Dock.Bottom,
            [!Border.BackgroundProperty] = Res("PaperBar"),
            [!Border.BorderBrushProperty] = Res("PaperLine"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 4),
            Child = new Grid
            {
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { PagePill, ToolPill, ZoomPill },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 200, 0),
                        Children = { PageLabel, ReadOnlyBadge, RecoveredBadge, UnlockedBadge },
                    },
                },
            },
        };

        // The rail's tabs.
        RailPagesTab = new Button { Name = "RailPagesTab", Classes = { "railtab", "current" }, Content = "Pages", Tag = "Pages" };
        RailPagesTab.Click += OnRailTab;
        RailBookmarksTab = new Button { Name = "RailBookmarksTab", Classes = { "railtab" }, Content = "Bookmarks", Tag = "Bookmarks", IsVisible = false };
        RailBookmarksTab.Click += OnRailTab;
        RailNotesTab = new Button { Name = "RailNotesTab", Classes = { "railtab" }, Content = "Notes", Tag = "Notes", IsVisible = false };
        RailNotesTab.Click += OnRailTab;
        RailResultsTab = new Button { Name = "RailResultsTab", Classes = { "railtab" }, Content = "Results", Tag = "Results", IsVisible = false };
        RailResultsTab.Click += OnRailTab;

        // The rail's panels.
        ThumbsList = new ListBox
        {
            Name = "ThumbsList",
            [AutomationProperties.NameProperty] = "Page thumbnails",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Multiple,
            Padding = new Thickness(8),
            Focusable = false,
            ClipToBounds = true,
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            ItemsPanel = WrapItemsPanel,
            Styles =
            {
                Styled(x => x.OfType<ListBoxItem>(),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0))),
                Styled(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Res("RowHover")),
                    new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6))),
                Styled(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Res("AccentWash")),
                    new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6))),
                Styled(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Res("AccentWashHover")),
                    new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6))),
                Styled(x => x.OfType<Border>().Class("thumb"),
                    new Setter(Border.BorderBrushProperty, Res("PaperLineStrong")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1))),
                Styled(x => x.OfType<Border>().Class("thumb").Class("current"),
                    new Setter(Border.BorderBrushProperty, Res("AccentInk")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2))),
                Styled(x => x.OfType<Border>().Class("pagetab"),
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(3)),
                    new Setter(Decorator.PaddingProperty, new Thickness(6, 1))),
                Styled(x => x.OfType<Border>().Class("pagetab").Class("current"),
                    new Setter(Border.BackgroundProperty, Res("AccentInk"))),
                Styled(x => x.OfType<TextBlock>().Class("pagenum"),
                    new Setter(TextBlock.ForegroundProperty, Res("InkMuted"))),
                Styled(x => x.OfType<TextBlock>().Class("pagenum").Class("current"),
                    new Setter(TextBlock.ForegroundProperty, Res("AccentOnInk")),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)),
            },
            ItemTemplate = new FuncDataTemplate<PageItemViewModel>((page, _) => (Control)TemplateBuilders.BuildThumbnail(null!)),
        };

        ResultsList = new ListBox
        {
            Name = "ResultsList",
            [AutomationProperties.NameProperty] = "Search results",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            IsVisible = false,
            Padding = new Thickness(4),
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            ItemTemplate = new FuncDataTemplate<SearchResultItem>((result, _) => (Control)TemplateBuilders.BuildSearchHit(null!)),
        };
        ResultsList.SelectionChanged += OnResultPicked;

        BookmarksTree = new TreeView
        {
            Name = "BookmarksTree",
            [AutomationProperties.NameProperty] = "Bookmarks",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            IsVisible = false,
            Padding = new Thickness(2, 4),
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            Styles =
            {
                Styled(x => x.OfType<TreeViewItem>(),
                    new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                    new Setter(AutomationProperties.NameProperty, new Binding("Title")),
                    new Setter(Layoutable.MinHeightProperty, 26d)),
                Styled(x => x.OfType<TreeViewItem>().Template().OfType<Border>().Name("PART_LayoutRoot"),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(AutomationProperties.NameProperty, new Binding("Title"))),
                Styled(x => x.OfType<TreeViewItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
                    new Setter(Border.BackgroundProperty, Res("RowHover"))),
                Styled(x => x.OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"),
                    new Setter(Border.BackgroundProperty, Res("AccentWash"))),
                Styled(x => x.OfType<TreeViewItem>().Class(":selected").Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
                    new Setter(Border.BackgroundProperty, Res("AccentWashHover"))),
            },
            ItemTemplate = new FuncTreeDataTemplate<BookmarkItem>(
                (bookmark, _) => BuildItemCaption(),
                bookmark => bookmark.Children),
        };
        BookmarksTree.Tapped += OnBookmarkTapped;
        BookmarksTree.KeyDown += OnBookmarkKeyDown;

        BookmarksEmpty = new TextBlock
        {
            Name = "BookmarksEmpty",
            IsVisible = false,
            Margin = new Thickness(14),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Res("InkMuted"),
            Text = "No bookmarks yet. Press Ctrl+B to add one where you are reading, or right-click a page in Pages.",
        };

        NotesList = new ListBox
        {
            Name = "NotesList",
            [AutomationProperties.NameProperty] = "Notes",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            IsVisible = false,
            Padding = new Thickness(4),
            SelectionMode = SelectionMode.Single,
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            Styles =
            {
                Styled(x => x.OfType<ListBoxItem>(),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))),
                Styled(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Res("RowHover"))),
                Styled(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Res("AccentWash"))),
                Styled(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Res("AccentWashHover"))),
            },
            ItemTemplate = new FuncDataTemplate<NoteListItem>((note, _) => BuildNote(note)),
        };
        NotesList.SelectionChanged += OnNotePicked;
        NotesList.KeyDown += OnNotesKeyDown;

        NotesEmpty = new TextBlock
        {
            Name = "NotesEmpty",
            IsVisible = false,
            Margin = new Thickness(14),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Res("InkMuted"),
            Text = "No highlights or notes yet. Select text and right-click it to highlight it, or right-click the page to add a note.",
        };

        DropCaret = new Rectangle
        {
            Name = "DropCaret",
            IsVisible = false,
            Width = 3,
            RadiusX = 1.5,
            RadiusY = 1.5,
            [!Shape.FillProperty] = Res("AccentInk"),
        };
        DropLayer = new Canvas
        {
            Name = "DropLayer",
            IsHitTestVisible = false,
            ClipToBounds = true,
            Children = { DropCaret },
        };

        ThumbPanel = new Border
        {
            Name = "ThumbPanel",
            [Grid.ColumnProperty] = 0,
            [!Border.BackgroundProperty] = Res("PaperPanel"),
            [!Border.BorderBrushProperty] = Res("PaperLine"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new Border
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        [!Border.BackgroundProperty] = Res("PaperBar"),
                        [!Border.BorderBrushProperty] = Res("PaperLine"),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Padding = new Thickness(6, 5),
                        Child = new WrapPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Children = { RailPagesTab, RailBookmarksTab, RailNotesTab, RailResultsTab },
                        },
                    },
                    new Grid
                    {
                        Children = { ThumbsList, ResultsList, BookmarksTree, BookmarksEmpty, NotesList, NotesEmpty, DropLayer },
                    },
                },
            },
        };

        RailSplitter = new GridSplitter
        {
            Name = "RailSplitter",
            [Grid.ColumnProperty] = 1,
            [AutomationProperties.NameProperty] = "Resize the side panel",
            Width = 4,
            Background = Brushes.Transparent,
            ResizeDirection = GridResizeDirection.Columns,
        };

        // The bars over the page list.
        HeavyBarClose = new Button
        {
            Name = "HeavyBarClose",
            Classes = { "plate" },
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(7, 3),
            Margin = new Thickness(6, 0, 0, 0),
            [AutomationProperties.NameProperty] = "Hide this message",
            [ToolTip.TipProperty] = "Hide this message",
            Content = "Hide",
        };
        HeavyBarClose.Click += OnHideHeavyBar;

        EditAnywayButton = new Button
        {
            Name = "EditAnywayButton",
            Classes = { "plate" },
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(9, 3),
            Content = "Edit anyway",
            [ToolTip.TipProperty] = "Open this file for editing, using as much memory as it needs, up to half of this computer's.",
        };
        EditAnywayButton.Click += OnEditAnyway;

        HeavyBarText = new TextBlock
        {
            Name = "HeavyBarText",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0),
        };

        HeavyBar = new Border
        {
            Name = "HeavyBar",
            Classes = { "formbar", "caution" },
            [DockPanel.DockProperty] = Dock.Top,
            IsVisible = false,
            Child = new DockPanel { Children = { HeavyBarClose, EditAnywayButton, HeavyBarText } },
        };

        HighlightFieldsToggle = new ToggleButton
        {
            Name = "HighlightFieldsToggle",
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(9, 3),
            [!TemplatedControl.BorderBrushProperty] = Res("PaperLineStrong"),
            Content = "Highlight fields",
            [ToolTip.TipProperty] = "Tint every field you can fill in. Only on screen: not saved, printed or exported.",
        };
        HighlightFieldsToggle.Click += OnToggleHighlightFields;

        FormBarText = new TextBlock
        {
            Name = "FormBarText",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0),
        };

        FormBar = new Border
        {
            Name = "FormBar",
            Classes = { "formbar" },
            [DockPanel.DockProperty] = Dock.Top,
            IsVisible = false,
            Child = new DockPanel { Children = { HighlightFieldsToggle, FormBarText } },
        };

        // The pages themselves.
        PagesList = new ListBox
        {
            Name = "PagesList",
            [AutomationProperties.NameProperty] = "Pages",
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Single,
            Padding = new Thickness(0, Gutter, 0, Gutter),
            Focusable = false,
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
            Styles =
            {
                Styled(x => x.OfType<ListBox>().Name("PagesList"),
                    new Setter(TemplatedControl.BackgroundProperty, Res("PaperCanvas"))),
                Styled(x => x.OfType<ListBox>().Name("PagesList").Class("presenting"),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Black)),
                Styled(x => x.OfType<ListBoxItem>(),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)),
                Styled(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)),
                Styled(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)),
            },
            DataTemplates =
            {
                new FuncDataTemplate<PageItemViewModel>((page, _) => BuildPage()),
                new FuncDataTemplate<PageRowViewModel>((row, _) => BuildPageRow(row)),
            },
        };

        RailGrid = new Grid
        {
            Name = "RailGrid",
            ColumnDefinitions =
            {
                new ColumnDefinition(200, GridUnitType.Pixel),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
            },
            Children =
            {
                ThumbPanel,
                RailSplitter,
                new DockPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Children = { HeavyBar, FormBar, PagesList },
                },
            },
        };

        // What lies over the whole view.
        PresentHint = new Border
        {
            Name = "PresentHint",
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 40),
            Padding = new Thickness(14, 8),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromUInt32(0xCC202020)),
            Child = new TextBlock { Text = "Esc to stop presenting", Foreground = Brushes.White },
        };

        PanOverlay = new Border
        {
            Name = "PanOverlay",
            Background = Brushes.Transparent,
            IsVisible = false,
        };

        FieldEditLayer = new Canvas
        {
            Name = "FieldEditLayer",
            IsHitTestVisible = false,
            ClipToBounds = true,
        };

        PrintStopButton = new Button
        {
            Name = "PrintStopButton",
            Classes = { "plate" },
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(9, 3),
            Content = "Stop",
            [AutomationProperties.NameProperty] = "Stop printing",
            [ToolTip.TipProperty] = "Stop printing. The job is taken off the printer's queue, so nothing of it prints.",
        };
        PrintStopButton.Click += OnStopPrinting;

        PrintBarText = new TextBlock
        {
            Name = "PrintBarText",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0),
            [!TextBlock.ForegroundProperty] = Res("StateInk"),
        };

        PrintBar = new Border
        {
            Name = "PrintBar",
            Classes = { "formbar" },
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 34),
            IsVisible = false,
            BoxShadow = BoxShadows.Parse("0 -2 8 0 #22000000"),
            Child = new DockPanel { Children = { PrintStopButton, PrintBarText } },
        };

        SaveStopButton = new Button
        {
            Name = "SaveStopButton",
            Classes = { "plate" },
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(9, 3),
            Content = "Stop",
            [AutomationProperties.NameProperty] = "Stop saving",
            [ToolTip.TipProperty] = "Stop the check. Nothing is saved, and your file stays as it was.",
        };
        SaveStopButton.Click += OnStopSaving;

        SaveElsewhereButton = new Button
        {
            Name = "SaveElsewhereButton",
            Classes = { "plate" },
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(9, 3),
            Margin = new Thickness(0, 0, 6, 0),
            IsVisible = false,
            Content = "Save as…",
            [AutomationProperties.NameProperty] = "Save as another file instead",
            [ToolTip.TipProperty] = "Leave your file as it is and save to another file instead, without the page check. Your file cannot be harmed that way.",
        };
        SaveElsewhereButton.Click += OnSaveElsewhere;

        SaveNowButton = new Button
        {
            Name = "SaveNowButton",
            Classes = { "plate" },
            [DockPanel.DockProperty] = Dock.Right,
            Padding = new Thickness(9, 3),
            Margin = new Thickness(0, 0, 6, 0),
            IsVisible = false,
            Content = "Save now, unchecked",
            [AutomationProperties.NameProperty] = "Save now without checking the rest",
            [ToolTip.TipProperty] = "Unsafe: stop checking and replace your file now. The pages not yet checked are not compared.",
        };
        SaveNowButton.Click += OnSaveNowUnchecked;

        SaveBarText = new TextBlock
        {
            Name = "SaveBarText",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0),
            [!TextBlock.ForegroundProperty] = Res("StateInk"),
        };

        SaveBar = new Border
        {
            Name = "SaveBar",
            Classes = { "formbar" },
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            BoxShadow = BoxShadows.Parse("0 2 8 0 #22000000"),
            Child = new DockPanel { Children = { SaveStopButton, SaveElsewhereButton, SaveNowButton, SaveBarText } },
        };

        Content = new Grid
        {
            Children =
            {
                new DockPanel { Children = { StatusBar, RailGrid } },
                PresentHint,
                PanOverlay,
                FieldEditLayer,
                PrintBar,
                SaveBar,
            },
        };

        var names = new NameScope();
        foreach (var named in new StyledElement[]
        {
            StatusBar, PagePill, PageBox, PageCountText, ToolPill, HandToolToggle, ZoomPill, ZoomBox,
            SpreadOneItem, SpreadTwoItem, SpreadCoverItem, ScreenButton, FullScreenItem, PresentItem,
            PageLabel, ReadOnlyBadge, RecoveredBadge, UnlockedBadge, RailGrid, ThumbPanel,
            RailPagesTab, RailBookmarksTab, RailNotesTab, RailResultsTab, ThumbsList, ResultsList,
            BookmarksTree, BookmarksEmpty, NotesList, NotesEmpty, DropLayer, DropCaret, RailSplitter,
            HeavyBar, HeavyBarClose, EditAnywayButton, HeavyBarText, FormBar, HighlightFieldsToggle,
            FormBarText, PagesList, PresentHint, PanOverlay, FieldEditLayer, PrintBar, PrintStopButton,
            PrintBarText, SaveBar, SaveStopButton, SaveElsewhereButton, SaveNowButton, SaveBarText,
        })
        {
            names.Register(named.Name!, named);
        }
        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
