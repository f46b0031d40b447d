namespace CalraRix.Pdf.Core.Cos;

/// <summary>
/// Common base for PDF numeric objects (integer and real). PDF 32000-1:2008 coerces freely between the two.
/// </summary>
public abstract class PdfNumber : PdfObject
{
    /// <summary>Returns the numeric value as a double.</summary>
    public abstract double AsDouble { get; }
}

/// <summary>A PDF integer.</summary>
public sealed class PdfInteger : PdfNumber
{
    /// <summary>The integer value.</summary>
    public long Value { get; }

    public PdfInteger(long value) => Value = value;

    public override double AsDouble => Value;

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Equality goes by value; PdfReal keeps reference equality, so 1 and 1.0 are never equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is PdfInteger other && other.Value == Value;

    public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>A PDF real number.</summary>
public sealed class PdfReal : PdfNumber
{
    /// <summary>The real value.</summary>
    public double Value { get; }

    public PdfReal(double value) => Value = value;

    public override double AsDouble => Value;

    /// <summary>
    /// At most eight decimals are kept, so smaller fractions are rounded in the text form.
    /// </summary>
    public override string ToString() => Value.ToString("0.0#######", System.Globalization.CultureInfo.InvariantCulture);
}
