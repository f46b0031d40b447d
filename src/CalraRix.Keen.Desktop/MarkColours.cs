using System.Collections.Generic;
using System.Linq;
using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Keen.Desktop;

/// <summary>A named swatch.</summary>
public sealed record MarkColour(string Name, MarkupColour Colour);

/// <summary>The swatches offered for highlights and for lines.</summary>
public static class MarkColours
{
    /// <summary>
    /// The first entry is the fallback used by Parse, so reordering changes the default.
    /// </summary>
    public static IReadOnlyList<MarkColour> Highlights { get; } = new[]
    {
        new MarkColour("Yellow", new MarkupColour(1.0, 0.92, 0.25)),
        new MarkColour("Green",  new MarkupColour(0.56, 0.9, 0.45)),
        new MarkColour("Blue",   new MarkupColour(0.56, 0.8, 1.0)),
        new MarkColour("Pink",   new MarkupColour(1.0, 0.62, 0.85)),
        new MarkColour("Orange", new MarkupColour(1.0, 0.72, 0.36)),
    };

    /// <summary>
    /// Names may repeat across sets, such as Blue and Green, with different colours; a name means
    /// something only within its set.
    /// </summary>
    public static IReadOnlyList<MarkColour> Lines { get; } = new[]
    {
        new MarkColour("Red",   new MarkupColour(0.86, 0.15, 0.15)),
        new MarkColour("Blue",  new MarkupColour(0.15, 0.4, 0.9)),
        new MarkColour("Green", new MarkupColour(0.1, 0.6, 0.25)),
        new MarkColour("Black", new MarkupColour(0.0, 0.0, 0.0)),
    };

    /// <summary>
    /// Every swatch name once, in the order the colour menus list them: the highlight swatches,
    /// then the line swatches the highlights do not name.
    /// </summary>
    public static string[] Names { get; } = Highlights.Concat(Lines).Select(c => c.Name).Distinct().ToArray();

    /// <summary>
    /// Case is ignored, so "yellow" matches Yellow; an unknown or unmatched name gives the first
    /// swatch, and an empty set throws.
    /// </summary>
    public static MarkColour Parse(string name, IReadOnlyList<MarkColour> set)
        => set.FirstOrDefault(c => string.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase))
           ?? set[0];
}
