using System;
using System.Linq;
using Avalonia.Media;
using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// One row of the Notes browser.
/// </summary>
public sealed class NoteListItem
{
    public NoteListItem(int pageIndex, PageAnnotation annotation, string quote, string about)
    {
        PageIndex = pageIndex;
        Annotation = annotation;
        // A blank or whitespace quote becomes null, which hides it. A longer quote is cut at 140
        // characters, has trailing spaces trimmed, and gets an ellipsis inside the closing quote
        // mark.
        Quote = string.IsNullOrWhiteSpace(quote)
            ? null
            : quote.Length <= QuoteLength
                ? "“" + quote + "”"
                : "“" + quote[..QuoteLength].TrimEnd() + "…”";
        About = about;
    }

    /// <summary>
    /// Words under a mark are cut at this many characters.
    /// </summary>
    public const int QuoteLength = 140;

    /// <summary>Zero-based, as everywhere else in the viewer.</summary>
    public int PageIndex { get; }

    public PageAnnotation Annotation { get; }

    /// <summary>"Page N" for the row.</summary>
    public string PageLabel => $"Page {PageIndex + 1}";

    /// <summary>
    /// Set when this is the first item on its page, so a divider is drawn
    /// above it.
    /// </summary>
    public bool StartsPage { get; set; }

    /// <summary>What kind of mark it is - the leading word of what the list reads out.</summary>
    public string Kind => Annotation.Kind switch
    {
        "Text" => "Note",
        "Highlight" => "Highlight",
        "Underline" => "Underline",
        "StrikeOut" => "Strike-out",
        "Squiggly" => "Squiggly underline",
        "FreeText" => "Text box",
        "Stamp" => "Stamp",
        "Ink" => "Drawing",
        "Line" or "PolyLine" or "Square" or "Circle" or "Polygon" => "Shape",
        _ => "Mark",
    };

    /// <summary>Words under the mark, when it is over any.</summary>
    public string Quote { get; }

    /// <summary>What was written on it.</summary>
    public string Note => Annotation.Note;

    /// <summary>
    /// A further line about the mark, such as who made it and when.
    /// </summary>
    public string About { get; }

    /// <summary>
    /// One reading of the row, for its accessible name: kind and page, then the
    /// quote and the note where there are any.
    /// </summary>
    public override string ToString()
    {
        // Blank parts are dropped, so a mark with no quote or note reads as, for example,
        // "Highlight on page 3".
        return string.Join(", ", new[] { $"{Kind} on page {PageIndex + 1}", Quote, Note }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>True when the row has a quote to show.</summary>
    public bool HasQuote => Quote is not null;

    /// <summary>True when the row has a note to show - HasQuote's twin.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>True when the row has an About line to show.</summary>
    public bool HasAbout => About is not null;

    /// <summary>
    /// The mark's own colour, at full strength. Grey when it has none.
    /// </summary>
    public Avalonia.Media.IBrush Swatch
    {
        get
        {
            // A missing colour shows as mid grey. Components are expected in 0..1; each is scaled
            // to 0..255 and rounded, so 0.604 becomes 154.
            MarkupColour rgb = Annotation.Colour ?? new MarkupColour(0.604, 0.604, 0.604);
            return new SolidColorBrush(Color.FromRgb((byte)Math.Round(rgb.R * 255.0), (byte)Math.Round(rgb.G * 255.0), (byte)Math.Round(rgb.B * 255.0)));
        }
    }
}
