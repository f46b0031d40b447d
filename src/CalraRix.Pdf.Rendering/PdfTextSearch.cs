using System.Buffers;
using System.Globalization;

namespace CalraRix.Pdf.Rendering;

/// <summary>
/// One search result: a run of page text plus the highlight rectangles the
/// viewer paints over it.
/// </summary>
/// <param name="PageIndex">The page the hit is on.</param>
/// <param name="Start">The index of the first matched character on that page.</param>
/// <param name="Length">The number of characters matched.</param>
/// <param name="Rects">The highlight rectangles, overlay fractions of the page.</param>
/// <param name="Snippet">The hit's surrounding text, for the results list.</param>
public readonly record struct SearchHit(
    int PageIndex,
    int Start,
    int Length,
    IReadOnlyList<TextRect> Rects,
    SearchSnippet Snippet = default);

/// <summary>
/// One hit's text in context: what comes before the match, the match itself,
/// and what follows - shown so the reader can tell which of several identical
/// words the hit is.
/// </summary>
public readonly record struct SearchSnippet(string Before, string Match, string After)
{
    /// <summary>How much context to take either side of the match.</summary>
    private const int CharactersBefore = 38, CharactersAfter = 52;

    /// <summary>
    /// The snippet around the match at <paramref name="start"/> for
    /// <paramref name="length"/> characters, with whitespace - spaces,
    /// LINE FEEDS, NO-BREAK SPACES - tidied to single spaces and ellipses
    /// marking the cut, so a result row isn't a jumble of newlines.
    /// </summary>
    public static SearchSnippet Of(string pageText, int start, int length)
    {
        var text = pageText ?? string.Empty;
        // A start at or past the end, or a negative length, yields three empty strings rather than
        // throwing.
        if (start < 0 || start >= text.Length || length < 0)
            return new(string.Empty, string.Empty, string.Empty);
        // Clamps a length that runs past the end, so a hit near the page's last glyph still gets a
        // snippet instead of failing Substring.
        length = Math.Min(length, text.Length - start);
        // Example: start 10 takes context from 0, with no leading ellipsis; start 100 takes it
        // from 62 and marks the cut.
        var from = Math.Max(0, start - CharactersBefore);
        var to = Math.Min(text.Length, start + length + CharactersAfter);
        var before = Tidy(text[from..start]);
        // The ellipsis goes on only when text was actually cut off, never on a snippet that
        // reaches the page's start.
        if (from > 0) before = "…" + before;
        var after = Tidy(text[(start + length)..to]);
        if (to < text.Length) after += "…";
        return new(before, text.Substring(start, length), after);
    }

    /// <summary>Collapse any run of whitespace to a single space.</summary>
    private static string Tidy(string part)
    {
        var builder = new System.Text.StringBuilder(part.Length);
        var gap = false;
        foreach (var c in part)
        {
            // Leading whitespace sets the flag too, so a part starting with a newline begins with
            // a single space.
            if (char.IsWhiteSpace(c)) { gap = true; continue; }
            if (gap) builder.Append(' ');
            gap = false;
            builder.Append(c);
        }
        // A trailing run keeps one space, so the gap between context and match survives: "word\n"
        // becomes "word ".
        if (gap) builder.Append(' ');
        return builder.ToString();
    }
}

/// <summary>
/// One glyph of a page's text layer, placed on the page: what the character
/// is and the rectangle it occupies in points, top-left origin.
/// </summary>
/// <param name="Char">The character.</param>
/// <param name="Left">Page-points, measured from the page's left edge.</param>
/// <param name="Top">Page-points, measured from the page's top edge (y-down).</param>
/// <param name="Right">Page-points, measured from the page's left edge.</param>
/// <param name="Bottom">Page-points, measured from the page's top edge (y-down).</param>
public readonly record struct PlacedChar(char Char, double Left, double Top, double Right, double Bottom);

/// <summary>The options a search runs with.</summary>
/// <param name="MatchCase">Match letter case exactly; otherwise it doesn't matter.</param>
/// <param name="WholeWord">
/// Match only where both ends fall on a word boundary - the query as a whole
/// word, not inside a longer one.
/// </param>
public readonly record struct SearchOptions(bool MatchCase = false, bool WholeWord = false)
{
    /// <summary>Pack the two flags into one byte, for the command boundary.</summary>
    public byte ToByte() => (byte)((MatchCase ? 1 : 0) | (WholeWord ? 2 : 0));

    /// <summary>The flags re-made from a byte produced by <see cref="ToByte"/>.</summary>
    public static SearchOptions FromByte(byte value) =>
        new((value & 1) != 0, (value & 2) != 0);
}

