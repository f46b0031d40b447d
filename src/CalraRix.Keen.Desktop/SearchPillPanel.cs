using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Where a thing on the search line may take room from.
/// </summary>
public enum SearchPillPlace
{
    /// <summary>Keeps its place in the order it was written, always.</summary>
    Fixed,

    /// <summary>Gets out of the way first, so the words can keep their room.</summary>
    GivesWay,

    /// <summary>Takes what room is left — the words.</summary>
    Fill,
}

/// <summary>
/// Lays out the floating search line, like a flex row: its children sit in
/// the order they were written, and the one marked <see cref="SearchPillPlace.Fill"/>
/// takes whatever room is left.
///
/// When the room left for the words would drop below
/// <see cref="FillComfort"/>, the <see cref="SearchPillPlace.GivesWay"/> things
/// step back to make room. Items are placed where written, which is also what
/// makes right-to-left right.
/// </summary>
public sealed class SearchPillPanel : Panel
{
    /// <summary>Where a direct child may take room from.</summary>
    public static readonly AttachedProperty<SearchPillPlace> PlaceProperty =
        AvaloniaProperty.RegisterAttached<SearchPillPanel, Control, SearchPillPlace>(
            "Place", SearchPillPlace.Fixed);

    public static SearchPillPlace GetPlace(Control control) => control.GetValue(PlaceProperty);

    public static void SetPlace(Control control, SearchPillPlace value) => control.SetValue(PlaceProperty, value);

    static SearchPillPanel()
    {
        // Changing a child's Place makes this panel measure again, since the split of room depends
        // on it.
        AffectsParentMeasure<SearchPillPanel>(PlaceProperty);
    }

    /// <summary>Whether the things that give way have stepped back.</summary>
    internal bool GivingWay { get; private set; }

    /// <summary>When the room left for the words would fall below this, the
    /// things that give way step back.</summary>
    public double FillComfort { get; set; } = 90;

    protected override Size MeasureOverride(Size availableSize)
    {
        var total = 0.0;
        var height = 0.0;
        foreach (var child in Children)
        {
            // Measure unbounded so a Fill child's desired width is its content's,
            // not whatever infinity would make it claim.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            if (child.IsVisible)
            {
                total += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }
        }

        // Under an unbounded width the panel asks for the sum of its children; otherwise it never
        // asks for more than it was offered.
        return new Size(double.IsInfinity(availableSize.Width) ? total : Math.Min(total, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(c => c.IsVisible).ToList();
        var fixedWidth = children.Where(c => GetPlace(c) == SearchPillPlace.Fixed)
            .Sum(c => c.DesiredSize.Width);
        var givesWayWidth = children.Where(c => GetPlace(c) == SearchPillPlace.GivesWay)
            .Sum(c => c.DesiredSize.Width);
        // Clamped at zero so Fixed children wider than the panel cannot make the remaining room
        // negative.
        var afterFixed = Math.Max(0, finalSize.Width - fixedWidth);

        // Stepping back happens only when the words' room would otherwise fall
        // below the comfortable width.
        GivingWay = givesWayWidth > 0 && afterFixed - givesWayWidth < FillComfort;

        // Fill is given exactly the leftover room, not its desired width, so it may end up
        // narrower or wider than it measured.
        var givesWayBudget = GivingWay ? afterFixed : afterFixed - givesWayWidth;
        var x = 0.0;
        foreach (var child in children)
        {
            var width = GetPlace(child) switch
            {
                SearchPillPlace.Fill => givesWayBudget,
                SearchPillPlace.GivesWay => GivingWay ? 0 : child.DesiredSize.Width,
                _ => child.DesiredSize.Width,
            };

            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }

        return finalSize;
    }
}
