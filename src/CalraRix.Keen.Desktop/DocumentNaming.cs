namespace CalraRix.Keen.Desktop;

/// <summary>
/// Names for what Keen makes from a document: the file name a save or an export suggests, and the
/// words that say which pages a new document was taken from.
/// </summary>
internal static class DocumentNaming
{
    /// <summary>
    /// The file name to suggest: the open file's own name, else the display name with the
    /// characters a file name cannot hold taken out, else "Untitled.pdf"; always ending in ".pdf".
    /// </summary>
    public static string SuggestFileName(string? path, string? displayName)
    {
        var name = path is not null ? Path.GetFileName(path) : displayName;
        if (name is not null)
        {
            var invalid = Path.GetInvalidFileNameChars();
            name = new string(name.Where(c => !invalid.Contains(c) && c is not ('\\' or '/' or ':')).ToArray()).Trim();
        }

        if (string.IsNullOrEmpty(name))
        {
            return "Untitled.pdf";
        }

        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf";
    }

    /// <summary>"page 3" for one page, "pages 1-3,7" for more; the pages are numbered from 0.</summary>
    public static string DescribePages(IReadOnlyList<int> pages)
    {
        var sorted = pages.Distinct().Order().ToList();
        return (sorted.Count == 1 ? "page " : "pages ") + PageRange.Format(sorted);
    }
}
