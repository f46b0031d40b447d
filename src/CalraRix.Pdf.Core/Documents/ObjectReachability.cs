using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Which stored objects a document can actually reach, starting from its trailer and following
/// every reference held in reachable dictionaries and arrays.
/// </summary>
internal static class ObjectReachability
{
    /// <summary>The stored objects neither the trailer nor any reachable object refers to.</summary>
    public static HashSet<int> Unreachable(PdfDocument document)
    {
        var reachable = Reachable(document);
        var unreachable = new HashSet<int>();
        foreach (int number in document.Objects.Keys)
        {
            // Objects reached only from content inside stream data are reported as unreachable.
            if (!reachable.Contains(number)) unreachable.Add(number);
        }
        return unreachable;
    }

    private static HashSet<int> Reachable(PdfDocument document)
    {
        var reached = new HashSet<int>();
        var pending = new Stack<PdfObject>();
        // The walk starts at the trailer, so objects reached only through /Root, /Info or /Encrypt
        // count as reachable.
        pending.Push(document.Trailer);
        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case PdfReference r:
                    // Each object is expanded at most once, so cycles end and shared objects are
                    // not walked twice.
                    if (!reached.Add(r.ObjectNumber)) break;
                    // A reference to a number with no stored object is still marked reached but
                    // adds nothing further.
                    if (document.GetObject(r.ObjectNumber)?.Value is { } presented) pending.Push(presented);
                    break;
                // A stream is a dictionary here, so its dictionary entries are followed;
                // references inside its data are not.
                case PdfDictionary d:
                    foreach (PdfName key in d.Keys)
                    {
                        if (d.Get(key) is { } v) pending.Push(v);
                    }
                    break;
                case PdfArray a:
                    foreach (var v in a.Items) pending.Push(v);
                    break;
            }
        }
        return reached;
    }
}
