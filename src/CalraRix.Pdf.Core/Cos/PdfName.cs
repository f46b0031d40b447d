namespace CalraRix.Pdf.Core.Cos;

/// <summary>
/// A PDF name object. The value is stored fully decoded: <c>#xx</c> escapes (PDF 32000-1:2008 7.3.5) are
/// resolved by the parser, so <c>/A#42</c> and <c>/AB</c> compare equal.
/// </summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    /// <summary>Well-known <c>/Type</c> name.</summary>
    public static readonly PdfName Type = new("Type");

    /// <summary>Well-known <c>/Subtype</c> name.</summary>
    public static readonly PdfName Subtype = new("Subtype");

    /// <summary>Well-known <c>/Length</c> name (stream length).</summary>
    public static readonly PdfName Length = new("Length");

    /// <summary>Well-known <c>/Filter</c> name (stream filters).</summary>
    public static readonly PdfName Filter = new("Filter");

    /// <summary>Well-known <c>/Root</c> name.</summary>
    public static readonly PdfName Root = new("Root");

    /// <summary>Well-known <c>/Size</c> name.</summary>
    public static readonly PdfName Size = new("Size");

    /// <summary>Well-known <c>/Prev</c> name.</summary>
    public static readonly PdfName Prev = new("Prev");

    /// <summary>Well-known <c>/Pages</c> name.</summary>
    public static readonly PdfName Pages = new("Pages");

    /// <summary>Well-known <c>/Kids</c> name.</summary>
    public static readonly PdfName Kids = new("Kids");

    /// <summary>Well-known <c>/Count</c> name.</summary>
    public static readonly PdfName Count = new("Count");

    /// <summary>Well-known <c>/Parent</c> name.</summary>
    public static readonly PdfName Parent = new("Parent");

    /// <summary>Well-known <c>/Resources</c> name.</summary>
    public static readonly PdfName Resources = new("Resources");

    /// <summary>Well-known <c>/MediaBox</c> name.</summary>
    public static readonly PdfName MediaBox = new("MediaBox");

    /// <summary>Well-known <c>/CropBox</c> name.</summary>
    public static readonly PdfName CropBox = new("CropBox");

    /// <summary>Well-known <c>/Rotate</c> name.</summary>
    public static readonly PdfName Rotate = new("Rotate");

    /// <summary>Well-known <c>/Contents</c> name.</summary>
    public static readonly PdfName Contents = new("Contents");

    /// <summary>Well-known <c>/Page</c> name.</summary>
    public static readonly PdfName Page = new("Page");

    /// <summary>The decoded name, without the leading solidus.</summary>
    public string Value { get; }

    public PdfName(string value) => Value = value ?? throw new ArgumentNullException(nameof(value));

    /// <summary>
    /// Compares decoded values only, so name objects written with different escapes are equal.
    /// </summary>
    public bool Equals(PdfName? other) => other is not null && string.Equals(other.Value, Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as PdfName);

    /// <summary>
    /// Uses the same ordinal comparer as Equals so that equal names hash alike.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => "/" + Value;

    public static bool operator ==(PdfName? left, PdfName? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(PdfName? left, PdfName? right) => !(left == right);
}