/// <summary>
/// Finds a query's occurrences in one page's text - the engine behind the
/// viewer's Ctrl+F.
///
/// PDF text is not a string: it is each glyph's character and its place on the
/// page, where no space or line break need exist at all. So search runs in two
/// stages: match offsets over the page's text string, then the shared
/// <see cref="PdfTextSelection.Rects"/> mapping turns each offset into the
/// rectangles a highlight paints.
///
/// The page's text string is built IN GLYPH INDEX ORDER - the same order
/// <see cref="PdfTextSelection.Rects"/> reads.
/// </summary>
public static class PdfTextSearch
{
    /// <summary>
    /// Every occurrence of <paramref name="query"/> in a page's glyphs, as
    /// hits in ascending order of their offset in the page text. Empty for a
    /// blank page, an empty query, a page without size, or no match (those
    /// are not errors).
    /// </summary>
    public static IReadOnlyList<SearchHit> Find(
        IReadOnlyList<PlacedChar> characters,
        string query,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        SearchOptions options = default)
    {
        ArgumentNullException.ThrowIfNull(characters);
        // Non-positive page sizes return nothing because the highlight rectangles are fractions of
        // the page size.
        if (string.IsNullOrEmpty(query) || characters.Count == 0
                || pageWidth <= 0 || pageHeight <= 0)
            return Array.Empty<SearchHit>();
        var text = TextOf(characters);
        var hits = new List<SearchHit>();
        foreach (var start in MatchOffsets(text, query, options))
        {
            var length = MatchLength(text, start, query, options);
            hits.Add(new SearchHit(pageIndex, start, length,
                PdfTextSelection.Rects(characters, start, length, pageWidth, pageHeight, true),
                SearchSnippet.Of(text, start, length)));
        }
        return hits;
    }

    /// <summary>
    /// The page's text as one string, built IN GLYPH INDEX ORDER - the same
    /// order <see cref="PdfTextSelection.Rects"/> reads.
    /// </summary>
    public static string TextOf(IReadOnlyList<PlacedChar> characters)
    {
        ArgumentNullException.ThrowIfNull(characters);
        // One character per glyph, so an offset into this string is also a glyph index; this is
        // what lets a match offset go straight to the rectangle mapping.
        return string.Create(characters.Count, characters,
            static (span, chars) => { for (var i = 0; i < chars.Count; i++) span[i] = chars[i].Char; });
    }

    /// <summary>
    /// The starting offsets in <paramref name="text"/> where
    /// <paramref name="query"/> occurs, ascending; after a match the scan
    /// resumes one character further, so overlapping matches are all found.
    /// Empty for an empty text or query, or when the query is longer than the
    /// text.
    /// </summary>
    /// <remarks>
    /// Matching uses the current culture's comparison, ignoring case unless
    /// <see cref="SearchOptions.MatchCase"/> is set.
    /// </remarks>
    public static IReadOnlyList<int> MatchOffsets(string text, string query, SearchOptions options = default)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query) || query.Length > text.Length)
            return Array.Empty<int>();
        var mode = options.MatchCase ? CompareOptions.None : CompareOptions.IgnoreCase;
        // A query whose first character is not a word character needs no boundary before it: with
        // whole-word set, "-x" still matches right after a letter.
        var headBoundary = options.WholeWord && IsWordChar(query[0]);
        var tailBoundary = options.WholeWord && IsWordChar(query[^1]);
        var offsets = new List<int>();
        var from = 0;
        // Stops once fewer characters than the query remain, since no later start can fit it.
        while (from <= text.Length - query.Length)
        {
            // Culture-aware IndexOf can treat ignorable characters as absent, so a hit's real span
            // in the text may differ from query.Length.
            var found = CultureInfo.CurrentCulture.CompareInfo.IndexOf(text.AsSpan(from), query, mode, out var length);
            if (found < 0) break;
            var at = from + found;
            var after = at + length;
            // A start at offset 0 or an end at the text's end counts as a boundary. Example: "cat"
            // in "cat_s" fails, since '_' continues the word.
            var whole = (!headBoundary || at == 0 || !IsWordChar(text[at - 1]))
                    && (!tailBoundary || after >= text.Length || !IsWordChar(text[after]));
            if (whole) offsets.Add(at);
            // Resuming one past the hit rather than past its end finds overlaps: "aa" in "aaa"
            // gives offsets 0 and 1.
            from = at + 1;
        }
        return offsets;
    }

    /// <summary>A character that continues a word - letter, digit, or underscore.</summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>The number of page-text characters the match at <paramref name="start"/> spans.</summary>
    internal static int MatchLength(string text, int start, string query, SearchOptions options)
    {
        var mode = options.MatchCase ? CompareOptions.None : CompareOptions.IgnoreCase;
        return CultureInfo.CurrentCulture.CompareInfo.IsPrefix(text.AsSpan(start), query, mode, out var length)
            ? length : query.Length;
    }
}
