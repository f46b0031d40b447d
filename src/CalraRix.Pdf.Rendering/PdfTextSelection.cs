using System.Text;

namespace CalraRix.Pdf.Rendering;

/// <summary>
/// Turning a pointer's position, or a run of characters, into what the reader can act on: where to
/// put the caret, which word was double-clicked, what the selection reads as, and the boxes to
/// draw over it.
///
/// All of it is arithmetic over positions the engine has already placed, so none of it is the
/// display's. These positions are one page's, in page points.
/// </summary>
public static class PdfTextSelection
{
    /// <summary>
    /// Where a pointer's position falls among the page's characters, as the index of the character
    /// a caret lands in front of.
    ///
    /// A point between two characters snaps to the nearer one. A point between lines snaps to the
    /// nearer line; a point above the first line to that line's start, and one below the last to
    /// the end. A page with no text at all is offset 0.
    ///
    /// <paramref name="pageWidth"/> and <paramref name="pageHeight"/> are the displayed page in the
    /// same units as the positions, so this works at whatever the reader has zoomed to.
    /// </summary>
    public static int CaretAt(IReadOnlyList<PlacedChar> characters, double x, double y, double pageWidth, double pageHeight)
    {
        ArgumentNullException.ThrowIfNull(characters);

        if (characters.Count == 0 || pageWidth <= 0 || pageHeight <= 0)
        {
            return 0;
        }

        var lines = LinesOf(characters);
        if (lines.Count == 0)
        {
            return 0;
        }

        // The pointer comes in as a fraction of the page, so 0.5 across a 600-point page is point
        // 300.
        var pointX = x * pageWidth;
        var pointY = y * pageHeight;

        // Above every line snaps to the first line's start, without weighing how far across the
        // point is.
        if (pointY < lines.Min(line => line.Top))
        {
            return lines[0].Start;
        }

        // Below every line goes past the last character, the page's end, not the last line's last
        // glyph.
        if (pointY > lines.Max(line => line.Bottom))
        {
            return characters.Count;
        }

        // The line whose band the point is in, or the nearest one if between two.
        var best = lines[0];
        var bestVertical = double.MaxValue;
        var bestHorizontal = double.MaxValue;
        foreach (var line in lines)
        {
            var vertical = pointY < line.Top ? line.Top - pointY
                : pointY > line.Bottom ? pointY - line.Bottom
                : 0;
            // Only a line at least as close vertically can win; a nearer band always beats a
            // better horizontal fit.
            if (vertical > bestVertical)
            {
                continue;
            }

            var horizontal = pointX < line.Left ? line.Left - pointX
                : pointX > line.Right ? pointX - line.Right
                : 0;
            // Equal vertical distance, which is 0 for every line whose band holds the point, is
            // settled by the horizontal gap, and the first line found keeps a tie.
            if (vertical == bestVertical && horizontal >= bestHorizontal)
            {
                continue;
            }

            best = line;
            bestVertical = vertical;
            bestHorizontal = horizontal;
        }

        return CaretInLine(characters, best, pointX);
    }

    /// <summary>
    /// The rectangles a run of characters covers, one per line, in display coordinates.
    ///
    /// A run that crosses lines gives one rectangle per line, so the highlight ends at the end of
    /// each one and starts at the beginning of the next. Lines come out in the order of the run's
    /// offsets.
    /// </summary>
    /// <param name="toLineHeight">
    /// Whether each line's rectangle is stretched over the characters next to it that overlap it,
    /// such as a superscript or a letter set low. See <see cref="LineAround"/>.
    /// </param>
    public static IReadOnlyList<TextRect> Rects(IReadOnlyList<PlacedChar> characters, int start, int length,
        double pageWidth, double pageHeight, bool toLineHeight = false)
    {
        ArgumentNullException.ThrowIfNull(characters);

        // A zero or negative length gives no rectangles; a start below 0 is clamped to the first
        // character.
        if (length <= 0 || pageWidth <= 0 || pageHeight <= 0)
        {
            return [];
        }

        var rects = new List<TextRect>();

        double left = 0, top = 0, right = 0, bottom = 0;
        int first = 0, last = 0;

        TextRect Close()
        {
            var (lineTop, lineBottom) = toLineHeight ? LineAround(characters, first, last, top, bottom) : (top, bottom);
            return Normalize(left, lineTop, right, lineBottom, pageWidth, pageHeight);
        }

        var open = false;
        // The run is cut at the page's end, so an over-long length reads as "to the end".
        for (var i = Math.Max(0, start); i < start + length && i < characters.Count; i++)
        {
            var c = characters[i];
            var noInk = c.Bottom - c.Top <= 0;

            if (!open)
            {
                // Leading characters with no ink open no rectangle, so a run starting on spaces
                // does not begin at the space.
                if (noInk)
                {
                    continue;
                }

                left = c.Left;
                top = c.Top;
                right = c.Right;
                bottom = c.Bottom;
                first = last = i;
                open = true;
                continue;
            }

            // A space has no ink, so it widens the rectangle but neither raises nor lowers it, and
            // does not decide the line.
            if (noInk || OnTheSameLine(top, bottom, characters[last], c))
            {
                left = Math.Min(left, c.Left);
                right = Math.Max(right, c.Right);

                if (!noInk)
                {
                    top = Math.Min(top, c.Top);
                    bottom = Math.Max(bottom, c.Bottom);
                    last = i;
                }

                continue;
            }

            // A character off the line closes the rectangle so far and opens the next with its own
            // box.
            rects.Add(Close());
            left = c.Left;
            top = c.Top;
            right = c.Right;
            bottom = c.Bottom;
            first = last = i;
        }

        if (open)
        {
            rects.Add(Close());
        }

        return rects;
    }

