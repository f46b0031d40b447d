namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Mirrors the row types 0, 1 and 2 of a cross-reference stream.
/// </summary>
internal enum XrefEntryType
{
    Free,
    InUse,
    Compressed
}

/// <summary>
/// A single cross-reference table row: an object number and where that object lives.
/// </summary>
internal readonly struct XrefEntry
{
    /// <summary>The kind of entry; decides which other fields are meaningful.</summary>
    public XrefEntryType Type { get; private init; }

    /// <summary>For <see cref="XrefEntryType.InUse"/>: byte offset of the object from the start of the file.</summary>
    public long Offset { get; private init; }

    /// <summary>
    /// For <see cref="XrefEntryType.InUse"/> and <see cref="XrefEntryType.Free"/>: the generation number
    /// recorded for the object.
    /// </summary>
    public int Generation { get; private init; }

    /// <summary>For <see cref="XrefEntryType.Compressed"/>: the number of the object stream holding it.</summary>
    public int ContainingStream { get; private init; }

    /// <summary>For <see cref="XrefEntryType.Compressed"/>: its position inside that object stream.</summary>
    public int IndexInStream { get; private init; }

    /// <summary>The object number that names this entry.</summary>
    public int ObjectNumber { get; private init; }


    /// <summary>
    /// Free rows keep their generation, which names the generation the object number gets if it is
    /// reused.
    /// </summary>
    public static XrefEntry Free(int objectNumber, int generation) =>
        new XrefEntry { Type = XrefEntryType.Free, ObjectNumber = objectNumber, Generation = generation };

    /// <summary>
    /// The offset is a long so that a row may name a position beyond two gibibytes; callers decide
    /// whether it is usable.
    /// </summary>
    public static XrefEntry InUse(int objectNumber, long offset, int generation) =>
        new XrefEntry
        {
            Type = XrefEntryType.InUse,
            ObjectNumber = objectNumber,
            Offset = offset,
            Generation = generation
        };

    /// <summary>
    /// Compressed rows have no generation of their own, so Generation stays zero.
    /// </summary>
    public static XrefEntry Compressed(int objectNumber, int containingStream, int indexInStream) =>
        new XrefEntry
        {
            Type = XrefEntryType.Compressed,
            ObjectNumber = objectNumber,
            ContainingStream = containingStream,
            IndexInStream = indexInStream
        };
}
