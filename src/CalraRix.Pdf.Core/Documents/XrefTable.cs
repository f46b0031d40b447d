using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// The merged cross-reference information for a document: every entry found while walking the xref chain, plus
/// the newest trailer dictionary.
/// </summary>
internal sealed class XrefTable
{
    private readonly Dictionary<int, XrefEntry> _entries;

    /// <summary>
    /// Boundaries default to empty for tables built without them, such as reconstructed ones.
    /// </summary>
    public XrefTable(
        PdfDictionary trailer, Dictionary<int, XrefEntry> entries, int[]? boundaries = null)
    {
        Trailer = trailer ?? throw new ArgumentNullException(nameof(trailer));
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        // The array is kept as passed, not copied, so a caller that sorts or changes it affects
        // this table.
        Boundaries = boundaries ?? Array.Empty<int>();
    }

    /// <summary>
    /// The byte offset of every structure a cross-reference table keeps: every classic table, the cross-reference
    /// stream it names through <c>XRefStm</c>, and every indirect object a live row points at.
    /// </summary>
    /// <remarks>
    /// The offsets are sorted in ascending order.
    /// </remarks>
    public int[] Boundaries { get; }

    /// <summary>Newest trailer dictionary; consulted for <c>Root</c>, <c>Info</c>, <c>ID</c> and <c>Encrypt</c>.</summary>
    public PdfDictionary Trailer { get; }

    /// <summary>Every object number listed by any section in the chain, with its first recorded entry.</summary>
    public IReadOnlyDictionary<int, XrefEntry> Entries => _entries;

    /// <summary>Looks up an object's entry, or <c>null</c> when no cross-reference table mentions it.</summary>
    public XrefEntry? Get(int objectNumber) =>
        _entries.TryGetValue(objectNumber, out XrefEntry entry) ? entry : null;
}
