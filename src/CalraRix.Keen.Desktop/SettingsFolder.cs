namespace CalraRix.Keen.Desktop;

/// <summary>
/// Where Keen's settings and logs live, resolved when they are first asked for rather than
/// once for the whole run.
/// </summary>
internal static class SettingsFolder
{
    /// <summary>A root that tests set in place of the user's own folders.</summary>
    internal static string? RootForTests { get; set; }

    /// <summary>
    /// Lazy runs the resolution once, at first use, so RootForTests only counts if it is set before
    /// Path, File or Logs is first read.
    /// </summary>
    private static readonly Lazy<string?> Resolved = new(() =>
    {
        if (RootForTests is { } root) return MadePrivate(System.IO.Path.Combine(root, "settings"));
        return MadePrivate(Resolve(ApplicationData(Environment.SpecialFolder.ApplicationData)));
    });

    private static readonly Lazy<string?> ResolvedLogs = new(() =>
    {
        // MadePrivate only returns null when given null, so the null-forgiving operator holds for
        // a test root.
        if (RootForTests is { } root) return System.IO.Path.Combine(MadePrivate(System.IO.Path.Combine(root, "local"))!, "logs");
        // The local data folder, not the roaming one: logs stay on this machine.
        string? local = MadePrivate(Resolve(ApplicationData(Environment.SpecialFolder.LocalApplicationData)));
        // Without a local data folder there is no log folder either, rather than a relative
        // "logs".
        return local is null ? null : System.IO.Path.Combine(local, "logs");
    });

    /// <summary>Where Keen's settings file lives, or null if the user's folder could not be used.</summary>
    public static string? Path => Resolved.Value;
    /// <summary>Where Keen keeps its own log files, or null without a local root.</summary>
    public static string? Logs => ResolvedLogs.Value;
    /// <summary>
    /// Null when there is no settings folder, so callers must handle a missing file path too.
    /// </summary>
    public static string? File(string name) => Path is { } folder ? System.IO.Path.Combine(folder, name) : null;

    /// <summary>
    /// Keen's folder under the given data folder - only when that is an absolute path;
    /// an empty or relative one gives null.
    /// </summary>
    internal static string? Resolve(string? applicationData) => string.IsNullOrEmpty(applicationData) || !System.IO.Path.IsPathFullyQualified(applicationData) ? null : System.IO.Path.Combine(applicationData, "Keen");

    /// <summary>
    /// Outside Windows, creates the folder for its owner alone and narrows an existing one
    /// that others may use (chmod 700); on Windows the folder is left as it is. Failures are
    /// ignored and the folder is returned either way.
    /// </summary>
    internal static string? MadePrivate(string? folder)
    {
        if (folder is null || OperatingSystem.IsWindows()) return folder;
        try
        {
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // CreateDirectory leaves an existing folder's mode alone, so it is read and
            // narrowed when it grants anything beyond the owner.
            if ((System.IO.File.GetUnixFileMode(folder) & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)) != 0)
                System.IO.File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch { }
        return folder;
    }

    /// <summary>
    /// The given special folder, created if it is missing, or null if it cannot be had.
    /// </summary>
    internal static string? ApplicationData(Environment.SpecialFolder folder)
    {
        // The Create option makes a missing special folder; a failure gives null, which Resolve
        // then turns into no folder.
        try { return Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create); }
        catch { return null; }
    }
}
