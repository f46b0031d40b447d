/*
 * Identifies an indirect object by its object number and generation. Two instances naming the same
 * number and generation are equal and hash alike. ToString writes the PDF syntax form, such as 12
 * 0 R.
 */
namespace CalraRix.Pdf.Core.Cos;

/// <summary>A reference to an indirect object, e.g. <c>12 0 R</c>.</summary>
public sealed class PdfReference : PdfObject, IEquatable<PdfReference>
{
    /// <summary>The object number.</summary>
    public int ObjectNumber { get; }

    /// <summary>The generation number.</summary>
    public int Generation { get; }

    public PdfReference(int objectNumber, int generation)
    {
        ObjectNumber = objectNumber;
        Generation = generation;
    }

    public bool Equals(PdfReference? other) =>
        other is not null && other.ObjectNumber == ObjectNumber && other.Generation == Generation;

    public override bool Equals(object? obj) => Equals(obj as PdfReference);

    public override int GetHashCode() => HashCode.Combine(ObjectNumber, Generation);

    public override string ToString() => $"{ObjectNumber} {Generation} R";
}
