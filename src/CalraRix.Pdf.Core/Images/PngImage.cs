using System.Buffers.Binary;
using System.Globalization;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Images;

/// <summary>PNG pictures, the format whose transparency JPEG lacks: a chart or a logo on
/// no background at all. PDF carries a picture as samples and may carry a second picture
/// of one channel that shapes what the first shows &#8212; the alpha, left out where it
/// says nothing, so a picture with meaningless alpha costs a page nothing.</summary>
/// <remarks>Every layout short of interlacing: sixteen-bit samples take their top eight
/// bits; an interlaced picture's rows do not come out of one inflate in order, so it is
/// left out rather than decoded wrong.</remarks>
internal static class PngImage
{
    internal const long MaxPixels = 64_000_000L;
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>The picture a PNG file stands for.</summary>
    /// <exception cref="PdfFormatException">Not a PNG file, cut short, or carrying a
    /// layout Keen does not decode.</exception>
    public static DecodedImage Decode(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        // The eight-byte signature is checked before any chunk is read.
        if (png.Length < Signature.Length ||
            !png.Take(Signature.Length).SequenceEqual(Signature))
            throw new PdfFormatException("This is not a PNG file", 0);

        Header header = default;
        byte[]? palette = null, transparency = null;
        var data = new MemoryStream();
        bool sawHeader = false;

        int offset = Signature.Length;
        // A chunk needs eight bytes of length and type before its contents; a tail shorter than
        // that ends the walk.
        while (offset + 8 <= png.Length)
        {
            int length = ReadInt(png, offset);
            string type = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
            int contents = offset + 8;
            // The length is read signed, so a value with the top bit set reads negative and is
            // rejected here instead of being used as an offset.
            if (length < 0 || contents + length > png.Length)
                throw new PdfFormatException($"PNG chunk '{type}' runs past the end of the file", offset);

            switch (type)
            {
                // A second header replaces the first; the last one read is used.
                case "IHDR": header = ReadHeader(png, contents, length); sawHeader = true; break;
                case "PLTE": palette = png.AsSpan(contents, length).ToArray(); break;
                case "tRNS": transparency = png.AsSpan(contents, length).ToArray(); break;
                // Image data may be split over several chunks; they are joined in file order
                // before inflating.
                case "IDAT": data.Write(png, contents, length); break;
            }

            // Nothing after IEND is read.
            if (type == "IEND") break;
            // Each chunk ends in a four-byte checksum, which is stepped over without being
            // checked.
            offset = contents + length + 4; // past the contents and their checksum
        }

        if (!sawHeader)
            throw new PdfFormatException("PNG file has no header chunk", 0);
        if (data.Length == 0)
            throw new PdfFormatException("PNG file has no image data", 0);

        int channels = ChannelsOf(header.ColourType);
        // Bytes per row, rounded up to whole bytes: 3 channels at 8 bits over 100 pixels is 300; 1
        // channel at 1 bit over 10 pixels is 2.
        long rowBytes = ((long)channels * header.BitDepth * header.Width + 7) / 8;
        // Each row carries one extra filter-type byte in front, so 100 rows of 300 bytes inflate
        // to 30,100 bytes; inflate is capped there.
        long withFilters = header.Height * (rowBytes + 1);
        byte[] joined;
        // Exceeding the cap means more data than the header's size allows, reported as a format
        // error naming that size.
        try { joined = FlateFilter.Decode(data.ToArray(), withFilters); }
        catch (PdfTooLargeException)
        {
            throw new PdfFormatException(string.Create(CultureInfo.InvariantCulture,
                $"This PNG holds more image data than its {header.Width:N0} by {header.Height:N0} pixels need"), 0);
        }

        // Predictor 15 undoes PNG's per-row filters, each row choosing its own.
        byte[] rows = Predictor.Apply(joined, 15, channels, header.BitDepth, header.Width);
        return Build(header, channels, rows, palette, transparency);
    }