    /// <summary>
    /// The band a line's rectangle is stretched to. The characters before and after the line are
    /// walked outward, and each that overlaps the band and is at most two and a half times the
    /// line's own height widens it; the first that is not stops the walk on that side.
    ///
    /// The line is then grown on both sides by the larger of the two widenings.
    /// </summary>
    private static (double Top, double Bottom) LineAround(IReadOnlyList<PlacedChar> characters, int first, int last, double top, double bottom)
    {
        // A line with no height has nothing to compare neighbours to, so it is left as it is.
        var own = bottom - top;
        if (own <= 0)
        {
            return (top, bottom);
        }

        var above = top;
        var below = bottom;

        // Walking outward stops at the first refused character, so a lone tall glyph further on
        // never widens the line.
        for (var i = first - 1; i >= 0 && Absorb(characters[i], own, ref above, ref below); i--)
        {
        }

        for (var i = last + 1; i < characters.Count && Absorb(characters[i], own, ref above, ref below); i++)
        {
        }

        // What was absorbed above or below is added back on both sides alike.
        var growth = Math.Max(top - above, below - bottom);

        return (top - growth, bottom + growth);
    }

    /// <summary>
    /// Whether a character is one to let into a line, widening the band when it is.
    /// Once one is refused, it and everything further from the line are refused too.
    /// </summary>
    private static bool Absorb(PlacedChar c, double own, ref double top, ref double bottom)
    {
        var height = c.Bottom - c.Top;
        if (height <= 0)
        {
            // Nothing to draw, and nothing to judge by: passed over, and the walk goes on.
            return true;
        }

        // The 2.5 limit keeps a large drop capital or heading next to the line from stretching it;
        // 10-point text lets in nothing taller than 25.
        if (!Overlaps(top, bottom, c.Top, c.Bottom) || height > own * 2.5)
        {
            return false;
        }

        top = Math.Min(top, c.Top);
        bottom = Math.Max(bottom, c.Bottom);
        return true;
    }

