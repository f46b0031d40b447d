namespace CalraRix.Pdf.Core.Cos;

/// <summary>Syntactic form a string was written in within the source file.</summary>
public enum PdfStringForm
{
    Literal, // ( ... )
    Hexadecimal // < ... >
}

/// <summary>
/// A PDF string object. The bytes are stored verbatim: PDF strings hold arbitrary bytes and are <b>not</b>
/// text until a specific security handler and encoding are applied. PDF 32000-1:2008 7.3.4.
/// </summary>
public sealed class PdfString : PdfObject
{
    /// <summary>The raw byte content of the string (escapes already resolved by the parser).</summary>
    public byte[] Bytes { get; }

    /// <summary>The form the string was written in.</summary>
    public PdfStringForm Form { get; }

    /// <summary>
    /// The form records how the string was written and does not change its bytes.
    /// </summary>
    public PdfString(byte[] bytes, PdfStringForm form = PdfStringForm.Literal)
    {
        Bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        Form = form;
    }

    public override string ToString() => $"({Bytes.Length} bytes)";
}
