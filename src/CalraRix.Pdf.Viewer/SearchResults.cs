using System;
using System.Collections.Generic;
using System.Linq;
using CalraRix.Pdf.Rendering;

namespace CalraRix.Pdf.Viewer;

public sealed class SearchResultItem
{
    private SearchResultItem(int ordinal, int pageIndex, string before, string match, string after)
    {
        Ordinal = ordinal;
        PageIndex = pageIndex;
        Before = before; Match = match; After = after;
    }

    public int Ordinal { get; }
    public int PageIndex { get; }
    /// <summary>
    /// Pages are counted from one for the reader but held from zero, so index 4 shows as "p. 5".
    /// </summary>
    public string PageNumber => $"p. {PageIndex + 1}";
    public string Before { get; }
    public string Match { get; }
    public string After { get; }

    public override string ToString() => $"Page {PageIndex + 1}: {(Before + Match + After).Trim()}";

    public static SearchResultItem For(int ordinal, SearchHit hit) =>
        new(ordinal, hit.PageIndex, hit.Snippet.Before ?? string.Empty, hit.Snippet.Match ?? string.Empty, hit.Snippet.After ?? string.Empty);

    /// <summary>A match given only by its offset and length in the page's text, so its
    /// context is cut here.</summary>
    public static SearchResultItem For(int ordinal, int pageIndex, string pageText, int start, int length)
    {
        var snippet = SearchSnippet.Of(pageText, start, length);
        return new SearchResultItem(ordinal, pageIndex, snippet.Before, snippet.Match, snippet.After);
    }
}

public sealed class SearchResults
{
    private readonly List<SearchHit> _hits;

    private SearchResults(string query, List<SearchHit> hits, int current)
    {
        Query = query;
        _hits = hits;
        Current = current;
    }

    public string Query { get; }
    public IReadOnlyList<SearchHit> Hits => _hits;

    /// <summary>Index of the hit being shown; <c>-1</c> when there are none.</summary>
    public int Current { get; private set; }

    public bool Any => _hits.Count > 0;
    public SearchHit? CurrentHit => Current >= 0 && Current < _hits.Count ? _hits[Current] : null;

    /// <summary>
    /// Results for a query, starting at the first hit on or after the current page so the reader goes
    /// on from where they are; when there is none that far, at the first hit.
    /// </summary>
    public static SearchResults For(string query, IEnumerable<SearchHit> hits, int fromPage)
    {
        ArgumentNullException.ThrowIfNull(hits);

        var ordered = hits.ToList();
        if (ordered.Count == 0)
        {
            return new SearchResults(query ?? string.Empty, ordered, -1);
        }

        // Hits are taken in the order given; the first at or past the current page wins, so with
        // hits on pages 2, 7 and 9 and fromPage 5 it starts at page 7.
        var first = ordered.FindIndex(h => h.PageIndex >= fromPage);
        // When every hit is before the current page, the search starts over at the first hit
        // rather than showing none.
        return new SearchResults(query ?? string.Empty, ordered, first >= 0 ? first : 0);
    }

    public bool MoveNext()
    {
        if (_hits.Count == 0)
        {
            return false;
        }

        // Wraps to the first hit after the last, so with 3 hits index 2 steps to 0.
        Current = (Current + 1) % _hits.Count;
        return true;
    }

    /// <summary>Steps to any hit, for the result that was asked for rather than the next one along
    /// — double click on a row must show that row.</summary>
    public bool MoveTo(int index)
    {
        if (index < 0 || index >= _hits.Count)
        {
            return false;
        }

        Current = index;
        return true;
    }

    public bool MovePrevious()
    {
        if (_hits.Count == 0)
        {
            return false;
        }

        // Adding the count before the modulo keeps the index non-negative: from 0 with 3 hits this
        // gives 2, not -1.
        Current = (Current - 1 + _hits.Count) % _hits.Count;
        return true;
    }

    /// <summary>
    /// An empty query shows nothing at all, while a query with no hits says so; Current is
    /// zero-based, so index 0 of 5 reads "1 of 5".
    /// </summary>
    public string Summary => Query.Length == 0 ? string.Empty : _hits.Count == 0 ? "No matches" : $"{Current + 1} of {_hits.Count}";

    /// <summary>
    /// No query at all, not a search with nothing in it.
    /// </summary>
    public static readonly SearchResults None = new(string.Empty, new List<SearchHit>(), -1);
}
