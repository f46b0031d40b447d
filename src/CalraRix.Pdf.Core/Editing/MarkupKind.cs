using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>Which kind of markup to draw.</summary>
public enum MarkupKind
{
    /// <summary>
    /// The enum value selects which markup annotation is drawn.
    /// </summary>
    Highlight,
    Underline,
    StrikeOut
}
