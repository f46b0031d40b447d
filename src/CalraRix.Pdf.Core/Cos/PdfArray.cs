namespace CalraRix.Pdf.Core.Cos;

/// <summary>An ordered collection of COS objects.</summary>
public sealed class PdfArray : PdfObject
{
    private readonly List<PdfObject> _items;

    public PdfArray()
    {
        _items = new List<PdfObject>();
    }

    /// <summary>
    /// The items are copied into a new list, so later changes to the source sequence do not show
    /// here.
    /// </summary>
    public PdfArray(IEnumerable<PdfObject> items)
    {
        _items = new List<PdfObject>(items);
    }

    /// <summary>The elements, in order.</summary>
    public IReadOnlyList<PdfObject> Items => _items;

    /// <summary>Number of elements.</summary>
    public int Count => _items.Count;

    /// <summary>Returns the element at <paramref name="index"/>.</summary>
    public PdfObject this[int index] => _items[index];

    /// <summary>Appends an element.</summary>
    public void Add(PdfObject item) => _items.Add(item ?? throw new ArgumentNullException(nameof(item)));

    /// <summary>Inserts an element at <paramref name="index"/>.</summary>
    public void Insert(int index, PdfObject item) =>
        _items.Insert(index, item ?? throw new ArgumentNullException(nameof(item)));

    /// <summary>Removes the element at <paramref name="index"/>.</summary>
    public void RemoveAt(int index) => _items.RemoveAt(index);

    public override string ToString() => $"[{_items.Count} items]";
}
