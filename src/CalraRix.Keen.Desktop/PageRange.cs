using System.Globalization;

namespace CalraRix.Keen.Desktop;

/// <summary>
///   Reads a list of pages out of text like "1-3, 7" and writes one back out. Pages
///   are numbered from 1 throughout, the number a person reading the document has
///   for a page, and pages come back numbered from 0.
/// </summary>
internal static class PageRange
{
  /// <summary>
  ///   The pages the text asks for, in order and without repeats, or null with the
  ///   reason it is not a list of the document's pages.
  /// </summary>
  public static IReadOnlyList<int>? Parse(string? text, int pageCount, out string? error)
  {
    error = null;
    var pages = new SortedSet<int>();
    // Empty pieces are dropped, so "1,,3" or a trailing comma is still read.
    var parts = (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length == 0)
    {
      error = "Type the pages to print, such as 1-3, 7.";
      return null;
    }

    foreach (var part in parts)
    {
      // No RemoveEmptyEntries here, so "3-" or "-5" leaves an empty limit that TryPage turns down.
      var limits = part.Split('-', StringSplitOptions.TrimEntries);
      // A single page gives one limit, so first and last both come from it.
      if (limits.Length > 2 || !TryPage(limits[0], out var first) || !TryPage(limits[^1], out var last))
      {
        error = $"\"{part}\" is not a page or a range of pages.";
        return null;
      }

      if (first > last)
      {
        error = $"\"{part}\" runs backwards. Write it as {last}-{first}.";
        return null;
      }

      // Range errors come only after the syntax and direction checks, so bad text is reported
      // before a page out of range.
      if (first < 1 || last > pageCount)
      {
        error = pageCount == 1 ? "This document has only one page." : $"This document has pages 1 to {pageCount}.";
        return null;
      }

      for (var page = first; page <= last; page++)
      {
        // The sorted set turns pages from 1 into indexes from 0, drops repeats and puts them in
        // order.
        pages.Add(page - 1);
      }
    }

    return pages.ToList();
  }

  /// <summary>A list of pages written back out in the shortest way that reads them.</summary>
  public static string Format(IReadOnlyList<int> pages)
  {
    var text = new System.Text.StringBuilder();
    for (var i = 0; i < pages.Count;)
    {
      var first = pages[i];
      var last = first;
      // Joins a run only while each page follows the previous one by one, so the input is expected
      // in rising order; [0,1,2,6] gives "1-3,7".
      while (i + 1 < pages.Count && pages[i + 1] == last + 1)
      {
        last = pages[++i];
      }

      i++;
      if (text.Length > 0)
      {
        text.Append(',');
      }

      text.Append(first + 1);
      if (last > first)
      {
        text.Append('-').Append(last + 1);
      }
    }

    return text.ToString();
  }

  private static bool TryPage(string text, out int page) =>
    int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out page);
}
