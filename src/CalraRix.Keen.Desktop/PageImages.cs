using System.Buffers.Binary;
using System.Runtime.InteropServices;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Writing;
using CalraRix.Pdf.Rendering;
using SkiaSharp;
using PdfPageSizes = CalraRix.Pdf.Rendering.PdfPageSizes;

namespace CalraRix.Keen.Desktop;

/// <summary>How a picture is written out.</summary>
public enum PageImageFormat
{
  Png,
  Jpeg
}

/// <summary>
///   Makes rendered PDF pages into PNG and JPEG files at a chosen picture size. Each
///   page is rendered at the size asked for, and the resolution is written into the
///   picture.
/// </summary>
public static class PageImages
{
  /// <summary>The resolutions offered for a picture, in dots per inch.</summary>
  public static readonly int[] Resolutions = [72, 96, 150, 300, 600];

  /// <summary>The resolution new picture exports start at (150 dpi).</summary>
  public const int DefaultResolution = 150;

  /// <summary>The quality a JPEG is written at.</summary>
  public const int JpegQuality = 90;

  /// <summary>The most pixels a picture may be, so a sheet too large to save is said so.</summary>
  public const long MaxPixels = 120_000_000;

  /// <summary>The eight bytes that open a PNG.</summary>
  private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

  /// <summary>
  /// The chunk type that carries a PNG's physical pixel size; finding these four bytes anywhere in
  /// the file is taken to mean the resolution is already given.
  /// </summary>
  private static ReadOnlySpan<byte> PngChunkTag => "pHYs"u8;

  /// <summary>The file extension a format is written with.</summary>
  public static string Extension(PageImageFormat format) => format == PageImageFormat.Png ? "png" : "jpg";

  /// <summary>How many pixels wide and high a page comes out at a resolution.</summary>
  public static (int Width, int Height) PixelSize(double widthPoints, double heightPoints, int dpi) =>
    (PdfPageSizes.PixelsFor(widthPoints, dpi / 72d),
     PdfPageSizes.PixelsFor(heightPoints, dpi / 72d));

  /// <summary>A picture's file name: the document it came from, the page, and the format it is written in.</summary>
  public static string FileName(string path, string displayName, int pageIndex, int pageCount, PageImageFormat format)
  {
    var baseName = Path.GetFileNameWithoutExtension(DocumentNaming.SuggestFileName(path, displayName));
    // Page numbers are padded to the width of the page count, so a 120-page document gives "007"
    // and the files sort in page order; a single page gets no padding.
    var pageNumber = (pageIndex + 1).ToString().PadLeft(pageCount > 1 ? pageCount.ToString().Length : 1, '0');
    return $"{baseName} - page {pageNumber}.{Extension(format)}";
  }

  /// <summary>A rendered page made into the bytes of a PNG or a JPEG.</summary>
  public static byte[] Encode(RenderedPage page, PageImageFormat format, int dpi)
  {
    // Opaque BGRA at four bytes a pixel, the layout the rendered page is expected to hold, so its
    // bytes can be copied across unchanged.
    using var bitmap = new SKBitmap(new SKImageInfo(page.Width, page.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
    // A bitmap with padded rows or a buffer of another length would garble or overrun the copy, so
    // either one stops here.
    if (bitmap.RowBytes != page.Width * 4 || page.Bgra.Length != bitmap.ByteCount)
    {
      throw new InvalidOperationException("The page could not be made into a picture.");
    }

    // Fills the bitmap's own pixel memory; this is only sound because the size check above held.
    Marshal.Copy(page.Bgra, 0, bitmap.GetPixels(), page.Bgra.Length);
    using var data = format == PageImageFormat.Png
      ? bitmap.Encode(SKEncodedImageFormat.Png, 100)
      : bitmap.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
    // Encode can return null when Skia cannot write the picture, and that is reported the same way
    // as a layout mismatch.
    if (data?.ToArray() is not { } bytes)
    {
      throw new InvalidOperationException("The page could not be made into a picture.");
    }

    return format == PageImageFormat.Png ? WithPngResolution(bytes, dpi) : WithJpegResolution(bytes, dpi);
  }

  /// <summary>Writes the bytes to the file, replacing one already there.</summary>
  public static void WriteFile(string path, byte[] bytes) => SafeFile.Write(path, bytes);

  /// <summary>The dots per metre a dpi is; PNG's measurement is in metres, not inches.</summary>
  private static uint DotsPerMetre(int dpi) => (uint)Math.Round(dpi / 0.0254);

  /// <summary>A PNG, with the resolution written into it.</summary>
  internal static byte[] WithPngResolution(byte[] png, int dpi)
  {
    // Something that is not a PNG, or a PNG that already gives its resolution, is left as it is.
    if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(PngSignature) || png.AsSpan().IndexOf(PngChunkTag) >= 0)
    {
      // 33 bytes is the eight-byte signature plus the whole header chunk: 4 length, 4 type, 13
      // content, 4 CRC.
      return png;
    }

    // A chunk's length, its type, its content, and a CRC over the type and the content.
    var density = DotsPerMetre(dpi);
    // 21 bytes: a 4-byte length, the 4-byte type, 9 bytes of content (two 4-byte densities and a
    // unit byte), then a 4-byte CRC.
    var chunk = new byte[4 + 4 + 9 + 4];
    BinaryPrimitives.WriteUInt32BigEndian(chunk, 9);
    PngChunkTag.CopyTo(chunk.AsSpan(4));
    BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8), density);
    BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(12), density);
    // Unit 1 means the densities are per metre; at 150 dpi each one is 150 / 0.0254 ≈ 5906.
    chunk[16] = 1;
    // The CRC covers the type and the content, the 13 bytes from offset 4, but not the length.
    BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(17), Crc32(chunk.AsSpan(4, 13)));

    // Right after the header chunk.
    var marked = new byte[png.Length + chunk.Length];
    // The resolution chunk has to come before the image data, so it goes straight after the header
    // chunk.
    png.AsSpan(0, 33).CopyTo(marked.AsSpan(0));
    chunk.AsSpan().CopyTo(marked.AsSpan(33));
    png.AsSpan(33).CopyTo(marked.AsSpan(33 + chunk.Length));
    return marked;
  }

  /// <summary>A JPEG, with the resolution written into it.</summary>
  internal static byte[] WithJpegResolution(byte[] jpeg, int dpi)
  {
    // Only a JFIF APP0 segment at the very start is changed; any other JPEG layout is returned as
    // it is.
    if (jpeg.Length < 18 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF || jpeg[3] != 0xE0 ||
        !jpeg.AsSpan(6, 5).SequenceEqual("JFIF\0"u8))
    {
      return jpeg;
    }

    var marked = (byte[])jpeg.Clone();
    // Bytes 13 to 17 are the APP0 unit and the X and Y densities; the segment keeps its length, so
    // nothing else moves.
    marked[13] = 1; // dots per inch, rather than per centimetre.
    BinaryPrimitives.WriteUInt16BigEndian(marked.AsSpan(14), (ushort)dpi);
    BinaryPrimitives.WriteUInt16BigEndian(marked.AsSpan(16), (ushort)dpi);
    return marked;
  }

  /// <summary>PNG's checksum over a chunk's type and content.</summary>
  internal static uint Crc32(ReadOnlySpan<byte> bytes)
  {
    var crc = 0xFFFFFFFFu;
    foreach (var b in bytes)
    {
      crc ^= b;
      for (var i = 0; i < 8; i++)
      {
        // The reflected polynomial of the standard CRC-32 that PNG chunks use.
        crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
      }
    }

    return ~crc;
  }
}
