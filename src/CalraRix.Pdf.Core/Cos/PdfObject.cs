namespace CalraRix.Pdf.Core.Cos;

/// <summary>
/// Abstract base type for every COS (Carousel Object Structure) object defined by PDF 32000-1:2008 7.
/// </summary>
public abstract class PdfObject
{
}
