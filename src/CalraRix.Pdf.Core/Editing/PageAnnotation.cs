namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// A page annotation as the reader surfaces it for interactive editing: where it sits, what it is, and how it is
/// positioned inside that rectangle. Coordinates are PDF points in the page's own space (origin bottom-left).
/// </summary>
/// <param name="ObjectNumber">The annotation's indirect object — the handle a later edit names.</param>
/// <param name="Kind">The PDF <c>/Subtype</c>: <c>Text</c>, <c>Highlight</c>, <c>Ink</c>, <c>FreeText</c>, …</param>
/// <param name="Left">The annotation's rectangle — left.</param>
/// <param name="Bottom">The annotation's rectangle — bottom.</param>
/// <param name="Right">The annotation's rectangle — right.</param>
/// <param name="Top">The annotation's rectangle — top.</param>
/// <param name="Note">The annotation's text — a note's comment, a free-text box's words. Empty when there is none.</param>
/// <param name="Author">Who made it (<c>/T</c>). Empty when unset.</param>
/// <param name="ModifiedText">The PDF-native last-modified date (<c>/M</c>). Empty when unset.</param>
/// <param name="Quads">
/// A text markup's region as the document wrote it — the quadrilaterals (<c>/QuadPoints</c>) that decide where the
/// highlight or underline is drawn. Empty for every other kind, which is drawn from its rectangle alone.
/// </param>
/// <param name="Anchor">A note's anchor point. Null when none is recorded.</param>
/// <param name="Colour">The annotation's colour (<c>/C</c>). Null when the document sets none.</param>
public sealed record PageAnnotation(
    int ObjectNumber,
    string Kind,
    double Left,
    double Bottom,
    double Right,
    double Top,
    string Note,
    string Author,
    string ModifiedText,
    IReadOnlyList<TextQuad> Quads,
    QuadPoint? Anchor = null,
    MarkupColour? Colour = null)
{
    /// <summary>Whether this is the widely-supported sticky note — the kind a viewer will display and save as one.</summary>
    public bool IsNote
        => Kind == "Text";
}
