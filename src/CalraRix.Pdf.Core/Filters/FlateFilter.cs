using System.IO.Compression;
using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Filters;

/// <summary>The Flate filter (zlib around deflate), and nothing else.</summary>
internal static class FlateFilter
{
    public static byte[] Encode(byte[] input)
    {
        using var output = new MemoryStream();

        // `leaveOpen`, or the stream would be gone before anything could be read back out of it.
        using (var deflate = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(input, 0, input.Length);

        // Disposing ZLibStream writes the last block and the checksum, so output is read only
        // after that using has ended.
        return output.ToArray();
    }

    public static byte[] Decode(byte[] input, long limit)
    {
        // With no budget, the limit is the only bound, and the error reports a file size of 0.
        return Decode(input, new InflateSink(limit, budget: null, keep: true, chargeAsKept: true, tooLarge: null)).Kept();
    }

    /// <summary>The one decode: kept or only counted, with or without a budget to charge.</summary>
    internal static InflateSink Decode(byte[] input, InflateSink sink)
    {
        try
        {
            // Flate is zlib; read it as that first and fall back to raw deflate.
            Inflate(input, 0, zlib: true, sink);
            return sink;
        }
        catch (InvalidDataException)
        {
            // A zlib header that is sound, with a broken stream behind it: read past the header as raw deflate.
            if (TryInflateInsideTheWrapper(input, sink)) return sink;

            // Output from the failed attempts is dropped so Count and the kept bytes start from
            // zero.
            sink.StartAgain();
            Inflate(input, 0, zlib: false, sink);
            return sink;
        }
    }

    /// <summary>For input that announced itself as zlib but has deflate inside it.</summary>
    static bool TryInflateInsideTheWrapper(byte[] input, InflateSink sink)
    {
        if (input.Length < 6) return false;

        var first = input[0];
        // These are the RFC 1950 header checks: CM is 8, (CMF*256 + FLG) is a multiple of 31, and
        // FDICT is clear.
        if ((first & 0x0F) != 8) return false;                // the method is deflate
        if (((first << 8) + input[1]) % 31 != 0) return false; // the header's check bits hold
        if ((input[1] & 0x20) != 0) return false;             // no preset dictionary

        sink.StartAgain();
        try
        {
            // This skips the two header bytes and reads what follows as raw deflate.
            Inflate(input, 2, zlib: false, sink);
            // Producing nothing counts as failing, so the caller goes on to read raw deflate from
            // byte 0.
            return sink.Count > 0;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    static void Inflate(byte[] input, int offset, bool zlib, InflateSink sink)
    {
        using var data = new MemoryStream(input, offset, input.Length - offset, writable: false);
        using Stream inflate = zlib
            ? new ZLibStream(data, CompressionMode.Decompress)
            : new DeflateStream(data, CompressionMode.Decompress);

        // The pool may hand back more than 64 KB; reads use the whole length, and the buffer is
        // always returned.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            int read;
            while ((read = inflate.Read(buffer, 0, buffer.Length)) > 0) sink.Write(buffer.AsSpan(0, read));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}

/// <summary>What a decode finds the moment it unpacks it, with or without keeping what came out.</summary>
/// <remarks>
/// One decode, one of two uses:
/// <list type="bullet">
/// <item>What the document keeps is held, in pieces of a fixed size.</item>
/// <item>What only has to be read is counted as it goes by.</item>
/// </list>
/// <para>
/// And what counts is cumulative: the stream's own filters are not what can be bound by themselves, because
/// the same compressed stream pointed at by 16 different names is 16 copies in memory. Nothing remembers the
/// first one, so only a running total is something that actually fits.
/// </para>
/// </remarks>
internal sealed class InflateSink(long limit, DecodeBudget? budget, bool keep, bool chargeAsKept,
    Func<PdfTooLargeException>? tooLarge)
{
    readonly long _limit = limit;
    readonly DecodeBudget? _budget = budget;
    readonly Func<PdfTooLargeException>? _tooLarge = tooLarge;
    readonly bool _chargeAsKept = chargeAsKept;

    /// <summary>What is kept is held in pieces of this size.</summary>
    const int PieceSize = 1 << 20;

    readonly List<byte[]>? _pieces = keep ? [] : null;
    int _inLastPiece;

    /// <summary>How much has come out so far.</summary>
    public long Count { get; private set; }

    /// <summary>Count the PDF objects as well: what a structure stream is read back for is those.</summary>
    public bool CountsObjects { get; init; }

    public void Write(ReadOnlySpan<byte> chunk)
    {
        // The check comes before counting, so Count never passes _limit. Writing it as a
        // subtraction also stays correct when _limit is long.MaxValue.
        if (chunk.Length > _limit - Count)
            throw _tooLarge?.Invoke()
                ?? new PdfTooLargeException(TooLargeKind.Unpacked, _limit, 0,
                    "it unpacks to more than " + DecodeBudget.Size(_limit));

        Count += chunk.Length;
        _budget?.Charge(chunk.Length, _chargeAsKept);

        if (_pieces != null) Keep(chunk);
        if (CountsObjects) CountObjects(chunk);

    }

    // Each word, and each '<' or '[' that opens a dictionary or an array, counts as one object.
    // A word runs until white space, one of those openers, or a delimiter.
    bool _inWord;
    long _objects;

    void CountObjects(ReadOnlySpan<byte> chunk)
    {
        long found = 0;
        foreach (var ch in chunk)
        {
            // These are the PDF white-space bytes.
            var wordEnded = ch is PdfCharacters.Nul or PdfCharacters.Tab or PdfCharacters.LineFeed or PdfCharacters.FormFeed or PdfCharacters.CarriageReturn or PdfCharacters.Space;
            var wordStarts = ch is (byte)'<' or (byte)'[';
            if (wordStarts) found++;                     // a dictionary or an array
            var inWord = !wordEnded && !wordStarts && ch is not ((byte)'(' or (byte)')' or (byte)'>' or (byte)']' or (byte)'{' or (byte)'}');
            // _inWord lives across calls, so a word split between two chunks counts once. "<< /A 1
            // >>" counts 4.
            if (inWord && !_inWord) found++;
            _inWord = inWord;
        }

        _objects += found;
        _budget?.ChargeObjects(found);
    }

    /// <summary>For another way round once something has gone wrong.</summary>
    public void StartAgain()
    {
        Count = 0;
        _pieces?.Clear();
        _inLastPiece = 0;
    }

    void Keep(ReadOnlySpan<byte> chunk)
    {
        while (chunk.Length > 0)
        {
            // A new piece is started only when none exists or the last one is full.
            if (_pieces!.Count == 0 || _inLastPiece == PieceSize)
            {
                _pieces.Add(new byte[PieceSize]);
                _inLastPiece = 0;
            }

            var copy = Math.Min(chunk.Length, PieceSize - _inLastPiece);
            chunk[..copy].CopyTo(_pieces[^1].AsSpan(_inLastPiece));
            _inLastPiece += copy;
            chunk = chunk[copy..];
        }
    }

    public byte[] Kept()
    {
        if (_pieces == null) throw new InvalidOperationException("This sink only counts.");

        // One array, for good: the pieces are let go once they are copied.
        var output = new byte[Count];
        var at = 0;
        for (var p = 0; p < _pieces.Count; p++)
        {
            // Every piece but the last is full.
            var length = p == _pieces.Count - 1 ? _inLastPiece : PieceSize;
            _pieces[p].AsSpan(0, length).CopyTo(output.AsSpan(at));
            at += length;
        }
        // Once this runs the pieces are gone, and Count is not reset.
        _pieces.Clear();
        return output;
    }
}
