namespace CalraRix.Pdf.Rendering.Helper;

using System.Runtime.CompilerServices;
using System.Security.Cryptography;

/// <summary>
/// The framing of the helper's streams, shared by both ends: every message is a
/// four-byte length followed by that many bytes, and the helpers here write and read
/// the values inside a frame.
/// </summary>
internal static class HelperWire
{
    /// <summary>A frame longer than this is taken as proof of a broken stream, not declined.</summary>
    public const int MaxFrame = 1 << 30;

    /// <summary>Frames up to this size are read into a buffer of their claimed length at once.</summary>
    const int WholeFrame = 1 << 24;

    /// <summary>Writes one complete frame to the stream and flushes it.</summary>
    public static void WriteFrame(Stream to, MemoryStream body)
    {
        // The length prefix uses the machine's byte order, so both ends must share an endianness.
        Span<byte> length = stackalloc byte[sizeof(int)];
        // The cast assumes the body is shorter than 2 GiB.
        BitConverter.TryWriteBytes(length, (int)body.Length);
        to.Write(length);
        // Writes the whole buffer no matter what the stream position is.
        body.WriteTo(to);
        to.Flush();
    }

    /// <summary>The next frame's bytes, or <c>null</c> once the stream has ended at a frame's edge.</summary>
    public static byte[] ReadFrame(Stream from)
    {
        // The length prefix is read in a loop so that partial reads are handled.
        Span<byte> length = stackalloc byte[sizeof(int)];
        var filled = 0;
        while (filled < length.Length)
        {
            var read = from.Read(length[filled..]);
            // An end before any length byte, or in the middle of the prefix, both count as a clean
            // end.
            if (read is 0) { return null!; }
            filled += read;
        }
        var claimed = BitConverter.ToInt32(length);
        // Negative or oversized lengths mean the stream is out of step, and it cannot be
        // resynchronised.
        if (claimed < 0 || claimed > MaxFrame) { throw new InvalidDataException($"A frame of {claimed} bytes was claimed."); }

        // At most 16 MiB is allocated up front. A short stream throws from ReadExactly.
        if (claimed <= WholeFrame)
        {
            var small = new byte[claimed];
            from.ReadExactly(small);
            return small;
        }
        // Grown as the bytes arrive, rather than allocated as claimed: a broken
        // stream's four bytes alone do not get a gigabyte allocated.
        var body = new byte[WholeFrame];
        var received = 0;
        while (received < claimed)
        {
            // Doubles toward the claimed size. A 40 MiB frame grows 16 → 32 → 40 MiB.
            if (received == body.Length) { Array.Resize(ref body, (int)Math.Min(claimed, body.Length * 2L)); }
            var read = from.Read(body, received, body.Length - received);
            if (read is 0) { throw new EndOfStreamException($"A frame of {claimed} bytes ended after {received}."); }
            received += read;
        }
        return body;
    }

    /// <summary>A block of bytes — its length, then the bytes.</summary>
    public static void WriteBytes(this BinaryWriter to, byte[] bytes)
    {
        to.Write(bytes.Length);
        to.Write(bytes);
    }

    /// <summary>The counterpart of <c>WriteBytes</c> — the length is read as claimed and then checked against what the frame actually holds.</summary>
    public static byte[] ReadBytes(this BinaryReader from)
    {
        var count = from.ReadInt32();
        // The remaining length comes from the frame's own stream, so the reader must sit on a
        // seekable buffer.
        if (count < 0 || count > from.BaseStream.Length - from.BaseStream.Position)
        { throw new InvalidDataException("A block longer than its frame."); }
        return from.ReadBytes(count);
    }

    /// <summary>A string or an absence — <c>null</c> is written as absent, and read back as it.</summary>
    public static void WriteOptional(this BinaryWriter to, string text)
    {
        // The presence flag goes first, so a null string is written as a single false byte.
        to.Write(text is not null);
        if (text is null) { return; }
        // Encoded into a pinned buffer that is zeroed afterwards, so no copy of the text is left behind.
        var encoded = PinnedBytes(System.Text.Encoding.UTF8.GetByteCount(text));
        try
        {
            System.Text.Encoding.UTF8.GetBytes(text.AsSpan(), encoded);
            // The 7-bit length followed by UTF-8 bytes is the layout BinaryReader.ReadString
            // expects.
            to.Write7BitEncodedInt(encoded.Length);
            to.Write(encoded);
        }
        finally { CryptographicOperations.ZeroMemory(encoded); }
    }

    /// <summary>
    /// A byte array the garbage collector may not move, so that clearing it clears the
    /// only copy of what it held.
    /// </summary>
    public static byte[] PinnedBytes(int length) => GC.AllocateArray<byte>(length, pinned: true);

    /// <summary>The counterpart of <c>WriteOptional</c>.</summary>
    public static string ReadOptional(this BinaryReader from) => from.ReadBoolean() ? from.ReadString() : null!;

    /// <summary>A list of rectangles: a count, then four numbers for each.</summary>
    public static void WriteRects(this BinaryWriter to, IReadOnlyList<TextRect> rects)
    {
        to.Write(rects.Count);
        foreach (var rect in rects)
        {
            to.Write(rect.X);
            to.Write(rect.Y);
            to.Write(rect.Width);
            to.Write(rect.Height);
        }
    }

    /// <summary>The counterpart of <c>WriteRects</c>.</summary>
    public static IReadOnlyList<TextRect> ReadRects(this BinaryReader from)
    {
        // Each rectangle takes 32 bytes, so a frame with 320 bytes left allows at most 10.
        var count = from.CheckedCount(smallestItem: sizeof(double) * 4);
        var rects = new List<TextRect>(count);
        for (var index = 0; index < count; index++)
        { rects.Add(new TextRect(from.ReadDouble(), from.ReadDouble(), from.ReadDouble(), from.ReadDouble())); }
        return rects;
    }

    /// <summary>A declared count, checked against what the rest of the frame can hold; one that does not fit throws <c>InvalidDataException</c>.</summary>
    public static int CheckedCount(this BinaryReader from, int smallestItem)
    {
        var count = from.ReadInt32();
        // Integer division rounds down, so a partial item is never counted.
        if (count < 0 || count > (from.BaseStream.Length - from.BaseStream.Position) / smallestItem)
        { throw new InvalidDataException($"A count of {count} that the frame cannot hold."); }
        return count;
    }
}

/// <summary>Raised when the helper gives up on a request.</summary>
public sealed class HelperGaveUpException(string message) : Exception(message);
