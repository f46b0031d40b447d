/*
 * Builds the main window's whole control tree in code rather than markup: a toolbar row, a
 * document tab strip and a view host, stacked in a DockPanel. Each control a handler needs is
 * stored in a field and registered by name through Named. The window's NameScope is attached and
 * completed only after the tree is built. The small static helpers create the repeated pieces:
 * icons, dividers, toolbar buttons and search-pill buttons.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using SvgImage = Avalonia.Svg.Skia.Svg;

namespace CalraRix.Keen.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Base URI that icon and asset paths such as "/Assets/trash.svg" resolve against.
    /// </summary>
    private static readonly Uri AssetBase = new("avares://Keen/");

    /// <summary>
    /// Assigned only by InitializeComponent, so these fields are null until it runs.
    /// </summary>
    private Border ToolbarBar = null!;
    private Button AppMenuButton = null!;
    private MenuItem PrintItem = null!;
    private MenuItem ExportItem = null!;
    private MenuItem PropertiesItem = null!;
    private MenuItem ClearFormItem = null!;
    private Avalonia.Controls.SplitButton OpenSplitButton = null!;
    private Avalonia.Controls.SplitButton SaveSplitButton = null!;
    private Button UndoButton = null!;
    private Button RedoButton = null!;
    private StackPanel PageOperations = null!;
    private Button RotateLeftButton = null!;
    private Button RotateRightButton = null!;
    private Button DeleteButton = null!;
    private StackPanel DocumentOperations = null!;
    private Button ExtractButton = null!;
    private Button InsertButton = null!;
    private Button SplitButton = null!;
    private Button SignButton = null!;
    private Border SearchPill = null!;
    private SearchPillPanel SearchRow = null!;
    private TextBox SearchBox = null!;
    private TextBlock SearchCount = null!;
    private ToggleButton SearchOptionsButton = null!;
    private MenuItem MatchCaseItem = null!;
    private MenuItem WholeWordItem = null!;
    private Button SearchPrevious = null!;
    private Button SearchNext = null!;
    private Button SearchClear = null!;
    private Popup SuggestionPopup = null!;
    private ListBox SearchSuggestions = null!;
    private Border TabStripBar = null!;
    private Button RailToggle = null!;
    private Button TabListButton = null!;
    private TextBlock TabCount = null!;
    private ScrollViewer TabScroll = null!;
    private ItemsControl TabsList = null!;
    private Panel ViewHost = null!;

    /// <summary>
    /// Order matters: DockPanel stacks Top-docked children in the order they are added, and its
    /// last child, ViewHost, fills the rest. Items in the search row carry a place role that
    /// SearchPillPanel reads.
    /// </summary>
    private void InitializeComponent()
    {
        NameScope scope = new();

        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetBase, "Assets/icon.ico")));
        Title = "Keen";
        Width = 920;
        Height = 1000;
        MinWidth = 720;
        MinHeight = 480;
        BindResource(this, BackgroundProperty, "PaperCanvas");

        // Application menu.
        PrintItem = Named(scope, "PrintItem", new MenuItem
        {
            Header = "Print…",
            InputGesture = KeyGesture.Parse("Ctrl+P"),
        });
        PrintItem.Click += OnPrint;

        ExportItem = Named(scope, "ExportItem", new MenuItem
        {
            Header = "Export as image…",
            InputGesture = KeyGesture.Parse("Ctrl+E"),
        });
        ExportItem.Click += OnExportImages;

        MenuItem combineItem = new() { Header = "Combine files…" };
        combineItem.Click += OnCombine;

        PropertiesItem = Named(scope, "PropertiesItem", new MenuItem
        {
            Header = "Document properties…",
            InputGesture = KeyGesture.Parse("Ctrl+D"),
        });
        PropertiesItem.Click += OnDocumentProperties;

        ClearFormItem = Named(scope, "ClearFormItem", new MenuItem
        {
            Header = "Clear form",
            IsVisible = false,
        });
        ClearFormItem.Click += OnClearForm;

        MenuItem settingsItem = new() { Header = "Settings…" };
        settingsItem.Click += OnSettings;

        MenuItem errorReportItem = new() { Header = "Save error report…" };
        errorReportItem.Click += OnSaveErrorReport;

        MenuItem updatesItem = new() { Header = "Check for updates…" };
        updatesItem.Click += OnCheckForUpdates;

        MenuItem aboutItem = new() { Header = "About Keen" };
        aboutItem.Click += OnAbout;

        MenuFlyout appMenu = new();
        appMenu.Items.Add(PrintItem);
        appMenu.Items.Add(ExportItem);
        appMenu.Items.Add(combineItem);
        appMenu.Items.Add(new Separator());
        appMenu.Items.Add(PropertiesItem);
        appMenu.Items.Add(ClearFormItem);
        appMenu.Items.Add(new Separator());
        appMenu.Items.Add(settingsItem);
        appMenu.Items.Add(errorReportItem);
        appMenu.Items.Add(updatesItem);
        appMenu.Items.Add(aboutItem);

        AppMenuButton = Named(scope, "AppMenuButton", new Button
        {
            Padding = new Thickness(7, 5, 7, 5),
            Flyout = appMenu,
            Content = AssetIcon("/Assets/menu-dots.svg", 18),
        });
        AutomationProperties.SetName(AppMenuButton, "Menu");
        ToolTip.SetTip(AppMenuButton, "More");

        // Open and save.
        OpenSplitButton = Named(scope, "OpenSplitButton", new Avalonia.Controls.SplitButton
        {
            Padding = new Thickness(10, 5, 10, 5),
            Flyout = new MenuFlyout(),
            Content = IconLabel("/Assets/folder-open.svg", "Open"),
        });
        AutomationProperties.SetName(OpenSplitButton, "Open");
        OpenSplitButton.Click += OnOpen;
        ToolTip.SetTip(OpenSplitButton, "Open PDF");

        MenuItem saveItem = new() { Header = "Save" };
        saveItem.Click += OnSave;
        MenuItem saveAsItem = new() { Header = "Save as…" };
        saveAsItem.Click += OnSaveAs;
        MenuFlyout saveMenu = new();
        saveMenu.Items.Add(saveItem);
        saveMenu.Items.Add(saveAsItem);

        SaveSplitButton = Named(scope, "SaveSplitButton", new Avalonia.Controls.SplitButton
        {
            Padding = new Thickness(10, 5, 10, 5),
            IsEnabled = false,
            Flyout = saveMenu,
            Content = IconLabel("/Assets/save.svg", "Save"),
        });
        AutomationProperties.SetName(SaveSplitButton, "Save");
        SaveSplitButton.Click += OnSave;
        ToolTip.SetTip(SaveSplitButton, "Save (Ctrl+S)");

        // Undo and redo.
        UndoButton = Named(scope, "UndoButton",
            ToolbarButton("Undo", "Undo (Ctrl+Z)", "/Assets/undo.svg"));
        UndoButton.Click += OnUndo;

        RedoButton = Named(scope, "RedoButton",
            ToolbarButton("Redo", "Redo (Ctrl+Y)", "/Assets/redo.svg"));
        RedoButton.Click += OnRedo;

        // Page operations.
        RotateLeftButton = Named(scope, "RotateLeftButton",
            ToolbarButton("Rotate left", "Rotate left", "/Assets/rotate-left.svg"));
        RotateLeftButton.Click += OnRotateLeft;

        RotateRightButton = Named(scope, "RotateRightButton",
            ToolbarButton("Rotate right", "Rotate right", "/Assets/rotate-right.svg"));
        RotateRightButton.Click += OnRotateRight;

        DeleteButton = Named(scope, "DeleteButton",
            ToolbarButton("Delete pages", "Delete pages (Del)", "/Assets/trash.svg"));
        DeleteButton.Click += OnDeletePages;

        PageOperations = Named(scope, "PageOperations", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        });
        PageOperations.Children.Add(ToolbarDivider());
        PageOperations.Children.Add(RotateLeftButton);
        PageOperations.Children.Add(RotateRightButton);
        PageOperations.Children.Add(DeleteButton);

        // Document operations.
        ExtractButton = Named(scope, "ExtractButton",
            ToolbarButton("Extract pages", "Extract selected pages into a new document", "/Assets/extract.svg"));
        ExtractButton.Click += OnExtract;

        InsertButton = Named(scope, "InsertButton",
            ToolbarButton("Insert pages", "Insert another PDF before the selected page", "/Assets/insert.svg"));
        InsertButton.Click += OnInsertPages;

        SplitButton = Named(scope, "SplitButton",
            ToolbarButton("Split the document", "Split into two documents above the selected page", "/Assets/split.svg"));
        SplitButton.Click += OnSplit;

        DocumentOperations = Named(scope, "DocumentOperations", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        });
        DocumentOperations.Children.Add(ToolbarDivider());
        DocumentOperations.Children.Add(ExtractButton);
        DocumentOperations.Children.Add(InsertButton);
        DocumentOperations.Children.Add(SplitButton);

        // Signing.
        SignButton = Named(scope, "SignButton",
            ToolbarButton("Sign", "Sign: put a signature on a page", "/Assets/sign.svg"));
        SignButton.Flyout = new MenuFlyout();

        StackPanel toolbarActions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(toolbarActions, 0);
        toolbarActions.Children.Add(AppMenuButton);
        toolbarActions.Children.Add(ToolbarDivider());
        toolbarActions.Children.Add(OpenSplitButton);
        toolbarActions.Children.Add(SaveSplitButton);
        toolbarActions.Children.Add(ToolbarDivider());
        toolbarActions.Children.Add(UndoButton);
        toolbarActions.Children.Add(RedoButton);
        toolbarActions.Children.Add(PageOperations);
        toolbarActions.Children.Add(DocumentOperations);
        toolbarActions.Children.Add(ToolbarDivider());
        toolbarActions.Children.Add(SignButton);

        // Search.
        SvgImage searchIcon = AssetIcon("/Assets/search.svg", 14);
        searchIcon.Margin = new Thickness(0, 0, 5, 0);
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        SearchPillPanel.SetPlace(searchIcon, SearchPillPlace.Fixed);

        SearchBox = Named(scope, "SearchBox", new TextBox
        {
            BorderThickness = new Thickness(0),
            MinWidth = 48,
            MinHeight = 30,
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 0, 0, 0),
            PlaceholderText = "Search",
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        });
        SearchPillPanel.SetPlace(SearchBox, SearchPillPlace.Fill);
        AutomationProperties.SetName(SearchBox, "Search");
        SearchBox.Classes.Add("flat");
        SearchBox.KeyDown += OnSearchKeyDown;
        SearchBox.TextChanged += OnSearchTextChanged;
        SearchBox.LostFocus += OnSearchLostFocus;

        SearchCount = Named(scope, "SearchCount", new TextBlock
        {
            ClipToBounds = true,
            IsVisible = false,
            FontSize = 11,
            Margin = new Thickness(8, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        SearchPillPanel.SetPlace(SearchCount, SearchPillPlace.GivesWay);
        BindResource(SearchCount, TextBlock.ForegroundProperty, "InkMuted");

        MatchCaseItem = Named(scope, "MatchCaseItem", new MenuItem
        {
            Header = "Match case",
            ToggleType = MenuItemToggleType.CheckBox,
        });
        MatchCaseItem.Click += OnMatchCase;

        WholeWordItem = Named(scope, "WholeWordItem", new MenuItem
        {
            Header = "Whole words only",
            ToggleType = MenuItemToggleType.CheckBox,
        });
        WholeWordItem.Click += OnWholeWord;

        MenuFlyout searchOptionsMenu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        searchOptionsMenu.Items.Add(MatchCaseItem);
        searchOptionsMenu.Items.Add(WholeWordItem);

        SearchOptionsButton = Named(scope, "SearchOptionsButton", new ToggleButton
        {
            IsVisible = false,
            Padding = new Thickness(4, 1, 4, 1),
            Flyout = searchOptionsMenu,
            Content = new TextBlock
            {
                Text = "Aa",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        SearchPillPanel.SetPlace(SearchOptionsButton, SearchPillPlace.Fixed);
        AutomationProperties.SetName(SearchOptionsButton, "Search options");
        SearchOptionsButton.Click += OnSearchOptionsClick;
        ToolTip.SetTip(SearchOptionsButton, "Match case, whole words only");

        SearchPrevious = Named(scope, "SearchPrevious",
            SearchPillButton("Previous match", "Previous match (Shift+Enter)", "/Assets/chevron-up.svg", 12));
        SearchPrevious.Click += OnSearchPrevious;

        SearchNext = Named(scope, "SearchNext",
            SearchPillButton("Next match", "Next match (Enter)", "/Assets/chevron-down.svg", 12));
        SearchNext.Click += OnSearchNext;

        SearchClear = Named(scope, "SearchClear",
            SearchPillButton("Clear the search", "Clear the search (Esc)", "/Assets/close.svg", 11));
        SearchClear.Click += OnSearchClear;

        SearchRow = Named(scope, "SearchRow", new SearchPillPanel());
        SearchRow.Children.Add(searchIcon);
        SearchRow.Children.Add(SearchBox);
        SearchRow.Children.Add(SearchCount);
        SearchRow.Children.Add(SearchOptionsButton);
        SearchRow.Children.Add(SearchPrevious);
        SearchRow.Children.Add(SearchNext);
        SearchRow.Children.Add(SearchClear);

        SearchPill = Named(scope, "SearchPill", new Border
        {
            Margin = new Thickness(12, 0, 12, 0),
            Padding = new Thickness(7, 2, 7, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 360,
            MinWidth = 150,
            Child = SearchRow,
        });
        Grid.SetColumn(SearchPill, 1);
        SearchPill.Classes.Add("pill");

        // Word suggestions under the search field.
        SearchSuggestions = Named(scope, "SearchSuggestions", new ListBox
        {
            ItemTemplate = SuggestionTemplate,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MaxHeight = 240,
        });
        AutomationProperties.SetName(SearchSuggestions, "Suggested words");
        SearchSuggestions.Tapped += OnSuggestionTapped;

        Border suggestionFrame = new()
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3),
            MinWidth = 220,
            MaxWidth = 360,
            Child = SearchSuggestions,
        };
        BindResource(suggestionFrame, Border.BackgroundProperty, "MenuSurface");
        BindResource(suggestionFrame, Border.BorderBrushProperty, "MenuLine");

        SuggestionPopup = Named(scope, "SuggestionPopup", new Popup
        {
            PlacementTarget = SearchPill,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 4,
            IsLightDismissEnabled = false,
            Child = suggestionFrame,
        });
        Grid.SetColumn(SuggestionPopup, 1);

        Grid toolbarGrid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        toolbarGrid.Children.Add(toolbarActions);
        toolbarGrid.Children.Add(SearchPill);
        toolbarGrid.Children.Add(SuggestionPopup);

        ToolbarBar = Named(scope, "ToolbarBar", new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 9, 12, 9),
            Child = toolbarGrid,
        });
        DockPanel.SetDock(ToolbarBar, Dock.Top);
        BindResource(ToolbarBar, Border.BackgroundProperty, "PaperBar");
        BindResource(ToolbarBar, Border.BorderBrushProperty, "PaperLine");

        // Document tabs.
        RailToggle = Named(scope, "RailToggle", new Button
        {
            Content = AssetIcon("/Assets/sidebar.svg", 16),
        });
        DockPanel.SetDock(RailToggle, Dock.Left);
        RailToggle.Classes.Add("railtoggle");
        AutomationProperties.SetName(RailToggle, "Show or hide the side panel");
        RailToggle.Click += OnToggleRail;
        ToolTip.SetTip(RailToggle, "Show/hide pages");

        TabCount = Named(scope, "TabCount", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        });
        TabCount.Classes.Add("doctab");

        StackPanel tabListContent = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        tabListContent.Children.Add(TabCount);
        tabListContent.Children.Add(AssetIcon("/Assets/chevron-down.svg", 12));

        TabListButton = Named(scope, "TabListButton", new Button
        {
            IsVisible = false,
            Content = tabListContent,
        });
        DockPanel.SetDock(TabListButton, Dock.Right);
        TabListButton.Classes.Add("tablist");
        TabListButton.Click += OnTabListClicked;
        ToolTip.SetTip(TabListButton, "All open documents");
        AutomationProperties.SetName(TabListButton, "All open documents");

        TabsList = Named(scope, "TabsList", new ItemsControl
        {
            ItemsPanel = HorizontalItemsPanel,
            ItemTemplate = DocTabTemplate(),
        });
        AutomationProperties.SetName(TabsList, "Open documents");

        TabScroll = Named(scope, "TabScroll", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = TabsList,
        });

        DockPanel tabStrip = new();
        tabStrip.Children.Add(RailToggle);
        tabStrip.Children.Add(TabListButton);
        tabStrip.Children.Add(TabScroll);

        TabStripBar = Named(scope, "TabStripBar", new Border
        {
            Child = tabStrip,
        });
        DockPanel.SetDock(TabStripBar, Dock.Top);
        TabStripBar.Classes.Add("tabstrip");

        // Document view.
        ViewHost = Named(scope, "ViewHost", new Panel());

        DockPanel root = new();
        root.Children.Add(ToolbarBar);
        root.Children.Add(TabStripBar);
        root.Children.Add(ViewHost);
        Content = root;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Gives the element a Name and registers it under the same name in the scope, returning it so
    /// creation and naming fit in one expression.
    /// </summary>
    private static T Named<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds to the resource observable instead of reading the resource once, so the property
    /// follows later changes to the resource.
    /// </summary>
    private static void BindResource(StyledElement element, AvaloniaProperty property, string key)
    {
        element.Bind(property, element.GetResourceObservable(key));
    }

    private static SvgImage AssetIcon(string path, double size)
    {
        return new SvgImage(AssetBase)
        {
            Path = path,
            Width = size,
            Height = size,
        };
    }

    private static StackPanel IconLabel(string iconPath, string text)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        panel.Children.Add(AssetIcon(iconPath, 18));
        panel.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }

    /// <summary>
    /// One pixel wide and filled from the "PaperLine" resource, the same brush as the toolbar's
    /// bottom border.
    /// </summary>
    private static Rectangle ToolbarDivider()
    {
        Rectangle divider = new()
        {
            Width = 1,
            Margin = new Thickness(4, 2, 4, 2),
        };
        BindResource(divider, Shape.FillProperty, "PaperLine");
        return divider;
    }

    /// <summary>
    /// Every button made here starts disabled with an 18-pixel icon.
    /// </summary>
    private static Button ToolbarButton(string automationName, string tip, string iconPath)
    {
        Button button = new()
        {
            Padding = new Thickness(7, 5, 7, 5),
            IsEnabled = false,
            Content = AssetIcon(iconPath, 18),
        };
        AutomationProperties.SetName(button, automationName);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Starts hidden and marked Fixed for SearchPillPanel.
    /// </summary>
    private static Button SearchPillButton(string automationName, string tip, string iconPath, double iconSize)
    {
        Button button = new()
        {
            IsVisible = false,
            Padding = new Thickness(4, 3, 4, 3),
            Content = AssetIcon(iconPath, iconSize),
        };
        SearchPillPanel.SetPlace(button, SearchPillPlace.Fixed);
        AutomationProperties.SetName(button, automationName);
        ToolTip.SetTip(button, tip);
        return button;
    }
}
