using System.Globalization;
using System.Text;

namespace CalraRix.Pdf.Rendering;

public readonly record struct WordSuggestion(string Word, int Count, bool StartsWithTyped, int Distance);

/// <summary>
/// Words on the pages read so far, one per folded spelling, with how often each occurs, for a
/// list of completions while one is typed in a box that takes a word.
///
/// A page is read once, and a completion costs a string comparison per unique word with the
/// same first letter, not a pass of the text.
/// </summary>
public sealed class WordIndex
{
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    /// <summary>One spelling of a word, as the text had it: the first one seen.</summary>
    private readonly Dictionary<string, string> _asWritten = new(StringComparer.Ordinal);

    private readonly Dictionary<char, List<string>> _byFirst = [];

    public int Count => _counts.Count;

    /// <summary>
    /// Adds a page's text.
    ///
    /// A word is a run of letters, digits and hyphens. A hyphen inside a word is kept, and one at
    /// its end is trimmed off, so a line's hyphenation is not part of the index. Words shorter than
    /// two characters are left out.
    /// </summary>
    public void Add(string pageText)
    {
        if (string.IsNullOrEmpty(pageText))
        {
            return;
        }

        var start = -1;
        for (var i = 0; i <= pageText.Length; i++)
        {
            var inWord = i < pageText.Length && IsWordCharacter(pageText[i]);

            if (inWord && start < 0)
            {
                start = i;
            }
            else if (!inWord && start >= 0)
            {
                Remember(pageText[start..i]);
                start = -1;
            }
        }
    }

    private void Remember(string raw)
    {
        // Hyphens at either end are trimmed, so 'co-' at a line break is stored as 'co'.
        raw = raw.Trim('-', '‐', '‑');
        if (raw.Length < 2)
        {
            return;
        }

        var folded = Fold(raw);
        // Checked again after folding, as stripping marks can shorten a word below two characters.
        if (folded.Length < 2)
        {
            return;
        }

        if (_counts.TryGetValue(folded, out var count))
        {
            _counts[folded] = count + 1;
        }
        else
        {
            _counts[folded] = 1;
            // The first spelling seen is the one shown, whatever case or accents later ones have.
            _asWritten[folded] = raw;

            // Bucketed by the folded first letter, so a completion only ever looks at words
            // sharing it; a typo in the first letter is never corrected.
            if (!_byFirst.TryGetValue(folded[0], out var bucket))
            {
                _byFirst[folded[0]] = bucket = [];
            }

            bucket.Add(folded);
        }
    }

    public IReadOnlyList<WordSuggestion> Suggest(string typed, int most = 8)
    {
        if (string.IsNullOrWhiteSpace(typed) || most <= 0)
        {
            return [];
        }

        var query = Fold(typed.Trim());
        if (query.Length == 0 || !_byFirst.TryGetValue(query[0], out var bucket))
        {
            return [];
        }

        var prefixed = new List<WordSuggestion>();
        var corrections = new List<WordSuggestion>();
        // Short queries get no corrections: three letters allow none, four to six one edit, longer
        // two.
        var cap = CorrectionCap(query.Length);

        foreach (var word in bucket)
        {
            // A word matching as a prefix is never also offered as a correction.
            if (word.StartsWith(query, StringComparison.Ordinal))
            {
                prefixed.Add(new WordSuggestion(_asWritten[word], _counts[word], true, 0));
            }
            else if (cap > 0)
            {
                var d = Distance(query, word, cap);
                if (d <= cap)
                {
                    corrections.Add(new WordSuggestion(_asWritten[word], _counts[word], false, d));
                }
            }
        }

        // The word exactly as typed comes before those that extend it.
        var result = prefixed
            .OrderByDescending(s => Fold(s.Word).Length == query.Length)
            .ThenByDescending(s => s.Count)
            .ThenBy(s => s.Word.Length)
            .Take(most)
            .ToList();

        // Corrections only fill what the prefix matches left of most, nearest first, then
        // commonest.
        foreach (var s in corrections.OrderBy(s => s.Distance).ThenByDescending(s => s.Count).Take(Math.Max(0, most - result.Count)))
        {
            result.Add(s);
        }

        return result;
    }

    private static int CorrectionCap(int length) => length <= 3 ? 0 : length <= 6 ? 1 : 2;

    /// <summary>
    /// Hyphens count as word characters: treating the hyphen as a boundary would put
    /// 'operate' and 'co' in the index for 'co-operate'.
    /// </summary>
    private static bool IsWordCharacter(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '‐' || c == '‑';

    /// <summary>
    /// Lower-cased, diacritics stripped and Unicode normalised: 'naïve' and what someone
    /// types for it match.
    /// </summary>
    public static string Fold(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return string.Empty;
        }

        // Lower-cased before decomposing so that a capital with an accent folds like its small
        // letter.
        var decomposed = word.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(word.Length);

        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            // Removing the marks NFD split off leaves the base letter, so 'ï' becomes 'i'.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(c switch
            {
                // Letters that NFD decomposition does not split.
                'đ' or 'ð' => 'd',
                'ł' => 'l',
                'ø' => 'o',
                '‐' or '‑' => '-',
                _ => c,
            });
        }

        return builder.ToString();
    }

    /// <summary>
    /// The Levenshtein distance, but one that stops counting once it is more than the cap:
    /// a word further than that from the typed one is not a suggestion, and is never
    /// costed past where it stops mattering.
    /// </summary>
    private static int Distance(string a, string b, int cap)
    {
        // Lengths differing by more than the cap already need more edits than it allows.
        if (Math.Abs(a.Length - b.Length) > cap)
        {
            return cap + 1;
        }

        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            var rowMin = current[0];

            for (var j = 1; j <= b.Length; j++)
            {
                var substitution = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + substitution);
                rowMin = Math.Min(rowMin, current[j]);
            }

            // Every cell in a row is at least the row's minimum, so once it passes the cap the
            // final distance will too.
            if (rowMin > cap)
            {
                return cap + 1;
            }

            (previous, current) = (current, previous);
        }

        return previous[b.Length];
    }
}
