namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// A quadrilateral over part of a page, the unit markup annotations are made of.
/// </summary>
/// <remarks>
/// The corners are named by where they sit on screen rather than numbered.
/// </remarks>
/// <param name="UpperLeft">The corner that sits up and to the left.</param>
/// <param name="UpperRight">The corner that sits up and to the right.</param>
/// <param name="LowerLeft">The corner that sits down and to the left.</param>
/// <param name="LowerRight">The corner that sits down and to the right.</param>
public readonly record struct TextQuad(
    QuadPoint UpperLeft, QuadPoint UpperRight, QuadPoint LowerLeft, QuadPoint LowerRight)
{
    /// <summary>A quad with no rotation, given its bounds instead of four corners.</summary>
    public static TextQuad Upright(double left, double bottom, double width, double height) =>
        new(new QuadPoint(left, bottom + height),
            new QuadPoint(left + width, bottom + height),
            new QuadPoint(left, bottom),
            new QuadPoint(left + width, bottom));
}
