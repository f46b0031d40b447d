using System;
using System.Globalization;
using System.Linq;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// Turning what the user types into a page index. The field reads its own text,
/// so anything that takes a typed page number can share it.
/// </summary>
public static class PageNumber
{
    /// <param name="text">What the field holds.</param>
    /// <param name="count">Pages in the document's <i>current</i> state.</param>
    /// <param name="index">The zero-based index the text names, clamped to it.</param>
    /// <returns>False when the text names no page.</returns>
    public static bool TryRead(string text, int count, out int index)
    {
        index = 0;
        // An empty document has no page to name.
        if (count <= 0)
        {
            return false;
        }

        string trimmed = (text ?? string.Empty).Trim();
        // Only ASCII digits are accepted, so signs, separators and other scripts' digits are
        // refused.
        if (trimmed.Length == 0 || !trimmed.All(static ch => char.IsAsciiDigit(ch)))
        {
            return false;
        }

        // Too many digits for a long: past the end, so it clamps to the last page.
        if (!long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out long number))
        {
            // Digits beyond long's range stand for a page past the end.
            number = long.MaxValue;
        }
        // Clamping to 1..count first makes "0" name the first page and "999" in a 10-page document
        // name the last. The cast is safe because the result fits in count.
        index = (int)Math.Clamp(number, 1, count) - 1;
        return true;
    }
}