    private static Header ReadHeader(byte[] png, int start, int length)
    {
        if (length < 13) throw new PdfFormatException("PNG header chunk is too short", start);

        var header = new Header(ReadInt(png, start), ReadInt(png, start + 4),
                                png[start + 8], png[start + 9]);
        if (header.Width <= 0 || header.Height <= 0)
            throw new PdfFormatException("PNG image has no size", start);
        // Checked in long so a large width times height cannot overflow before the comparison.
        if ((long)header.Width * header.Height > MaxPixels)
            throw new PdfFormatException(string.Create(CultureInfo.InvariantCulture,
                $"This picture is {header.Width:N0} by {header.Height:N0} pixels; Keen places pictures of up to {MaxPixels / 1_000_000} megapixels"), start);
        // The interlace method is the header's thirteenth byte.
        if (png[start + 12] != 0)
            throw new PdfFormatException("Interlaced PNG images are not supported", start);
        if (header.BitDepth is not (1 or 2 or 4 or 8 or 16))
            throw new PdfFormatException($"PNG bit depth {header.BitDepth} is not supported", start);
        if (header.ColourType is not (0 or 2 or 3 or 4 or 6))
            throw new PdfFormatException($"PNG colour type {header.ColourType} is not supported", start);
        return header;
    }

    /// <summary>The samples a colour type holds per pixel, alpha included.</summary>
    private static int ChannelsOf(int colourType) => colourType switch
    {
        0 or 3 => 1,
        4 => 2,
        2 => 3,
        _ => 4 // 6, RGBA
    };

    private static DecodedImage Build(Header header, int channels, byte[] rows,
                                      byte[]? palette, byte[]? transparency)
    {
        int width = header.Width, height = header.Height, pixels = width * height;
        byte[] samples = Widen(rows, header, channels);

        return header.ColourType switch
        {
            // Indexed pictures are expanded through their palette, whatever depth their
            // indices are, and a colour whose index lies at or past the table's end is
            // left black.
            3 => FromPalette(width, height, samples, palette, transparency),
            0 => new DecodedImage(width, height, 1, samples,
                                  ColourKeyAlpha(samples, 1, pixels, transparency, header.BitDepth)),
            2 => new DecodedImage(width, height, 3, samples,
                                  ColourKeyAlpha(samples, 3, pixels, transparency, header.BitDepth)),
            4 => Split(width, height, samples, 1),
            _ => Split(width, height, samples, 3)
        };
    }

    /// <summary>One sample a byte, the way a PDF picture carries it &#8212; sixteen-bit
    /// samples keep their top eight bits, and sub-byte depths are scaled to the full byte
    /// except for palette indices.</summary>
    private static byte[] Widen(byte[] rows, Header header, int channels)
    {
        int width = header.Width, height = header.Height;
        // Eight-bit rows already hold one byte per sample and pass through as they are.
        if (header.BitDepth == 8) return rows;

        var samples = new byte[width * height * channels];
        int rowBytes = (channels * header.BitDepth * width + 7) / 8;
        if (header.BitDepth == 16)
        {
            for (int row = 0; row < height; row++)
                for (int channel = 0; channel < width * channels; channel++)
                    samples[row * width * channels + channel] = rows[row * rowBytes + channel * 2];
            return samples;
        }

        // At depth 2 the mask is 3, and a sample of 2 widens to 2 * 255 / 3 = 170.
        int mask = (1 << header.BitDepth) - 1;
        for (int row = 0; row < height; row++)
        {
            int bitAt = 0;
            for (int channel = 0; channel < width * channels; channel++)
            {
                // Samples are packed from the top bit of each byte; bitAt restarts at every row
                // because rows are padded to whole bytes.
                int value = (rows[row * rowBytes + bitAt / 8] >> (8 - header.BitDepth - bitAt % 8)) & mask;
                bitAt += header.BitDepth;
                // An index needs no scaling; a sample carrying a colour does.
                samples[row * width * channels + channel] =
                    (byte)(header.ColourType == 3 ? value : value * 255 / mask);
            }
        }
        return samples;
    }

