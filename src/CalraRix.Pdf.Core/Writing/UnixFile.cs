using System.Runtime.InteropServices;

namespace CalraRix.Pdf.Core.Writing;

/// <summary>libc file calls the BCL lacks on Unix: file metadata (<c>statx</c>) and
/// owner/group setting (<c>chown</c>).</summary>
internal static class UnixFile
{
    private const int AtFdCwd = -100;
    private const uint StatxBasicStats = 0x7FF;

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int statx(int directory, string path, int flags, uint mask, byte[] buffer);

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int chown(string path, uint owner, uint group);

    /// <summary>Owner, group, device, and inode number of <paramref name="path"/>; following symlinks.</summary>
    public static Info? Stat(string path)
    {
        // statx fills a 256-byte struct, so the buffer must be at least that size or the call
        // writes past it.
        var buffer = new byte[256];
        // A relative path resolves against the current directory because of AtFdCwd; flags 0
        // follows symlinks. Any failure yields null rather than throwing.
        if (statx(AtFdCwd, path, 0, StatxBasicStats, buffer) != 0) return null;
        // The offsets are the uid, gid, device major/minor and inode fields of the statx struct.
        // The device number packs major into the high 32 bits and minor into the low 32.
        return new Info(
            BitConverter.ToUInt32(buffer, 0x14),
            BitConverter.ToUInt32(buffer, 0x18),
            ((ulong)BitConverter.ToUInt32(buffer, 0x88) << 32) | BitConverter.ToUInt32(buffer, 0x8c),
            BitConverter.ToUInt64(buffer, 0x20));
    }

    /// <summary>Sets owner and group; following symlinks.</summary>
    public static bool SetOwner(string path, uint owner, uint group) => chown(path, owner, group) == 0;

    internal readonly record struct Info(uint Owner, uint Group, ulong Device, ulong Inode);
}
