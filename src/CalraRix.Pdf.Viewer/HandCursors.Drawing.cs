using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace CalraRix.Pdf.Viewer;

public static partial class HandCursors
{
    /// <summary>
    /// Draws one hand at <paramref name="pixels"/> pixels square: a white silhouette under a black
    /// outline, thickened a little so it stays visible on any page.
    /// </summary>
    private static Cursor Draw(int pixels, string pathData)
    {
        // The outline has an outer and an inner contour: filled non-zero it is the whole hand,
        // filled even-odd it is only the ring between them.
        Geometry silhouette = StreamGeometry.Parse("F1" + pathData);
        Geometry outline = StreamGeometry.Parse(pathData);
        var bitmap = new RenderTargetBitmap(new PixelSize(pixels, pixels), new Vector(96, 96));
        using (DrawingContext context = bitmap.CreateDrawingContext())
        using (context.PushTransform(
            Matrix.CreateTranslation(OffsetX, OffsetY) * Matrix.CreateScale(Scale * pixels / Box, Scale * pixels / Box)))
        {
            context.DrawGeometry(Brushes.White, null, silhouette);
            context.DrawGeometry(Brushes.Black, new Pen(Brushes.Black, Thicken), outline);
        }

        // The hotspot is given in the box's units and moves with the size drawn.
        var hotspot = new PixelPoint(
            (int)Math.Round(Hotspot.X * pixels / Box), (int)Math.Round(Hotspot.Y * pixels / Box));
        return new Cursor(bitmap, hotspot);
    }
}
