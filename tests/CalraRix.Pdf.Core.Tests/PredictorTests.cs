using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Tests;

public class PredictorTests
{
    [Fact]
    public void ReadsACrossReferenceStreamWithPngUpRows()
    {
        // Catalog, pages, one page, then the xref stream as object 4; rows of /W [1 2 1] under predictor 12.
        var pdf = new StringBuilder("%PDF-1.7\n");
        string[] bodies =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        ];
        // The first row is object 0 as a free entry: type 0, offset 0, generation 255.
        var rows = new List<byte[]> { new byte[] { 0, 0, 0, 255 } };
        for (int i = 0; i < bodies.Length; i++)
        {
            // Type 1, then the offset as two big-endian bytes taken before the object is appended,
            // then generation 0. Offsets must stay below 65536.
            rows.Add([1, (byte)(pdf.Length >> 8), (byte)pdf.Length, 0]);
            pdf.Append($"{i + 1} 0 obj\n{bodies[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        rows.Add([1, (byte)(xref >> 8), (byte)xref, 0]);
        // Predictor 12 is PNG Up, so every row gets filter type 2. With the default one colour of
        // 8 bits, a pixel is one byte and a row is four.
        byte[] filtered = Png(rows.SelectMany(r => r).ToArray(), 4, 1, rows.Select(_ => 2).ToArray());
        string data = Encoding.Latin1.GetString(FlateFilter.Encode(filtered));
        pdf.Append($"4 0 obj\n<< /Type /XRef /Size 5 /Root 1 0 R /W [1 2 1] /Filter /FlateDecode " +
                   $"/DecodeParms << /Predictor 12 /Columns 4 >> /Length {data.Length} >>\nstream\n{data}\nendstream\nendobj\n" +
                   $"startxref\n{xref}\n%%EOF\n");

        var document = PdfDocument.Load(Encoding.Latin1.GetBytes(pdf.ToString()));

        Assert.False(document.WasRecovered);
        Assert.Equal(1, document.PageCount);
    }

    [Fact]
    public void UndoesEveryPngRowFilterAndTiffDifferencing()
    {
        // Two pixels of three 8-bit colours a row, over five rows, one for each PNG filter type.
        byte[] raw = Enumerable.Range(0, 30).Select(i => (byte)(i * 37 % 251)).ToArray();
        // Predictor 15 lets each row name its own PNG filter, so the decoder has to follow the
        // type byte on every row.
        byte[] png = Png(raw, 6, 3, [0, 1, 2, 3, 4]);
        // 4-bit samples, two colours, three pixels a row (three bytes), differenced per colour.
        int[] samples = [1, 15, 3, 2, 9, 0, 7, 7, 1, 14, 5, 5];
        // Row starts (i % 6 < 2, the first pixel's two colours) are kept as they are; every other
        // sample is the difference from the same colour one pixel back, masked to 4 bits. For
        // example 3 - 1 = 2, and 2 - 15 = -13, which & 15 gives 3.
        int[] differences = samples.Select((s, i) => i % 6 < 2 ? s : (s - samples[i - 2]) & 15).ToArray();

        Assert.Equal(raw, Decoded(png, "/Predictor 15 /Colors 3 /Columns 2"));
        Assert.Equal(Nibbles(samples), Decoded(Nibbles(differences), "/Predictor 2 /Colors 2 /BitsPerComponent 4 /Columns 3"));
    }

    [Fact]
    public void RefusesParametersNoPredictorTakes()
    {
        // 7 is neither the TIFF predictor nor one of the PNG ones, and 3 is not a bit depth the
        // predictors accept.
        Assert.Throws<PdfFormatException>(() => Decoded([0, 1, 2], "/Predictor 7 /Columns 2"));
        Assert.Throws<PdfFormatException>(() => Decoded([0, 1, 2], "/Predictor 12 /BitsPerComponent 3 /Columns 2"));
        Assert.Throws<PdfFormatException>(() => Predictor.Check(12, 1, 8, 0));
    }

    /// <summary>A Flate stream with these /DecodeParms, read from a loaded document and decoded as it decodes streams.</summary>
    private static byte[] Decoded(byte[] unpacked, string parameters)
    {
        string data = Encoding.Latin1.GetString(FlateFilter.Encode(unpacked));
        var document = PdfDocument.Load(TestPdfs.Write(
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [] /Count 0 >>",
            $"<< /Filter /FlateDecode /DecodeParms << {parameters} >> /Length {data.Length} >>\nstream\n{data}\nendstream",
        ]));
        // The stream is the third object written, so it is number 3.
        return StreamDecoder.Decode((PdfStream)document.Objects[3].Value, document.NewDecodeBudget());
    }

    /// <summary>PNG filtering of <paramref name="raw"/> in rows of <paramref name="rowBytes"/>, each row by its type.</summary>
    private static byte[] Png(byte[] raw, int rowBytes, int pixelBytes, int[] types)
    {
        var output = new List<byte>();
        // raw must be a whole number of rows; a partial last row would index past its end.
        for (int row = 0; row * rowBytes < raw.Length; row++)
        {
            output.Add((byte)types[row]);
            for (int i = 0; i < rowBytes; i++)
            {
                int at = row * rowBytes + i;
                // Bytes left of the first pixel and above the first row count as 0, as PNG
                // defines.
                int left = i >= pixelBytes ? raw[at - pixelBytes] : 0, up = row > 0 ? raw[at - rowBytes] : 0;
                int upLeft = i >= pixelBytes && row > 0 ? raw[at - rowBytes - pixelBytes] : 0;
                int p = left + up - upLeft;
                // On ties Paeth prefers left, then up, then upper-left.
                int paeth = Math.Abs(p - left) <= Math.Abs(p - up) && Math.Abs(p - left) <= Math.Abs(p - upLeft) ? left
                    : Math.Abs(p - up) <= Math.Abs(p - upLeft) ? up : upLeft;
                // The byte cast wraps the difference mod 256; the decoder undoes it by adding mod
                // 256.
                output.Add((byte)(raw[at] - types[row] switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => paeth, _ => 0 }));
            }
        }
        return output.ToArray();
    }

    private static byte[] Nibbles(int[] samples) =>
        samples.Chunk(2).Select(pair => (byte)(pair[0] << 4 | pair[1])).ToArray();
}
