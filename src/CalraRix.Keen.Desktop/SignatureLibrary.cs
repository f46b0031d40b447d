namespace CalraRix.Keen.Desktop;

/// <summary>
/// The signatures that are waiting on the shelf, and what is wrong with the shelf.
///
/// A library that keeps going when something is in the way is a library you trust; one that
/// stops when one thing is broken teaches its owner not to keep pictures of their signature
/// in it at all - and their own menu is where they learn that.
/// </summary>
public sealed record SignatureShelf(string? Folder, string? FolderProblem,
    IReadOnlyList<Signature> Shown, int NotShown);

/// <summary>
/// The shelf of signatures, and what stands between the file that is there and a menu that
/// can offer it.
///
/// Reading is pure (a folder in, what is on it out) so it can be measured against files
/// nobody had to go and find.
/// </summary>
public static class SignatureLibrary
{
    /// <summary>How many the menu offers at most - a menu is there to be chosen from.</summary>
    public const int MaxShown = 20;

    /// <summary>Where the shelf is when nobody has said otherwise - Keen's own folder inside
    /// its settings folder.</summary>
    internal static string? DefaultFolder => SettingsFolder.File("Signatures");

    /// <summary>
    /// What is on the shelf, without answering for any one of them: each picture is looked at
    /// to say whether it is a signature Keen can draw with, because a menu that offers
    /// something it will refuse is the menu lying to its owner. A missing folder is a problem
    /// only when the user chose it.
    /// </summary>
    public static SignatureShelf Read(string? folder, bool chose, Func<byte[], string?> problemOf)
    {
        ArgumentNullException.ThrowIfNull(problemOf);
        List<string> found;
        try
        {
            // Directory.Exists is false for a null folder too, so a null with chose false gives an
            // empty shelf with no problem.
            if (!Directory.Exists(folder))
                return new(folder, chose ? "The signatures folder was not found." : null, [], 0);
            // Only .png files, ordered by name as the user reads it.
            found = [.. Directory.EnumerateFiles(folder!)
                .Where(f => string.Equals(Path.GetExtension(f), ".png", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.CurrentCultureIgnoreCase)];
        }
        catch (Exception ex)
        {
            // Any failure while listing, such as denied access, becomes the shelf's problem rather
            // than an exception.
            return new(folder, "The signatures folder cannot be read: " + ex.Message, [], 0);
        }
        // Only the first MaxShown are examined; the rest are counted.
        List<Signature> shown = [.. found.Take(MaxShown).Select(path => Examine(path, problemOf))];
        return new(folder, null, shown, found.Count - shown.Count);
    }

    static Signature Examine(string path, Func<byte[], string?> problemOf)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // A file that cannot be read is kept on the shelf with its reason, so one bad picture does
        // not stop the rest.
        try { return new(name, path, problemOf(FileBytes.Read(path))); }
        catch (Exception ex)
        { return new(name, path, "cannot be read: " + ex.Message); }
    }

    /// <summary>
    /// Brings a picture onto the shelf - copied in under a name not yet taken there - and
    /// returns its path there. A picture already in the folder is its own answer, so
    /// choosing one already on the shelf does not keep a second.
    /// </summary>
    public static string AddTo(string folder, string sourcePath)
    {
        string source = Path.GetFullPath(sourcePath);
        // A picture already in the folder is not copied again.
        if (string.Equals(Path.GetDirectoryName(source), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return source;
        Directory.CreateDirectory(folder);
        // The new name is chosen against the names already in the folder, so it does not collide
        // with any of them.
        string target = Path.Combine(folder, Signatures.FileNameFor(Path.GetFileName(source), Directory.EnumerateFiles(folder).Select(Path.GetFileName)!));
        // The name is one not taken, and overwrite stays off so a conflict never replaces
        // someone's existing signature file.
        File.Copy(source, target, overwrite: false);
        return target;
    }
}
