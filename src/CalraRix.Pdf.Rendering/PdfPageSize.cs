namespace CalraRix.Pdf.Rendering;

/// <summary>
/// One page's size in PDF points.
/// </summary>
public readonly record struct PdfPageSize(double WidthPoints, double HeightPoints);
