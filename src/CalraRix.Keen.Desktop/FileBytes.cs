namespace CalraRix.Keen.Desktop;

/// <summary>Reads a file's bytes, and says why when it cannot.</summary>
internal static class FileBytes
{
    /// <summary>The whole file, read at once.</summary>
    public static byte[] Read(string path)
    {
        // The length is checked before opening, so an empty file or one larger than any array gets
        // a reason instead of a failed allocation.
        var length = new FileInfo(path).Length;
        if (length == 0)
        {
            throw new IOException("the file is empty, or is not a file Keen can read.");
        }

        if (length > Array.MaxLength)
        {
            throw new IOException("the file is larger than Keen can open.");
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A stream that cannot seek gives no reliable length, so it is refused with the same words
        // as an empty file.
        if (!stream.CanSeek)
        {
            throw new IOException("the file is empty, or is not a file Keen can read.");
        }

        var bytes = new byte[length];
        // The file can shrink between measuring and reading; a short read returns only the bytes
        // actually read.
        var read = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        return read == bytes.Length ? bytes : [.. bytes[..read]];
    }

    /// <summary>
    /// The subtype a combined part is given in place of its own; none is ever chosen, so the
    /// document keeps what it has.
    /// </summary>
    public static string? ReadSubtypeOverride() => null;
}
