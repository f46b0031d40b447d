namespace CalraRix.Pdf.Core.Filters;

/// <summary>
/// Undoes the predictors a Flate stream's /DecodeParms name [PDF32000-1:2008 7.4.4.4]: 1 is none, 2 is TIFF's
/// horizontal differencing, and 10 to 15 are PNG's per-row filters, where every row opens with a byte naming its
/// own filter whatever the number says. A row is the samples of <c>columns</c> pixels of <c>colors</c> components
/// at <c>bits</c> each, padded to whole bytes; a final row the data cuts short is undone as far as it goes.
/// </summary>
internal static class Predictor
{
    /// <summary>Refuses parameters no predictor can run with, without touching any data.</summary>
    public static void Check(int predictor, int colors, int bits, int columns) =>
        RowBytes(predictor, colors, bits, columns);

    /// <summary>The stream's bytes with its predictor undone; the output is never longer than the input.</summary>
    public static byte[] Apply(byte[] data, int predictor, int colors, int bits, int columns)
    {
        // The same checks as Check, so a stream a counting pass admits is one this pass can run.
        int rowBytes = RowBytes(predictor, colors, bits, columns);
        return predictor switch
        {
            1 => data,
            2 => Tiff(data, colors, bits, rowBytes, (long)colors * columns),
            _ => Png(data, (int)Math.Max(1, (long)colors * bits / 8), rowBytes)
        };
    }

    /// <summary>Bytes a row holds, after checking the parameters; 0 for predictor 1, which has no rows.</summary>
    private static int RowBytes(int predictor, int colors, int bits, int columns)
    {
        if (predictor is not (1 or 2 or (>= 10 and <= 15)))
            throw new PdfFormatException($"Unknown predictor {predictor}");
        if (predictor == 1) return 0;
        if (colors < 1)
            throw new PdfFormatException($"A predictor's /Colors must be at least 1, not {colors}");
        if (bits is not (1 or 2 or 4 or 8 or 16))
            throw new PdfFormatException($"A predictor's /BitsPerComponent must be 1, 2, 4, 8 or 16, not {bits}");
        if (columns < 1)
            throw new PdfFormatException($"A predictor's /Columns must be at least 1, not {columns}");
        // colors * bits fits a long, so the product with columns is checked before it is taken; one byte is kept
        // free for the PNG filter-type byte.
        long pixelBits = (long)colors * bits;
        if (pixelBits > (long.MaxValue - 7) / columns || (pixelBits * columns + 7) / 8 >= int.MaxValue)
            throw new PdfFormatException($"A predictor row of {columns} pixels of {colors} components is too long");
        return (int)((pixelBits * columns + 7) / 8);
    }

    /// <summary>TIFF predictor 2: every component but a row's first is stored as its difference from the same
    /// component of the pixel before.</summary>
    private static byte[] Tiff(byte[] data, int colors, int bits, int rowBytes, long rowSamples)
    {
        var output = (byte[])data.Clone();
        for (int start = 0; start < output.Length; start += rowBytes)
        {
            int end = (int)Math.Min(output.Length, (long)start + rowBytes);
            if (bits == 8)
            {
                for (int i = start + colors; i < end; i++)
                    output[i] += output[i - colors];
            }
            else if (bits == 16)
            {
                // Two bytes a sample, high byte first; the sum wraps at 16 bits.
                for (int i = start + 2 * colors; i + 1 < end; i += 2)
                {
                    int sum = ((output[i] << 8) | output[i + 1]) + ((output[i - 2 * colors] << 8) | output[i + 1 - 2 * colors]);
                    output[i] = (byte)(sum >> 8);
                    output[i + 1] = (byte)sum;
                }
            }
            else
            {
                // Samples packed from each byte's top bit; each adds the one `colors` samples before it.
                // The padding after a row's last sample is left as it is.
                int mask = (1 << bits) - 1, samples = (int)Math.Min(rowSamples, (end - start) * 8L / bits);
                for (int s = colors; s < samples; s++)
                {
                    int value = (Sample(output, start, s, bits, mask) + Sample(output, start, s - colors, bits, mask)) & mask;
                    int at = start + s * bits / 8, shift = 8 - bits - s * bits % 8;
                    output[at] = (byte)((output[at] & ~(mask << shift)) | (value << shift));
                }
            }
        }
        return output;
    }

    private static int Sample(byte[] data, int start, int index, int bits, int mask) =>
        (data[start + index * bits / 8] >> (8 - bits - index * bits % 8)) & mask;

    /// <summary>PNG predictors: each row opens with its filter type (0 None, 1 Sub, 2 Up, 3 Average, 4 Paeth), and
    /// the output leaves those bytes out. Sub and Paeth look one pixel back, <paramref name="pixelBytes"/> bytes.</summary>
    private static byte[] Png(byte[] data, int pixelBytes, int rowBytes)
    {
        long rows = (data.Length + (long)rowBytes) / (rowBytes + 1L);
        var output = new byte[data.Length - rows];
        var previous = new byte[rowBytes];
        int read = 0, written = 0;
        while (read < data.Length)
        {
            int type = data[read++];
            int length = Math.Min(rowBytes, data.Length - read);
            for (int i = 0; i < length; i++)
            {
                int left = i >= pixelBytes ? output[written + i - pixelBytes] : 0;
                int up = previous[i];
                int upLeft = i >= pixelBytes ? previous[i - pixelBytes] : 0;
                int raw = data[read + i];
                output[written + i] = (byte)(type switch
                {
                    0 => raw,
                    1 => raw + left,
                    2 => raw + up,
                    3 => raw + (left + up) / 2,
                    4 => raw + Paeth(left, up, upLeft),
                    _ => throw new PdfFormatException($"Unknown PNG row filter {type}")
                });
            }
            Array.Copy(output, written, previous, 0, length);
            read += length;
            written += length;
        }
        return output;
    }

    /// <summary>Whichever of left, up and upper-left lies nearest to left + up - upper-left, in that order on a tie.</summary>
    private static int Paeth(int left, int up, int upLeft)
    {
        int estimate = left + up - upLeft;
        int toLeft = Math.Abs(estimate - left), toUp = Math.Abs(estimate - up), toUpLeft = Math.Abs(estimate - upLeft);
        return toLeft <= toUp && toLeft <= toUpLeft ? left : toUp <= toUpLeft ? up : upLeft;
    }
}
