using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// Where a signature stands, as the reader sees it.
///
/// <para>
/// A place picked on the page as shown is carried back to the page's own
/// orientation before it is handed to the document, so that a sideways page
/// does not need a sideways window in front of it.
/// </para>
/// </summary>
public static class SignaturePlacement
{
    /// <param name="displayedWidthPoints">The page's width as shown, after any rotation.</param>
    /// <param name="displayedHeightPoints">The page's height as shown, after any rotation.</param>
    /// <param name="rotation">Clockwise rotation of the page as shown, in degrees.</param>
    public static ImagePlacement OnPage(
        double fractionX, double fractionY, double fractionWidth, double fractionHeight,
        double displayedWidthPoints, double displayedHeightPoints,
        int rotation)
    {
        // The place as fractions of the page as shown, from its left and its
        // bottom, turned into points.
        var x = fractionX * displayedWidthPoints;
        // Fractions are measured from the bottom, the way PDF coordinates run, not from the top as
        // on screen.
        var yFromBottom = fractionY * displayedHeightPoints;
        var drawnWidth = fractionWidth * displayedWidthPoints;
        var drawnHeight = fractionHeight * displayedHeightPoints;

        // Any multiple of 90 folds to 0..3 quarter turns, negatives included: -90 gives 3 and 450
        // gives 1. Rotations that are not multiples of 90 are truncated toward zero first.
        var turns = ((rotation / 90) % 4 + 4) % 4;
        // On a quarter or three-quarter turn the page's own width is the height as shown, so the
        // sides swap back here.
        var w = turns % 2 == 0 ? displayedWidthPoints : displayedHeightPoints;
        var h = turns % 2 == 0 ? displayedHeightPoints : displayedWidthPoints;

        // Each case carries the shown box to unrotated page space; on odd turns the drawn width
        // and height trade places, and the turns go along so the image can be turned to match.
        var (placedX, placedY, width, height) = turns switch
        {
            1 => (yFromBottom, x, drawnHeight, drawnWidth),
            2 => (w - (x + drawnWidth), yFromBottom, drawnWidth, drawnHeight),
            3 => (w - (yFromBottom + drawnHeight), h - (x + drawnWidth), drawnHeight, drawnWidth),
            _ => (x, h - (yFromBottom + drawnHeight), drawnWidth, drawnHeight),
        };

        return new ImagePlacement(placedX, placedY, width, height, turns);
    }

    /// <param name="imagePixelWidth">The image's width in pixels.</param>
    /// <param name="imagePixelHeight">The image's height in pixels.</param>
    public static (double FractionWidth, double FractionHeight) DefaultSize(
        double imagePixelWidth, double imagePixelHeight,
        double displayedWidthPoints, double displayedHeightPoints)
    {
        if (imagePixelWidth <= 0 || imagePixelHeight <= 0 || displayedWidthPoints <= 0 || displayedHeightPoints <= 0)
        {
            // With no usable image or page size, a box three tenths wide and a tenth high stands
            // in.
            return (0.3, 0.1);
        }

        // A signature starts at three tenths of the page's width.
        var width = 0.3;
        var height = HeightFor(width, imagePixelWidth, imagePixelHeight, displayedWidthPoints, displayedHeightPoints);

        // A tall image is held to a fifth of the page's height, keeping its shape.
        if (height > 0.2)
        {
            // Scaling the width by the same factor keeps the shape: a height of 0.4 halves the
            // width to 0.15.
            width *= 0.2 / height;
            height = 0.2;
        }

        return (width, height);
    }

    /// <summary>
    /// The image keeps its shape whatever the page is, so the height is the
    /// width turned by the page's own proportions rather than given a size of
    /// its own. The result is a fraction of the page's height.
    /// </summary>
    public static double HeightFor(
        double fractionWidth, double imagePixelWidth, double imagePixelHeight,
        double displayedWidthPoints, double displayedHeightPoints)
    {
        if (imagePixelWidth <= 0 || displayedHeightPoints <= 0)
        {
            return fractionWidth;
        }

        // Width in points times the image's height-to-width ratio gives height in points, then
        // over page height: 0.3 of a 600-point width with a 2:1 image on an 800-point page gives
        // 0.1125.
        return fractionWidth * displayedWidthPoints * imagePixelHeight / imagePixelWidth / displayedHeightPoints;
    }
}
