using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// Turning between the rectangle the user sees - drawn over the possibly rotated
/// page - and the rectangle the page stores - in its own upright frame (ISO 32000-2
/// 8.3.3). The arithmetic lives here rather than in the view so it can be tested
/// without a canvas. Rotations are taken in quarter turns, 0, 90, 180, 270; other
/// values fall to the quarter turn below them.
/// </summary>
public static class MarkupPlacement
{
    /// <summary>
    /// A selected rectangle, in normalised screen-displayed coordinates, as the
    /// page's stored quadrilateral.
    /// </summary>
    public static TextQuad OnPage(TextRect rect, double displayedWidthPoints, double displayedHeightPoints, int rotation)
    {
        // The four corners on screen, in the upright screen frame.
        double left = rect.X * displayedWidthPoints;
        double top = rect.Y * displayedHeightPoints;
        double right = (rect.X + rect.Width) * displayedWidthPoints;
        double bottom = (rect.Y + rect.Height) * displayedHeightPoints;

        // Folds any whole-number rotation into 0 to 3 quarter turns, negatives included: -90
        // becomes 3 and 450 becomes 1. Values in between, such as 100, become 1 because integer
        // division truncates.
        int quarters = (rotation / 90 % 4 + 4) % 4;
        // On a quarter or three-quarter turn, the stored frame's width is the displayed height.
        double storedWidth = quarters % 2 == 0 ? displayedWidthPoints : displayedHeightPoints;
        double storedHeight = quarters % 2 == 0 ? displayedHeightPoints : displayedWidthPoints;
        // The stored frame's y runs upward, so the upright case flips y against the stored height.
        // For example, with no rotation and height 792, a screen top of 100 is stored as y=692.
        QuadPoint Unrotate(double x, double y) => quarters switch
        {
            1 => new QuadPoint(y, x),
            2 => new QuadPoint(storedWidth - x, y),
            3 => new QuadPoint(storedWidth - y, storedHeight - x),
            _ => new QuadPoint(x, storedHeight - y),
        };

        // The corners go in the order top-left, top-right, bottom-left, bottom-right as seen on
        // screen. After rotation they need not be at those positions on the page.
        return new TextQuad(Unrotate(left, top), Unrotate(right, top), Unrotate(left, bottom), Unrotate(right, bottom));
    }

    /// <summary>
    /// A stored point in normalised displayed coordinates.
    /// </summary>
    public static (double X, double Y) OnScreen(QuadPoint point, double displayedWidthPoints, double displayedHeightPoints, int rotation)
    {
        int quarters = (rotation / 90 % 4 + 4) % 4;
        double storedWidth = quarters % 2 == 0 ? displayedWidthPoints : displayedHeightPoints;
        double storedHeight = quarters % 2 == 0 ? displayedHeightPoints : displayedWidthPoints;
        // The inverse of OnPage's placement above.
        (double x, double y) = quarters switch
        {
            1 => (point.Y, point.X),
            2 => (storedWidth - point.X, point.Y),
            3 => (storedHeight - point.Y, storedWidth - point.X),
            _ => (point.X, storedHeight - point.Y),
        };
        // Divides back to 0..1 by the displayed size; a zero width or height gives infinity or
        // NaN.
        return (x / displayedWidthPoints, y / displayedHeightPoints);
    }
}
