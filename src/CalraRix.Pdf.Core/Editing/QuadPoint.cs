namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// One corner of a quadrilateral, in PDF user space with the origin at the bottom left.
/// </summary>
/// <param name="X">Horizontal position in points.</param>
/// <param name="Y">Vertical position in points.</param>
public readonly record struct QuadPoint(double X, double Y);
