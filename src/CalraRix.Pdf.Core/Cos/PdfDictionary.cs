namespace CalraRix.Pdf.Core.Cos;

/// <summary>
/// A dictionary of key/value pairs, keyed by <see cref="PdfName"/>.
/// Insertion order is preserved and lookups are ordinal and case-sensitive, as required by
/// PDF 32000-1:2008 for dictionary keys.
/// </summary>
public class PdfDictionary : PdfObject
{
    private readonly List<PdfName> _order = new();
    /// <summary>
    /// Keys are held by their decoded string, so two PdfName instances with the same value address
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, PdfObject> _map = new(StringComparer.Ordinal);

    /// <summary>Number of entries.</summary>
    public int Count => _order.Count;

    /// <summary>All keys, in insertion order.</summary>
    public IReadOnlyList<PdfName> Keys => _order;

    /// <summary>True when the dictionary has an entry for <paramref name="key"/>.</summary>
    public bool ContainsKey(PdfName key) => _map.ContainsKey(key.Value);

    /// <summary>Returns the value for <paramref name="key"/>, or <c>null</c> when absent.</summary>
    public PdfObject? Get(PdfName key) => _map.TryGetValue(key.Value, out PdfObject? value) ? value : null;

    /// <summary>Tries to get a value for <paramref name="key"/>.</summary>
    public bool TryGet(PdfName key, out PdfObject? value) => _map.TryGetValue(key.Value, out value);

    /// <summary>Sets <paramref name="key"/> to <paramref name="value"/>, replacing any existing entry.</summary>
    public void Set(PdfName key, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        // A replaced key keeps its original position in Keys.
        if (!_map.ContainsKey(key.Value))
        {
            _order.Add(key);
        }

        _map[key.Value] = value;
    }

    /// <summary>Removes the entry for <paramref name="key"/> if present.</summary>
    public bool Remove(PdfName key)
    {
        if (!_map.Remove(key.Value))
        {
            return false;
        }

        // RemoveAll removes the one position the key holds in the order list.
        _order.RemoveAll(name => string.Equals(name.Value, key.Value, StringComparison.Ordinal));
        return true;
    }

    public override string ToString() => $"<<{_order.Count} entries>>";
}
