using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Svg.Skia;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Whether dialogs draw their own header, and the styles for it.
///
/// Dialogs draw one on Linux under GNOME; elsewhere the window manager's title bar is left
/// as it is.
/// </summary>
internal static class DialogTitle
{
    private static readonly Uri StylesUri = new("avares://Keen/Styles/DialogTitle.axaml");

    /// <summary>
    /// Whether this desktop is GNOME: any of the colon-separated entries of
    /// <paramref name="currentDesktop"/> (<c>ubuntu:GNOME</c>) equal to <c>GNOME</c>, ignoring
    /// case. Deliberately not a prefix match.
    /// </summary>
    internal static bool IsGnome(string? currentDesktop)
        => currentDesktop?.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Any(d => d.Equals("GNOME", StringComparison.OrdinalIgnoreCase))
           is true;

    internal static bool Drawn => OperatingSystem.IsLinux() && IsGnome(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));

    internal static void ApplyIfDrawn(Styles styles)
    {
        if (Drawn)
        {
            Apply(styles);
        }
    }

    /// <summary>
    /// Always adds the dialog title styles; whether a dialog draws one is decided in
    /// <see cref="ApplyIfDrawn"/>.
    /// </summary>
    internal static void Apply(Styles styles)
    {
        // The styles file must exist as a resource named by StylesUri; a failed load throws here.
        styles.Add((IStyle)AvaloniaXamlLoader.Load(StylesUri, null));
    }
}

/// <summary>
/// A dialog's drawn header: its title, centred, and a button that closes the window.
/// </summary>
public sealed class DialogTitleBar: Border
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<DialogTitleBar, string>(nameof(Title));

    /// <summary>The dialog's title.</summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>The close button at the header's right end.</summary>
    internal Button CloseButton { get; }

    public DialogTitleBar()
    {
        TextBlock title = new()
        {
            // Inset clear of the close button, so the two never claim the same pixels.
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(40, 0),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        title.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
        // Not focusable, so keyboard focus stays inside the dialog's content when the button is
        // clicked.
        Button close = new() { Classes = { "dialogClose" }, Content = new Avalonia.Svg.Skia.Svg(new Uri("avares://Keen/Assets")) { Path = "/Assets/close.svg", Width = 10, Height = 10 }, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Focusable = false };
        CloseButton = close;
        ToolTip.SetTip(CloseButton, "Close");
        AutomationProperties.SetName(CloseButton, "Close");

        // Closes whatever window hosts the header; outside a Window the click does nothing.
        CloseButton.Click += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Close();

        Height = 38;
        // A null background would let presses fall through the empty parts of the header, so
        // dragging there would fail.
        Background = Brushes.Transparent; // take pointer input across its whole width

        Panel host = new();
        host.Children.Add(title);
        host.Children.Add(CloseButton);
        Child = host;
    }

    /// <summary>
    /// Dragging from the header with the left button moves the window.
    /// </summary>
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Skipped when the close button already handled the press, so a click on it never turns
        // into a move.
        if (!e.Handled && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && TopLevel.GetTopLevel(this) is Window window)
        {
            window.BeginMoveDrag(e);
            e.Handled = true;
        }
    }
}

/// <summary>
/// Resize handles for a borderless dialog: eight thin grips along its edges and corners, each
/// beginning a resize of the window (<see cref="Window.BeginResizeDrag"/>) when pressed with the
/// left button.
/// </summary>
public sealed class DialogResizeEdges: Panel
{
    /// <summary>Edge strips (top/bottom/left/right).</summary>
    private const double Side = 6;
    /// <summary>Corner grips, larger than the edge strips.</summary>
    private const double Corner = 14;

    public DialogResizeEdges()
    {
        Add(WindowEdge.North, StandardCursorType.TopSide, HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, Side);
        Add(WindowEdge.South, StandardCursorType.BottomSide, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, Side);
        Add(WindowEdge.West, StandardCursorType.LeftSide, HorizontalAlignment.Left, VerticalAlignment.Stretch, Side, double.NaN);
        Add(WindowEdge.East, StandardCursorType.RightSide, HorizontalAlignment.Right, VerticalAlignment.Stretch, Side, double.NaN);
        Add(WindowEdge.NorthWest, StandardCursorType.TopLeftCorner, HorizontalAlignment.Left, VerticalAlignment.Top, Corner, Corner);
        Add(WindowEdge.NorthEast, StandardCursorType.TopRightCorner, HorizontalAlignment.Right, VerticalAlignment.Top, Corner, Corner);
        Add(WindowEdge.SouthWest, StandardCursorType.BottomLeftCorner, HorizontalAlignment.Left, VerticalAlignment.Bottom, Corner, Corner);
        Add(WindowEdge.SouthEast, StandardCursorType.BottomRightCorner, HorizontalAlignment.Right, VerticalAlignment.Bottom, Corner, Corner);
    }

    /// <summary>The grips' edges, in the order they were added.</summary>
    internal IReadOnlyList<WindowEdge> Edges => Children.Select(c => (WindowEdge)c.Tag!).ToList();

    private void Add(WindowEdge edge, StandardCursorType cursor, HorizontalAlignment horizontal, VerticalAlignment vertical, double width, double height)
    {
        // Edges use NaN for the stretched dimension so they span the whole side; corners are added
        // last and so lie above the edge ends.
        var grip = new Border { Tag = edge, Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(cursor), HorizontalAlignment = horizontal, VerticalAlignment = vertical, Width = width, Height = height };
        grip.PointerPressed += (_, e) =>
        {
            // Only the left button resizes; other presses pass on unhandled.
            if (e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed && TopLevel.GetTopLevel(grip) is Window window)
            {
                window.BeginResizeDrag(edge, e);
                e.Handled = true;
            }
        };
        Children.Add(grip);
    }
}
