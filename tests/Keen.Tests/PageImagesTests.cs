/*
 * Checks that a page rendered at a chosen scale and encoded as PNG or JPEG decodes to the pixel
 * size PageImages.PixelSize predicts, and that each file carries its resolution in its own density
 * fields, read back from the raw bytes.
 */
using CalraRix.Keen.Desktop;
using System.Buffers.Binary;
using CalraRix.Pdf.Rendering;
using SkiaSharp;

namespace Keen.Tests;

public sealed class PageImagesTests
{
    [Fact]
    public void A_rendered_page_is_encoded_at_its_size_with_its_resolution()
    {
        var pdf = CommandPdfs.Pages(1, 612, 792);
        // The scale is dots per inch over PDF's 72 points per inch, so one page renders at two
        // resolutions.
        using var at150 = new PdfRenderSession(pdf, 150 / 72.0);
        using var at96 = new PdfRenderSession(pdf, 96 / 72.0);

        var png = PageImages.Encode(at150.RenderPage(0), PageImageFormat.Png, 150);
        var jpeg = PageImages.Encode(at96.RenderPage(0), PageImageFormat.Jpeg, 96);

        using (var picture = SKBitmap.Decode(png))
        {
            Assert.Equal(PageImages.PixelSize(612, 792, 150), (picture.Width, picture.Height));
        }

        // pHYs: dots per metre both ways, unit 1 (metre); 150 dpi is 5906 per metre.
        var phys = png.AsSpan().IndexOf("pHYs"u8);
        // IndexOf gives −1 when the chunk is absent. The chunk's data starts 4 bytes after its
        // type name: X density, then Y density, then the unit byte.
        Assert.True(phys > 0);
        Assert.Equal(5906u, BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(phys + 4)));
        Assert.Equal(5906u, BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(phys + 8)));
        Assert.Equal(1, png[phys + 12]);

        using (var picture = SKBitmap.Decode(jpeg))
        {
            Assert.Equal(PageImages.PixelSize(612, 792, 96), (picture.Width, picture.Height));
        }

        // JFIF: unit 1 (inch), then the densities.
        Assert.Equal(1, jpeg[13]);
        // In a JFIF header, byte 13 is the unit and bytes 14 to 17 hold the two big-endian 16-bit
        // densities.
        Assert.Equal(96, BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(14)));
        Assert.Equal(96, BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(16)));
    }
}
