namespace CalraRix.Pdf.Core.Writing;

/// <summary>Whether two paths name the same file, so a file already open is not opened a second time.</summary>
public static class FileIdentity
{
    /// <summary>
    /// The same file when the system says so (device and inode), which sees through links and other spellings;
    /// otherwise the same full path once links are followed, ignoring case on Windows.
    /// </summary>
    public static bool Same(string a, string b)
    {
        if (!OperatingSystem.IsWindows() && UnixFile.Stat(a) is { } first && UnixFile.Stat(b) is { } second)
        {
            return first.Device == second.Device && first.Inode == second.Inode;
        }

        return string.Equals(
            SafeFile.ThroughLinks(Path.GetFullPath(a)),
            SafeFile.ThroughLinks(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
