namespace CalraRix.Pdf.Core.Cos;

/// <summary>The PDF null object.</summary>
public sealed class PdfNull : PdfObject
{
    /// <summary>The single shared null instance.</summary>
    public static readonly PdfNull Instance = new();

    /// <summary>
    /// Private so Instance is the only PdfNull and it can be tested by reference.
    /// </summary>
    private PdfNull()
    {
    }

    public override string ToString() => "null";
}
