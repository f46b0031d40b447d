using CalraRix.Pdf.Rendering.Helper;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Thrown by the desktop's save step when the copy that was written does not draw the pages as they were shown, so that
/// the save can be abandoned (leaving the file as it was and the document unsaved) or accepted anyway.
/// </summary>
/// <remarks>
/// An <see cref="IOException"/>, so that every caller which already treats "the file could not be written" as something to
/// handle handles this the same way.
/// </remarks>
internal sealed class SavedCopyDiffersException : IOException
{
    /// <summary>What the comparison found, page by page.</summary>
    public PageDifference Difference { get; }

    /// <summary>Where the copy that did not match was kept, if it could be.</summary>
    public string? Kept { get; }

    /// <summary>What the comparison found for <paramref name="name"/>, and where the copy went, if it was kept.</summary>
    public SavedCopyDiffersException(PageDifference difference, string name, string? kept)
        : base(Words(difference, name, kept))
    {
        Difference = difference;
        Kept = kept;
    }

    /// <summary>The message names what was compared, and where the copy went.</summary>
    private static string Words(PageDifference difference, string name, string? kept) =>
        difference.Reason + ", so " + name + " was left as it was." +
        (kept is null ? string.Empty : " The saved copy is kept as " + Path.GetFileName(kept) + " beside it, for you to look at.");

    /// <summary>
    /// Keeps the copy that did not match, as a new file beside the one that was going to be saved — never over it — so
    /// that "it looked the same" is something the user can check rather than something they have to take on trust.
    /// </summary>
    public static string? Keep(string path, byte[] written)
    {
        try
        {
            // Resolving to a full path first means a bare file name still yields its folder; a
            // null folder, as for a root, becomes an empty string.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(path);

            // Many attempts, rather than giving up on the first clash: an earlier copy may already sit under the same
            // name.
            for (int attempt = 1; attempt < 100; attempt++)
            {
                string candidate = Path.Combine(directory,
                    attempt == 1 ? $"{stem} (saved copy that did not match).pdf" : $"{stem} (saved copy that did not match) {attempt}.pdf");
                FileStreamOptions options = new()
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                };
                // On Unix the copy is readable and writable by its owner alone.
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;

                try
                {
                    using FileStream stream = new(candidate, options);
                    stream.Write(written);
                    return candidate;
                }
                catch (IOException) when (File.Exists(candidate))
                {
                    // Taken — try the next one along rather than give up.
                }
            }
        }
        catch (Exception)
        {
            // Folder not writable: no copy is kept, and what the check found is still what is said.
        }

        return null;
    }
}
