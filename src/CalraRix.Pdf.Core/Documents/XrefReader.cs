using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Reads the cross-reference tables and their trailer dictionaries, following the writer's <c>Prev</c> chain
/// backwards through every saved revision.
/// </summary>
internal sealed class XrefReader
{
    private readonly byte[] _data;
    private readonly DecodeBudget _budget;


    /// <param name="budget">
    /// Caps the decoded output and the total number of cross-reference rows this reader will accumulate,
    /// shared with the whole document.
    /// </param>
    public XrefReader(byte[] data, DecodeBudget budget)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _budget = budget;
    }

    /// <summary>
    /// Walks the <c>Prev</c> chain that begins at <paramref name="startOffset"/>.
    /// </summary>
    public XrefTable Parse(long startOffset)
    {
        var entries = new Dictionary<int, XrefEntry>();
        PdfDictionary? trailer = null;
        // Tracks every section offset read, including XRefStm targets, so a stream named twice is
        // read only once.
        var visited = new HashSet<long>();

        // Byte offsets of every table, stream and object that the chain names.
        var boundaries = new HashSet<int>();

        long? offset = startOffset;

        while (offset is not null)
        {
            if (!visited.Add(offset.Value))
            {
                // A Prev chain that loops would otherwise never end; stop at the first repeat.
                break;
            }

            // Objects named by newer revisions, before this section is read.
            var known = new HashSet<int>(entries.Keys);

            // Casting truncates offsets above int.MaxValue, and the range check in ReadSectionAt
            // then rejects a negative result.
            PdfDictionary sectionTrailer = ReadSection((int)offset.Value, entries, boundaries);
            // The first section read is the newest, so its trailer becomes the primary one and
            // older trailers only fill in keys it lacks.
            trailer = MergeTrailer(trailer, sectionTrailer);

            // XRefStm names a hybrid file's cross-reference stream. It is deliberately loaded FIRST, before
            // following Prev onto the classic tables: those tables then only fill gaps below it, so a stream
            // entry can never be downgraded by a stale classic one for the same object.
            // PDF 32000-1:2008 7.5.8.4.
            if (sectionTrailer.Get(new PdfName("XRefStm")) is PdfInteger hybridOffset &&
                visited.Add(hybridOffset.Value))
            {
                var hybrid = new Dictionary<int, XrefEntry>();
                ReadSection((int)hybridOffset.Value, hybrid, boundaries);

                // The stream's rows replace free rows from this same section's classic table.
                foreach ((int objectNumber, XrefEntry entry) in hybrid)
                {
                    if (!entries.TryGetValue(objectNumber, out XrefEntry existing) ||
                        (existing.Type == XrefEntryType.Free && !known.Contains(objectNumber)))
                    {
                        entries[objectNumber] = entry;
                    }
                }
            }

            // A Prev that is missing or not an integer ends the walk.
            offset = (sectionTrailer.Get(PdfName.Prev) as PdfInteger)?.Value;
        }

        if (trailer is null)
        {
            throw new PdfFormatException("No cross-reference information was found", startOffset);
        }

        // Sorted so that a caller can find the next boundary after any offset by binary search.
        var ordered = boundaries.ToArray();
        Array.Sort(ordered);
        return new XrefTable(trailer, entries, ordered);
    }

    private PdfDictionary ReadSection(
        int offset,
        Dictionary<int, XrefEntry> entries,
        HashSet<int> boundaries)
    {
        // Read into a scratch table first and take only the objects no later revision already named: priority
        // is the whole point of walking the chain newest first.
        var section = new Dictionary<int, XrefEntry>();
        PdfDictionary trailer = ReadSectionAt(offset, section);
        boundaries.Add(offset);

        foreach ((int objectNumber, XrefEntry entry) in section)
        {
            // TryAdd keeps the entry from the newer revision, which was read earlier.
            entries.TryAdd(objectNumber, entry);

            // A row pointing past two gibibytes cannot be a boundary, so it is not cast.
            if (entry.Type == XrefEntryType.InUse && entry.Offset is >= 0 and <= int.MaxValue)
            {
                boundaries.Add((int)entry.Offset);
            }
        }

        return trailer;
    }

    private PdfDictionary ReadSectionAt(int offset, Dictionary<int, XrefEntry> entries)
    {
        if (offset < 0 || offset >= _data.Length)
        {
            throw new PdfFormatException("Cross-reference offset is out of range", offset);
        }

        var lexer = new Lexer(_data) { Position = offset };
        Token first = lexer.ReadToken();

        if (first.Type == TokenType.Keyword && first.Text == "xref")
        {
            return ClassicXrefSection.Read(_data, offset, entries);
        }

        // An integer here is taken to be the object number of an "N G obj" header for a
        // cross-reference stream.
        if (first.Type == TokenType.Integer)
        {
            return ReadXrefStream(offset, entries);
        }

        throw new PdfFormatException("Expected an 'xref' table or a cross-reference stream", offset);
    }

    private PdfDictionary ReadXrefStream(int offset, Dictionary<int, XrefEntry> entries)
    {
        // A cross-reference stream is an indirect object, not a bare table, so it is parsed through the ordinary
        // object parser and then interpreted.
        var parser = new Parser(new Lexer(_data) { Position = offset });
        PdfIndirectObject indirect = parser.ParseIndirectObject();

        if (indirect.Value is not PdfStream stream)
        {
            throw new PdfFormatException("Cross-reference object is not a stream", offset);
        }

        XrefStreamParser.Parse(stream, entries, _budget);
        // The stream's own dictionary serves as the trailer for this section.
        return stream;
    }

    private static PdfDictionary MergeTrailer(PdfDictionary? primary, PdfDictionary older)
    {
        // Trailers anywhere along the chain carry the same information, so an older one fills in whatever the
        // primary omitted; the primary wins wherever they differ.
        if (primary is null)
        {
            return older;
        }

        foreach (PdfName key in older.Keys)
        {
            if (!primary.ContainsKey(key))
            {
                // The value is shared, not copied, so the merged trailer and the older one hold
                // the same objects.
                primary.Set(key, older.Get(key)!);
            }
        }

        return primary;
    }
}
