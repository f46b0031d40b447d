using System.Runtime.InteropServices;

namespace CalraRix.Pdf.Core.Writing;

/// <summary>
/// A save is written through a temporary file in the original's folder and put
/// in place by replacing the original with it, so that a save that fails
/// part-way never leaves a half-written file behind. The original's
/// permissions are copied onto the temporary file the moment before the move
/// (<see cref="OriginalPermissions"/>).
/// </summary>
public static class SafeFile
{
    private const string TempSuffix = ".keen-tmp";

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="path"/> the same way a
    /// document is saved: through a temporary file that is then moved into place.
    /// </summary>
    public static void Write(string path, byte[] bytes)
    {
        // Written without a read-back check, as nothing here parses the bytes.
        Replace(ThroughLinks(Path.GetFullPath(path)), output => output.Write(bytes), null);
    }

    /// <summary>
    /// Writes through a temporary file in the original's folder and only then
    /// puts it in place, so a save that fails part-way never leaves a
    /// half-written PDF behind.
    /// </summary>
    /// <param name="check">
    /// Run over the finished temporary file, before it is put in place, so
    /// that a save that cannot be read back never becomes the original either.
    /// </param>
    public static void Replace(string full, Action<Stream> write, Action<string>? check)
    {
        string folder = Path.GetDirectoryName(full)
            ?? throw new IOException("Cannot determine which folder to write '" + full + "' into.");

        // A file that may not be written is refused before anything is written.
        if (File.Exists(full) && PdfWriter.IsReadOnly(full))
        {
            throw new ReadOnlyFileException(full);
        }

        // Runs before the new temporary file exists, so it can never be among those removed.
        RemoveAbandonedTemps(folder, Path.GetFileName(full));

        // Hidden, beside the original, and with a random part so that no two
        // saves share a temporary file.
        string temp = Path.Combine(folder, "." + Path.GetFileName(full) + "."
                                           + Guid.NewGuid().ToString("N") + TempSuffix);

        // CreateNew fails rather than reuse a file already at that name.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };

        // Readable and writable by its owner only, until the original's
        // permissions are copied onto it.
        if (OriginalPermissions.CreateModeFor(full) is { } mode)
        {
            options.UnixCreateMode = mode;
        }

        try
        {
            using (var output = new FileStream(temp, options))
            {
                write(output);
                // Flushed to disk before the move, so a crash cannot leave the original replaced
                // by a file whose data never reached disk.
                output.Flush(flushToDisk: true);
            }

            // Runs before permissions are copied or anything moves; if it throws, the catch below
            // deletes the temporary file and the original is untouched.
            check?.Invoke(temp);

            if (File.Exists(full))
            {
                // The original's owner, access list and mode go onto the
                // replacement before it takes the original's place.
                OriginalPermissions.CopyTo(full, temp);
                // Replaces within one folder, so readers see either the old file or the new one,
                // never a mix.
                File.Replace(temp, full, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temp, full);
            }

            // Syncs the folder entry too, or after a crash the rename itself might not have
            // reached disk.
            FlushFolder(folder);
        }
        catch
        {
            // Any failure, including a refused check, removes the temporary file and rethrows with
            // the original left as it was.
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// The file at the end of <c>full</c>'s chain of file system links, which
    /// is what has to be written in its stead for the link to stay whole.
    /// </summary>
    public static string ThroughLinks(string full)
    {
        try
        {
            var at = new FileInfo(full);
            // A link whose final target is gone falls through to the path itself, so the save
            // writes over the link.
            if (at.LinkTarget is not null && at.ResolveLinkTarget(returnFinalTarget: true) is { Exists: true } end)
            {
                return end.FullName;
            }
        }
        catch (IOException)
        {
            // A link that cannot be followed is written as the path itself.
        }
        return full;
    }

    /// <summary>
    /// Removes temporary files left behind by an earlier save that stopped
    /// before it could put them in place or delete them, in this folder only,
    /// and only ones clearly made by Keen for this file name and older than
    /// <see cref="AbandonedAfter"/>, so that the temporary file of a save still
    /// in progress is never removed out from under it.
    /// </summary>
    internal static void RemoveAbandonedTemps(string directory, string name)
    {
        string prefix = "." + name + ".";
        try
        {
            foreach (string file in Directory.EnumerateFiles(directory, "*" + TempSuffix))
            {
                string onDisk = Path.GetFileName(file);
                // Matches exactly the names made in Replace: prefix, 32 lowercase hex characters
                // from a "N" formatted Guid, then the suffix.
                if (onDisk.Length == prefix.Length + 32 + TempSuffix.Length
                    && onDisk.StartsWith(prefix, StringComparison.Ordinal)
                    && !onDisk.AsSpan(prefix.Length, 32).ContainsAnyExcept("0123456789abcdef")
                    && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > AbandonedAfter)
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the folder cannot be read, then neither can Keen, and the
            // write itself decides what gets said about that.
        }
    }

    private static void FlushFolder(string directory)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            int directoryDescriptor = open(directory, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
            if (directoryDescriptor < 0)
            {
                return;
            }

            // A failed fsync is not reported: the file is already in place, and this only makes
            // the rename more durable.
            fsync(directoryDescriptor);
            close(directoryDescriptor);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not Linux after all.
        }
    }

    private const int O_RDONLY = 0;
    private const int O_DIRECTORY = 0x10000;
    private const int O_CLOEXEC = 0x80000;

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int descriptor);

    [DllImport("libc")]
    private static extern int close(int descriptor);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Long enough that a slow save still in progress, writing its temporary file, is not mistaken
    /// for an abandoned one.
    /// </summary>
    private static readonly TimeSpan AbandonedAfter = TimeSpan.FromMinutes(10);
}