    /// <summary>
    /// The text a run reads as, taken from the characters themselves.
    ///
    /// A line feed, a carriage return, and a carriage return followed by a line feed each become
    /// one newline; NUL characters are left out, and everything else is copied as it is.
    /// </summary>
    public static string Text(IReadOnlyList<PlacedChar> characters, int start, int length)
    {
        ArgumentNullException.ThrowIfNull(characters);

        var from = Math.Max(0, start);
        // start + length is not clamped before this, so a negative start still ends at start +
        // length.
        var to = Math.Min(characters.Count, start + length);

        if (to <= from)
        {
            return string.Empty;
        }

        var text = new StringBuilder(to - from);

        for (var i = from; i < to; i++)
        {
            var c = characters[i].Char;

            switch (c)
            {
                case '\0':
                    continue;

                case '\n':
                    text.Append(Environment.NewLine);
                    continue;

                case '\r':
                    text.Append(Environment.NewLine);

                    // A carriage return that is the first half of one a line break was written as
                    // is the same break, not two.
                    if (i + 1 < to && characters[i + 1].Char == '\n')
                    {
                        i++;
                    }

                    continue;

                default:
                    text.Append(c);
                    break;
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// The word around an offset: a run of word characters. An offset on anything else gives that
    /// one character.
    /// </summary>
    public static (int Offset, int Length) WordAt(IReadOnlyList<PlacedChar> characters, int caret)
    {
        ArgumentNullException.ThrowIfNull(characters);

        if (characters.Count == 0)
        {
            return (0, 0);
        }

        // The caret sits before a character, not on one: at the end of a word it is already past
        // it, and takes the word it follows.
        var at = Math.Clamp(caret, 0, characters.Count - 1);
        // Only stepped back when the caret is not itself on a word character, so a caret between
        // two words takes the one it is in front of.
        if (!IsWord(characters[at].Char) && at > 0 && IsWord(characters[at - 1].Char))
        {
            at--;
        }

        if (!IsWord(characters[at].Char))
        {
            return (at, 1);
        }

        var from = at;
        while (from > 0 && IsWord(characters[from - 1].Char))
        {
            from--;
        }

        var to = at;
        while (to + 1 < characters.Count && IsWord(characters[to + 1].Char))
        {
            to++;
        }

        return (from, to - from + 1);
    }

    /// <summary>Letters, digits and the underscore join a word.</summary>
    private static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// The page's lines of ink, in reading order, with the characters each holds.
    ///
    /// What counts as a line is the same test the rectangles are judged by.
    ///
    /// Characters with no ink are on no line of their own: they take the one they sit among, so a
    /// point to the side of a line can still be snapped to it.
    /// </summary>
    private static List<Line> LinesOf(IReadOnlyList<PlacedChar> characters)
    {
        var lines = new List<Line>();

        var lineStart = 0;
        var lastInk = 0;
        double top = 0, bottom = 0, left = 0, right = 0;
        var open = false;

        for (var i = 0; i < characters.Count; i++)
        {
            var c = characters[i];
            var noInk = c.Bottom - c.Top <= 0;

            if (!open)
            {
                if (!noInk)
                {
                    (lineStart, lastInk, top, bottom, left, right, open) = (i, i, c.Top, c.Bottom, c.Left, c.Right, true);
                }

                continue;
            }

            // The same-line test the rectangles use, so a highlight and a caret agree on which
            // line a character is on.
            if (noInk || OnTheSameLine(top, bottom, characters[lastInk], c))
            {
                if (!noInk)
                {
                    (top, bottom, left, right, lastInk) =
                        (Math.Min(top, c.Top), Math.Max(bottom, c.Bottom), Math.Min(left, c.Left), Math.Max(right, c.Right), i);
                }

                continue;
            }

            // A line ends at the character that opens the next one, so spaces after a line's last
            // glyph stay in it.
            lines.Add(new Line(lineStart, i, top, bottom, left, right));
            (lineStart, lastInk, top, bottom, left, right) = (i, i, c.Top, c.Bottom, c.Left, c.Right);
        }

        if (open)
        {
            lines.Add(new Line(lineStart, characters.Count, top, bottom, left, right));
        }

        return lines;
    }

    private readonly record struct Line(int Start, int End, double Top, double Bottom, double Left, double Right);

    /// <summary>
    /// The caret offset within a line a point falls alongside: between two characters it takes the
    /// nearer, beyond either end the line's.
    /// </summary>
    private static int CaretInLine(IReadOnlyList<PlacedChar> characters, Line line, double pointX)
    {
        for (var i = line.Start; i < line.End; i++)
        {
            var c = characters[i];
            // Zero-width characters have no middle to split at and are passed over.
            if (c.Right - c.Left <= 0)
            {
                continue;
            }

            if (pointX < c.Left)
            {
                return i;
            }

            if (pointX <= c.Right)
            {
                // Left of the character's middle puts the caret before it, right of it after.
                return pointX < (c.Left + c.Right) / 2 ? i : i + 1;
            }
        }

        // Past the line's last glyph: the caret goes after it, not after any space the engine gave
        // no box to.
        var end = line.End;
        while (end > line.Start && characters[end - 1].Bottom - characters[end - 1].Top <= 0)
        {
            end--;
        }

        return end;
    }

    /// <summary>
    /// Whether a character is on the line the band so far covers: overlapping it by more than half
    /// the smaller height, or overlapping it at all and standing to the right of the character
    /// before it.
    /// </summary>
    private static bool OnTheSameLine(double top, double bottom, PlacedChar previous, PlacedChar c) =>
        Overlaps(top, bottom, c.Top, c.Bottom) ||
        Math.Min(bottom, c.Bottom) > Math.Max(top, c.Top) && c.Left >= previous.Left;

    private static bool Overlaps(double topA, double bottomA, double topB, double bottomB)
    {
        var overlap = Math.Min(bottomA, bottomB) - Math.Max(topA, topB);
        var smaller = Math.Min(bottomA - topA, bottomB - topB);

        // Either band with no height never overlaps, so a character with no ink is never placed on
        // a line by this test.
        return smaller > 0 && overlap > smaller / 2;
    }

    private static TextRect Normalize(double left, double top, double right, double bottom, double pageWidth, double pageHeight) =>
        new(
            X: left / pageWidth,
            Y: top / pageHeight,
            Width: Math.Max(0, right - left) / pageWidth,
            Height: Math.Max(0, bottom - top) / pageHeight);
}
