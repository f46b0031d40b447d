namespace CalraRix.Pdf.Core.Cos;

/// <summary>A PDF boolean: <c>true</c> or <c>false</c>.</summary>
public sealed class PdfBoolean : PdfObject
{
    /// <summary>The shared <c>true</c> instance.</summary>
    public static readonly PdfBoolean True = new(true);

    /// <summary>The shared <c>false</c> instance.</summary>
    public static readonly PdfBoolean False = new(false);

    /// <summary>The value.</summary>
    public bool Value { get; }

    /// <summary>
    /// The constructor is private, so only True and False exist and reference equality works.
    /// </summary>
    private PdfBoolean(bool value) => Value = value;

    /// <summary>Returns the shared instance for <paramref name="value"/>.</summary>
    public static PdfBoolean Of(bool value) => value ? True : False;

    public override string ToString() => Value ? "true" : "false";
}
