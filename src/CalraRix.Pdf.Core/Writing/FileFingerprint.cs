using System.Buffers.Binary;

namespace CalraRix.Pdf.Core.Writing;

/// <summary>
/// Exactly what is on disk right now, as far as it can be told without reading the file: its size, when it was
/// last written and, where the system says, which file it is (device and inode), so a file put in its place is
/// told apart too.
/// </summary>
public static class FileFingerprint
{
    public static byte[] OfFile(string path)
    {
        var info = new FileInfo(path);
        var stat = OperatingSystem.IsWindows() ? null : UnixFile.Stat(path);
        var bytes = new byte[32];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, info.Length);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), info.LastWriteTimeUtc.Ticks);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(16), stat?.Device ?? 0);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(24), stat?.Inode ?? 0);
        return bytes;
    }
}

/// <summary>The file that was opened is no longer where it was, so nothing is written in its place.</summary>
public sealed class FileMissingOnDiskException(string path) : IOException(
    "Keen did not save '" + System.IO.Path.GetFileName(path) + "' because it is no longer on disk where it was opened from.")
{
    public string Path { get; } = path;
}

/// <summary>Another program changed the file since it was opened, so it is not written over unasked.</summary>
public sealed class FileChangedOnDiskException(string path) : IOException(
    "Keen did not save '" + System.IO.Path.GetFileName(path) + "' because another program changed it since it was opened.")
{
    public string Path { get; } = path;
}
