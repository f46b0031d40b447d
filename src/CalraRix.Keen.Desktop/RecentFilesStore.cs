using System.Text.Json;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The shell's two lists, in one small JSON file in the settings folder.
///
/// Every failure here reads as an empty list and writes nothing: a menu without history is a lesser outcome than
/// a crashed shell, and opening the document is unaffected either way.
/// </summary>
internal static class RecentFilesStore
{
    public static RecentFilesState Load()
    {
        try
        {
            // Pruning happens on load, for display only; the file on disk keeps entries for paths
            // that are missing now.
            return RecentFiles.PruneMissing(ReadRaw(), File.Exists);
        }
        catch
        {
            return RecentFilesState.Empty;
        }
    }

    public static void Add(string path) => Update(state => RecentFiles.Add(state, path));

    public static void Pin(string path) => Update(state => RecentFiles.Pin(state, path));

    public static void Unpin(string path) => Update(state => RecentFiles.Unpin(state, path));

    /// <summary>Clear Recent leaves the pinned section intact.</summary>
    public static void Clear() => Update(RecentFiles.ClearRecent);

    /// <summary>
    /// Read, change and write happen on every call, with no caching; any failure drops the change
    /// silently.
    /// </summary>
    private static void Update(Func<RecentFilesState, RecentFilesState> change)
    {
        try
        {
            // The raw list, unpruned: a volume that is unplugged for the afternoon keeps its history.
            Write(change(ReadRaw()));
        }
        catch
        {
        }
    }

    private static RecentFilesState ReadRaw()
    {
        try
        {
            string? path = FilePath;
            if (path is null || !File.Exists(path))
                return RecentFilesState.Empty;

            RecentList? stored = JsonSerializer.Deserialize<RecentList>(File.ReadAllText(path));
            if (stored is null)
                return RecentFilesState.Empty;

            // Either list may be absent from the file; a missing one reads as empty rather than
            // failing the load.
            return new RecentFilesState(stored.Pinned ?? new List<string>(), stored.Paths ?? new List<string>());
        }
        catch
        {
            return RecentFilesState.Empty;
        }
    }

    private static void Write(RecentFilesState state)
    {
        string? path = FilePath;
        if (path is null)
            return;

        // GetDirectoryName is non-null here because FilePath is a file inside the settings folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Paths is the recent list on disk; the record's parameter order is Recent first, then
        // Pinned.
        SafeFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(new RecentList([.. state.Recent], [.. state.Pinned])));
    }

    private static string? FilePath => SettingsFolder.File("recent.json");

    // Pinned is optional on disk so list files written before pins existed keep loading.
    private sealed record RecentList(List<string>? Paths, List<string>? Pinned);
}
