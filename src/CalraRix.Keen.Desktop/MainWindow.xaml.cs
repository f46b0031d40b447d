using Avalonia.Controls;

namespace CalraRix.Keen.Desktop;

public partial class MainWindow : Window
{
}

/// <summary>Items as dropped onto the window, sorted into local files, a count of dropped folders,
/// and a count of items that have no local path.</summary>
internal sealed record Dropped(System.Collections.Generic.IReadOnlyList<string> Files, int Folders, int Elsewhere)
{
    /// <summary>Sorts dropped items into files and folders, which open very differently.
    /// Whether an item is a folder is known already, so nothing here touches the disk.</summary>
    public static Dropped Sort(System.Collections.Generic.IEnumerable<Avalonia.Platform.Storage.IStorageItem> items)
        => Sort(System.Linq.Enumerable.Select(items, item => new Item(
            item is Avalonia.Platform.Storage.IStorageFolder,
            Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(item))));

    /// <summary>
    /// Items are sorted in the order given, so the file paths keep the order of the drop.
    /// </summary>
    public static Dropped Sort(System.Collections.Generic.IEnumerable<Item> items)
    {
        var files = new System.Collections.Generic.List<string>();
        int folders = 0, elsewhere = 0;
        foreach (var item in items)
        {
            // Folder is checked first, so a folder with a local path is still counted as a folder
            // and never opened as a file.
            if (item.IsFolder) folders++;
            else if (!string.IsNullOrWhiteSpace(item.LocalPath)) files.Add(item.LocalPath!);
            else elsewhere++;       // no local path to open from
        }
        // An empty drop gives no files and zero counts, for which Why returns null.
        return new Dropped(files, folders, elsewhere);
    }

    /// <summary>An item dropped onto the window, reduced to what <see cref="Sort(System.Collections.Generic.IEnumerable{Item})"/> needs.</summary>
    public readonly record struct Item(bool IsFolder, string? LocalPath);

    /// <summary>Why some of what was dropped could not be opened, or nothing to say. Names no
    /// file, because a drop can be many of them.</summary>
    public string? Why()
    {
        // Both kinds together get one combined message rather than two, since only one string is
        // returned.
        if (Folders > 0 && Elsewhere > 0)
            return "Folders and items that are not files on this computer cannot be opened. "
                 + "Drop the PDFs themselves.";
        // Singular or plural is chosen from the count, so one folder reads "A folder … in it" and
        // three read "Folders … in them".
        if (Folders > 0)
            return $"{(Folders == 1 ? "A folder" : "Folders")} cannot be opened. "
                 + "Drop the PDFs in "
                 + (Folders == 1 ? "it" : "them")
                 + " instead.";
        if (Elsewhere > 0)
            return "That is not a file on this computer. Save it first, then open the saved file.";
        // Nothing to explain when every item was a local file, even if there were none.
        return null;
    }
}
