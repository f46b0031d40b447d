using System;
using System.Collections.Generic;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// A place in a document's text: which page, and where on it. A point is a page and an index
/// rather than anything geometric.
/// </summary>
public readonly record struct TextPoint(int Page, int Index) : IComparable<TextPoint>
{
    /// <summary>
    /// Pages order first and index only breaks ties, so any index on page 2 comes after every index
    /// on page 1.
    /// </summary>
    public int CompareTo(TextPoint other)
        => Page != other.Page ? Page.CompareTo(other.Page) : Index.CompareTo(other.Index);
}

/// <summary>
/// Where a selection began and where it is now, which is not always in that order: dragging
/// upwards makes the pointer the earlier of the two, and every consumer wants them by position
/// rather than by who moved last.
/// </summary>
public sealed record TextSelection(TextPoint Anchor, TextPoint Focus)
{
    /// <summary>
    /// Equal points count as forward, so an empty selection has a single Start and End.
    /// </summary>
    private bool Forward => Anchor.CompareTo(Focus) <= 0;
    public TextPoint Start => Forward ? Anchor : Focus;
    public TextPoint End => Forward ? Focus : Anchor;

    public bool IsEmpty => Start.Equals(End);

    public static TextSelection Of(int page, int start, int length)
        => new(new TextPoint(page, start), new TextPoint(page, start + length));

    /// <summary>
    /// The slice of a page's text this selection covers, as an offset and a length. A page the
    /// selection does not reach is an empty slice rather than a null.
    /// </summary>
    public (int Start, int Length) RangeOn(int page, int charactersOnPage)
    {
        if (page < Start.Page || page > End.Page)
        {
            return (0, 0);
        }

        // Only the first and last pages are cut at the selection's indices; pages in between are
        // covered whole, and indices past the page's text are pulled back to its length.
        var start = page == Start.Page ? Math.Clamp(Start.Index, 0, charactersOnPage) : 0;
        var end = page == End.Page ? Math.Clamp(End.Index, 0, charactersOnPage) : charactersOnPage;
        // An end at or before the start, after clamping, is reported as an empty slice rather than
        // a negative length.
        return end <= start ? (0, 0) : (start, end - start);
    }

    /// <summary>Each page the selection crosses, with how much of it the selection covers.</summary>
    public IEnumerable<(int Page, int Start, int Length)> Ranges(Func<int, int> charactersOnPage)
    {
        ArgumentNullException.ThrowIfNull(charactersOnPage);

        for (var page = Start.Page; page <= End.Page; page++)
        {
            var (start, length) = RangeOn(page, charactersOnPage(page));
            // Pages covered by nothing, such as empty pages or an end at index 0, are left out
            // rather than yielded with zero length.
            if (length > 0)
            {
                yield return (page, start, length);
            }
        }
    }
}