    /// <summary>A picture whose samples carry their own transparency, a byte each which
    /// comes out the other side of the split as the alpha picture.</summary>
    private static DecodedImage Split(int width, int height, byte[] samples, int colourComponents)
    {
        int pixels = width * height, stride = colourComponents + 1;
        var colour = new byte[pixels * colourComponents];
        var alpha = new byte[pixels];
        for (int pixel = 0; pixel < pixels; pixel++)
        {
            for (int component = 0; component < colourComponents; component++)
                colour[pixel * colourComponents + component] = samples[pixel * stride + component];
            alpha[pixel] = samples[pixel * stride + colourComponents];
        }
        return new DecodedImage(width, height, colourComponents, colour, Meaningful(alpha));
    }

    private static DecodedImage FromPalette(int width, int height, byte[] indices,
                                            byte[]? palette, byte[]? transparency)
    {
        if (palette is null)
            throw new PdfFormatException("PNG image is indexed but carries no palette", 0);

        int pixels = width * height;
        var colour = new byte[pixels * 3];
        var alpha = new byte[pixels];
        for (int pixel = 0; pixel < pixels; pixel++)
        {
            int index = indices[pixel], entry = index * 3;
            // Entries that would read past the palette's end stay at zero, which is black.
            if (entry + 2 < palette.Length)
            {
                colour[pixel * 3] = palette[entry];
                colour[pixel * 3 + 1] = palette[entry + 1];
                colour[pixel * 3 + 2] = palette[entry + 2];
            }
            // A palette's transparency lists one byte per entry, stopping where the table does.
            alpha[pixel] = transparency is not null && index < transparency.Length ? transparency[index] : (byte)0xFF;
        }
        return new DecodedImage(width, height, 3, colour, Meaningful(alpha));
    }

    /// <summary>The colour a picture declares transparent as a picture of its own &#8212;
    /// one byte per pixel, transparent where every one of the declared samples matches. A
    /// tRNS too short for the colour type is ignored, so the picture keeps its full
    /// opacity.</summary>
    private static byte[]? ColourKeyAlpha(byte[] samples, int components, int pixels,
                                          byte[]? transparency, int bitDepth)
    {
        // The key is two bytes per sample; for grey one pair, for RGB three.
        if (transparency is null || transparency.Length < components * 2) return null;

        // The key is compared with the samples as widened: at sixteen bits it is the
        // key's own high byte, and at a shallow depth the value is spread over the whole
        // byte.
        var key = new byte[components];
        int maximum = (1 << bitDepth) - 1;
        for (int component = 0; component < components; component++)
        {
            // At depth 4 a key of 15 widens to 255, matching how Widen spread the samples.
            int value = transparency[component * 2] << 8 | transparency[component * 2 + 1];
            key[component] = (byte)(bitDepth < 8 ? value * 255 / maximum
                                  : bitDepth == 16 ? value >> 8 : value);
        }

        var alpha = new byte[pixels];
        for (int pixel = 0; pixel < pixels; pixel++)
        {
            bool transparent = true;
            // A pixel is transparent only when every component matches the key.
            for (int component = 0; component < components && transparent; component++)
                transparent = samples[pixel * components + component] == key[component];
            alpha[pixel] = transparent ? (byte)0x00 : (byte)0xFF;
        }
        return Meaningful(alpha);
    }

    /// <summary>null where every pixel of the alpha is fully opaque.</summary>
    private static byte[]? Meaningful(byte[] alpha) =>
        Array.TrueForAll(alpha, value => value == 0xFF) ? null : alpha;

    /// <summary>
    /// Big-endian, as all PNG integers are; a top byte of 128 or more yields a negative int.
    /// </summary>
    private static int ReadInt(byte[] bytes, int at) =>
        bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];

    private readonly record struct Header(int Width, int Height, int BitDepth, int ColourType);
}
