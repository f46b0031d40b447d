using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Copies the transitive closure of a reference from one document into another, rewriting
/// references to newly allocated object numbers, and stopping at a set of severed object numbers.
///
/// <para>Following references is iterative so that long chains of indirect objects do not exhaust
/// the .NET stack. Each distinct source object is copied exactly once, so shared references and
/// cycles are both preserved.</para>
/// </summary>
internal sealed class ObjectGraphCopier
{
    private readonly PdfDocument _source;
    private readonly PdfDocument _destination;
    private readonly IReadOnlySet<int> _severed;
    private readonly Dictionary<int, int> _copied = [];
    private readonly List<int> _created = [];
    private readonly Queue<(int Source, PdfIndirectObject Destination)> _pending = [];
    private int _next;

    public ObjectGraphCopier(PdfDocument source, PdfDocument destination, IReadOnlySet<int> severed)
    {
        _source = source;
        _destination = destination;
        _severed = severed;
        // Numbers are handed out from the destination's next free number; nothing else should
        // allocate in the destination while this copier is in use.
        _next = destination.NextObjectNumber;
    }

    /// <summary>Destination object numbers allocated by this copier.</summary>
    public IReadOnlyList<int> Created => _created;

    /// <summary>
    /// Copies a source reference and its transitive closure. Returns a reference to the
    /// destination copy of the object, or <c>null</c> if the object does not exist in the source or
    /// lies on the severed boundary.
    /// </summary>
    public PdfReference? Copy(PdfReference reference)
    {
        var copy = Translate(reference);
        Drain();
        return copy;
    }

    /// <summary>
    /// Copies a standalone value — one held outside any object, such as an input intent's
    /// destination-output profile — together with everything it references. A severed reference
    /// becomes null, as in <see cref="Copy"/>.
    /// </summary>
    public PdfObject CopyValue(PdfObject value)
    {
        var copy = CopyInline(value);
        Drain();
        return copy;
    }

    private PdfReference? Translate(PdfReference reference)
    {
        if (_copied.TryGetValue(reference.ObjectNumber, out int existing))
        {
            // Every copy is created at generation 0, so a reference to an existing copy is rebuilt
            // with generation 0.
            return new PdfReference(existing, 0);
        }

        // Checked after the copied map, so a severed number that was somehow already copied still
        // resolves to its copy.
        if (_severed.Contains(reference.ObjectNumber)) return null;

        // An absent object is not copied: content streams tolerate dangling references by treating
        // them as null, and copying a phantom object would add one to both documents.
        if (_source.GetObject(reference.ObjectNumber) is null) return null;

        // The number is claimed even though the value is still a placeholder null until Drain
        // fills it.
        int number = _next++;
        _copied[reference.ObjectNumber] = number;
        _created.Add(number);

        // Register before descending, so a later cycle resolves to this copy instead of recursing.
        var destination = new PdfIndirectObject(number, 0, PdfNull.Instance);
        _destination.PutObject(destination);
        _pending.Enqueue((reference.ObjectNumber, destination));
        return destination.Reference;
    }

    private void Drain()
    {
        while (_pending.Count > 0)
        {
            var (sourceNumber, destination) = _pending.Dequeue();
            if (_source.GetObject(sourceNumber) is { } source)
            {
                // The queue is processed in order, and CopyInline may enqueue more objects, which
                // this same loop then copies.
                destination.Value = CopyInline(source.Value);
            }
        }
    }

    private PdfObject CopyInline(PdfObject value) => value switch
    {
        PdfReference r => (PdfObject?)Translate(r) ?? PdfNull.Instance,
        PdfStream stream => new PdfStream(CopyEntries(stream, new PdfDictionary()), stream.RawData),
        PdfDictionary dict => CopyEntries(dict, new PdfDictionary()),
        PdfArray array => CopyItems(array),
        _ => value
    };

    /// <summary>
    /// Copies a dictionary's entries, dropping any entry whose value lies on the severed boundary.
    /// A <see cref="PdfStream"/> passes its dictionary through CopyEntries too, so the severing
    /// and rewriting rules apply identically to streams and plain dictionaries.
    /// </summary>
    private PdfDictionary CopyEntries(PdfDictionary source, PdfDictionary target)
    {
        foreach (PdfName key in source.Keys)
        {
            var v = source.Get(key);

            // A null value is skipped, and a severed reference value is dropped outright.
            if (v is null) continue;

            if (v is PdfReference r)
            {
                // A reference that is severed or missing in the source leaves no entry for this
                // key.
                if (Translate(r) is { } copy)
                {
                    target.Set(key, copy);
                }
            }
            else
            {
                target.Set(key, CopyInline(v));
            }
        }
        return target;
    }

    private PdfArray CopyItems(PdfArray source)
    {
        var array = new PdfArray();
        foreach (var item in source.Items)
        {
            // A severed reference element stays in place as null, unlike dictionary entries: array
            // indices carry meaning, so removing the element would shift everything after it.
            array.Add(CopyInline(item));
        }
        return array;
    }
}
