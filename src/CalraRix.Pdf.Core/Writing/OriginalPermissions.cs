using System.IO;
using System.Runtime.InteropServices;

namespace CalraRix.Pdf.Core.Writing;

/// <summary>
/// Refused before anything is written, so the folder is left with no temporary file.
/// </summary>
public sealed class ReadOnlyFileException(string path) : IOException("Keen cannot write to '" + System.IO.Path.GetFileName(path) + "' because its folder is shared read-only, so whatever Keen writes would only be thrown away. Use Save As to write it somewhere Keen can write.")
{
    public string Path { get; } = path;
}

public sealed class PermissionsNotKeptException(string path, string reason) : IOException(
    "Keen left '" + System.IO.Path.GetFileName(path) + "' as it was, because the saved copy would not have kept its permissions. " + reason)
{
    public string Path { get; } = path;
}

/// <summary>
/// Keen saves by writing the new file and putting it in place, never by writing
/// over the original, so what the original's permissions were has to be copied
/// onto the replacement: on Linux its owner, its group and its access list,
/// and everywhere but Windows its mode bits.
/// </summary>
internal static class OriginalPermissions
{
    private const string AccessAcl = "system.posix_acl_access";
    /// <summary>
    /// Linux errno values: ENODATA means no access list is set, ENOTSUP means the file system keeps
    /// none; neither counts as a failure to read one.
    /// </summary>
    private const int ENODATA = 61, ENOTSUP = 95;

    [DllImport("libc", SetLastError = true)]
    private static extern nint getxattr(string path, string name, byte[]? value, nuint size);

    [DllImport("libc", SetLastError = true)]
    private static extern int setxattr(string path, string name, byte[] value, nuint size, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int removexattr(string path, string name);

    /// <summary>
    /// What a new file is created as, before the original's permissions are
    /// copied onto it: readable and writable by its owner only, rather than
    /// read and write for everyone under the umask.
    /// </summary>
    public static UnixFileMode? CreateModeFor(string original)
    {
        // Null leaves the create mode to the platform default; a new file with no original has
        // nothing whose permissions need guarding until the copy.
        if (OperatingSystem.IsWindows() || !File.Exists(original))
        {
            return null;
        }

        return UnixFileMode.UserWrite | UnixFileMode.UserRead;
    }

    /// <summary><paramref name="original"/> must still exist.</summary>
    public static void CopyTo(string original, string replacement)
    {
        if (OperatingSystem.IsWindows() || !File.Exists(original))
        {
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            // Owner goes first: the mode bits are set last, so they are the original's and not
            // whatever changing the owner might leave behind.
            CopyOwner(original, replacement);
            CopyAccessAcl(original, replacement);
        }
        File.SetUnixFileMode(replacement, File.GetUnixFileMode(original));
    }

    private static void CopyOwner(string original, string replacement)
    {
        UnixFile.Info? was, now;
        try
        {
            was = UnixFile.Stat(original);
            now = UnixFile.Stat(replacement);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            was = null;
            now = null;
        }

        if (OwnerNeedsSetting(original, was, now))
        {
            if (!UnixFile.SetOwner(replacement, was.Value.Owner, was.Value.Group))
            {
                throw new PermissionsNotKeptException(original, "Keen could not give the new file its owner and group.");
            }
        }
    }

    /// <summary>
    /// Whether the replacement's owner or group differs from the original's;
    /// refuses when either could not be read.
    /// </summary>
    internal static bool OwnerNeedsSetting(string original, UnixFile.Info? was, UnixFile.Info? now)
    {
        // Not knowing the owner is treated as a refusal, so the replacement is never put in place
        // with an owner that may differ.
        if (was is not { } before || now is not { } after)
        {
            throw new PermissionsNotKeptException(original, "Keen could not read who owns it.");
        }
        return before.Owner != after.Owner || before.Group != after.Group;
    }

    private static void CopyAccessAcl(string original, string replacement)
    {
        // Called first with no buffer to learn the list's size; a negative result is an error and
        // zero is an empty value.
        nint length = getxattr(original, AccessAcl, null, 0);
        if (length < 0)
        {
            if (AclCouldNotBeRead(Marshal.GetLastPInvokeError()))
            {
                throw new PermissionsNotKeptException(original, "Keen could not read its access list.");
            }

            // No list.
            RemoveAccessAcl(original, replacement);
            return;
        }

        if (length == 0)
        {
            RemoveAccessAcl(original, replacement);
            return;
        }

        var acl = new byte[length];
        // Read again into the buffer; a list that grew or vanished in between returns an error
        // here, which is refused rather than copied in part.
        length = getxattr(original, AccessAcl, acl, (nuint)acl.Length);
        if (length <= 0 || setxattr(replacement, AccessAcl, acl, (nuint)length, 0) != 0)
        {
            throw new PermissionsNotKeptException(original, "Keen could not give the new file its access list.");
        }
    }

    private static void RemoveAccessAcl(string original, string replacement)
    {
        // ENODATA: the replacement had no list to remove.
        if (removexattr(replacement, AccessAcl) != 0 && AclCouldNotBeRead(Marshal.GetLastPInvokeError()))
        {
            throw new PermissionsNotKeptException(original, "Keen could not clear the access list the folder gave the new file.");
        }
    }

    /// <summary>
    /// True for every error except "no list" and "not supported", so a missing list is never
    /// confused with an unreadable one.
    /// </summary>
    internal static bool AclCouldNotBeRead(int error) =>
        error != ENODATA && error != ENOTSUP;
}
