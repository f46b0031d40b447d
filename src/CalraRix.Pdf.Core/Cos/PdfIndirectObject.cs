namespace CalraRix.Pdf.Core.Cos;

/// <summary>An indirect object definition: an object number, a generation number and the object itself.</summary>
public sealed class PdfIndirectObject
{
    /// <summary>The object number.</summary>
    public int ObjectNumber { get; }

    /// <summary>The generation number.</summary>
    public int Generation { get; }

    /// <summary>The contained object.</summary>
    public PdfObject Value { get; set; }

    /// <summary>Byte offset in the source file where this object was found, when known.</summary>
    public long? SourceOffset { get; init; }

    public PdfIndirectObject(int objectNumber, int generation, PdfObject value)
    {
        ObjectNumber = objectNumber;
        Generation = generation;
        // Value may be replaced later but never set to null through this constructor.
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Builds a reference to this object.</summary>
    public PdfReference Reference => new(ObjectNumber, Generation);

    public override string ToString() => $"{ObjectNumber} {Generation} obj";
}
