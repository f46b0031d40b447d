namespace CalraRix.Keen.Desktop;

/// <summary>Everything the menus need — the pinned and the recent list.</summary>
public sealed record RecentFilesState(IReadOnlyList<string> Pinned, IReadOnlyList<string> Recent)
{
    public static readonly RecentFilesState Empty = new([], []);
}

/// <summary>
/// The rules behind recent files and the menu's pins, kept out of the shell so they are tested as plain data.
/// Paths are compared without regard to case, so the same file never shows up twice.
/// </summary>
public static class RecentFiles
{
    /// <summary>Thirty deep.</summary>
    public const int MaxRecent = 30;

    /// <summary>At most fifteen pinned slots.</summary>
    public const int MaxPinned = 15;

    /// <summary>
    /// A path already in Recent moves to the head rather than repeating; the list is then cut to
    /// thirty, so the oldest entry falls off.
    /// </summary>
    public static RecentFilesState Add(RecentFilesState state, string path)
    {
        if (Contains(state.Pinned, path))
            return state;   // Already in the top section; the same path never appears in both.

        List<string> recent = Without(state.Recent, path);
        recent.Insert(0, path);
        return state with { Recent = Cap(recent, MaxRecent) };
    }

    /// <summary>
    /// False both when the path is already pinned and when all fifteen slots are full; Pin makes
    /// the same test and leaves the state unchanged.
    /// </summary>
    public static bool CanPin(RecentFilesState state, string path)
        => !Contains(state.Pinned, path) && state.Pinned.Count < MaxPinned;

    public static RecentFilesState Pin(RecentFilesState state, string path)
    {
        if (!CanPin(state, path))
            return state;

        List<string> pinned = Without(state.Pinned, path);
        pinned.Add(path);               // The freshest pin appends last.
        // The path leaves Recent as it is pinned, keeping the rule that a path sits in at most one
        // list.
        return new RecentFilesState(pinned, Without(state.Recent, path));
    }

    public static RecentFilesState Unpin(RecentFilesState state, string path)
    {
        if (!Contains(state.Pinned, path))
            return state;

        // Back to the head of Recent.
        List<string> recent = Without(state.Recent, path);
        recent.Insert(0, path);
        // Unpinning can push Recent past thirty, so it is capped again; the oldest entry is
        // dropped.
        return new RecentFilesState(Without(state.Pinned, path), Cap(recent, MaxRecent));
    }

    public static RecentFilesState ClearRecent(RecentFilesState state) => state with { Recent = [] };

    /// <summary>Moved or deleted files leave the shortlist, so it never opens into a dead end.</summary>
    public static RecentFilesState PruneMissing(RecentFilesState state, Func<string, bool> exists)
        => new(state.Pinned.Where(exists).ToList(), state.Recent.Where(exists).ToList());

    private static bool Contains(IReadOnlyList<string> paths, string path)
        => paths.Contains(path, PathComparer);

    private static List<string> Without(IReadOnlyList<string> paths, string path)
        => paths.Where(p => !PathComparer.Equals(p, path)).ToList();

    /// <summary>
    /// Trims in place and returns the same list, so callers pass only lists they own.
    /// </summary>
    private static List<string> Cap(List<string> paths, int max)
    {
        if (paths.Count > max)
            paths.RemoveRange(max, paths.Count - max);

        return paths;
    }

    /// <summary>
    /// Ordinal and case-blind: "C:\A.pdf" and "c:\a.pdf" count as one path.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;
}
