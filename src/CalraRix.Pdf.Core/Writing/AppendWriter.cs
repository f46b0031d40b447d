using System.Globalization;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Encryption;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Writing;

/// <summary>
/// Saves a signed document as an incremental update (ISO 32000-1 7.5.6): the file it was read from, byte for
/// byte, followed by the objects that changed and one cross-reference section for them, so the bytes a
/// signature covers are never touched.
/// </summary>
internal static class AppendWriter
{
    private static readonly PdfName Encrypt = new("Encrypt");
    private static readonly PdfName Info = new("Info");
    private static readonly PdfName Id = new("ID");

    public static void Write(PdfDocument document, Stream output)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(output);
        var basis = document.Append
            ?? throw new InvalidOperationException("This document was not read from a file it can be appended to.");

        var serializer = new PdfSerializer(output);
        serializer.WriteRaw(basis.Original);
        // A file that ends straight after %%EOF would otherwise run the first object's header into that comment.
        if (basis.Original.Length == 0 || basis.Original[^1] is not ((byte)'\n' or (byte)'\r'))
        {
            serializer.WriteAscii("\n");
        }

        // Every section is made against the original, so each save is the original plus one section that
        // holds every change since the file was opened.
        var changed = new SortedDictionary<int, PdfIndirectObject>();
        foreach (var (number, obj) in document.Objects)
        {
            if (basis.Differs(number, obj))
            {
                changed[number] = obj;
            }
        }

        IReadOnlyDictionary<int, PdfIndirectObject> written = changed;
        if (document.Protection is { } protection)
        {
            // The /Encrypt dictionary stays where the original has it, so no new one is written.
            written = DocumentEncryptor.Encrypted(changed, protection.Handler, protection.EncryptMetadata);
        }

        var offsets = PdfWriter.WriteObjects(serializer, written);

        // Deleted objects are announced free with their generation raised, or the older sections would still
        // hand them out; object 0 heads the free list when there are any.
        var gone = basis.Gone(document.Objects).OrderBy(g => g.Number).ToList();
        var free = new SortedDictionary<int, (int Next, int Generation)>();
        if (gone.Count > 0)
        {
            free[0] = (gone[0].Number, 65535);
            for (int i = 0; i < gone.Count; i++)
            {
                free[gone[i].Number] = (i + 1 < gone.Count ? gone[i + 1].Number : 0, gone[i].Generation);
            }
        }

        int highest = document.Objects.Count == 0 ? 0 : document.Objects.Keys.Max();
        int size = Math.Max(basis.Size, highest + 1);
        var trailer = new PdfDictionary();
        trailer.Set(PdfName.Size, new PdfInteger(size));
        trailer.Set(PdfName.Prev, new PdfInteger(basis.StartXref));
        PdfWriter.CopyIfPresent(document.Trailer, trailer, PdfName.Root);
        PdfWriter.CopyIfPresent(document.Trailer, trailer, Info);
        // The original identifier is kept: its first part is part of the key of an R2-R4 protected file.
        if (basis.Id is not null)
        {
            trailer.Set(Id, basis.Id);
        }

        if (document.Protection is { } kept)
        {
            // A file whose /Encrypt was written in the trailer itself has no object to point at.
            trailer.Set(Encrypt, basis.Encrypt ?? (PdfObject)kept.Dictionary);
        }

        long xrefOffset = serializer.Position;
        if (basis.XrefIsStream)
        {
            WriteXrefStream(serializer, trailer, offsets, written, free, size, xrefOffset);
        }
        else
        {
            WriteXrefTable(serializer, trailer, offsets, written, free);
        }

        serializer.WriteAscii("\nstartxref\n" + xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    /// <summary>A classic <c>xref</c> table of fixed 20-byte rows, then the <c>trailer</c>.</summary>
    private static void WriteXrefTable(
        PdfSerializer serializer,
        PdfDictionary trailer,
        SortedDictionary<int, long> offsets,
        IReadOnlyDictionary<int, PdfIndirectObject> written,
        SortedDictionary<int, (int Next, int Generation)> free)
    {
        serializer.WriteAscii("xref\n");
        foreach ((int start, List<int> run) in XrefSubsections.Runs(offsets.Keys.Concat(free.Keys).Order()))
        {
            serializer.WriteAscii($"{start} {run.Count}\n");
            foreach (int number in run)
            {
                serializer.WriteAscii(free.TryGetValue(number, out var entry)
                    ? $"{entry.Next:D10} {entry.Generation:D5} f\r\n"
                    : $"{offsets[number]:D10} {written[number].Generation:D5} n\r\n");
            }
        }

        serializer.WriteAscii("trailer\n");
        serializer.WriteObject(trailer);
    }

    /// <summary>
    /// A cross-reference stream, as the original's newest section is one: numbered past every object, listing
    /// itself, compressed and never encrypted.
    /// </summary>
    private static void WriteXrefStream(
        PdfSerializer serializer,
        PdfDictionary trailer,
        SortedDictionary<int, long> offsets,
        IReadOnlyDictionary<int, PdfIndirectObject> written,
        SortedDictionary<int, (int Next, int Generation)> free,
        int size,
        long xrefOffset)
    {
        int self = size;
        trailer.Set(PdfName.Size, new PdfInteger(self + 1));
        offsets[self] = xrefOffset;

        // The offset field is as wide as the largest offset needs.
        int width = 1;
        while (xrefOffset >> (8 * width) != 0)
        {
            width++;
        }

        var numbers = offsets.Keys.Concat(free.Keys).Order().ToList();
        var rows = new byte[numbers.Count * (3 + width)];
        int at = 0;
        foreach (int number in numbers)
        {
            var (type, field2, generation) = free.TryGetValue(number, out var entry)
                ? (0, (long)entry.Next, entry.Generation)
                : (1, offsets[number], number == self ? 0 : written[number].Generation);
            rows[at++] = (byte)type;
            for (int i = width - 1; i >= 0; i--)
            {
                rows[at++] = (byte)(field2 >> (8 * i));
            }

            rows[at++] = (byte)(generation >> 8);
            rows[at++] = (byte)generation;
        }

        var index = new PdfArray();
        foreach ((int start, List<int> run) in XrefSubsections.Runs(numbers))
        {
            index.Add(new PdfInteger(start));
            index.Add(new PdfInteger(run.Count));
        }

        var stream = new PdfStream(trailer, FlateFilter.Encode(rows));
        stream.Set(PdfName.Type, new PdfName("XRef"));
        stream.Set(new PdfName("W"), new PdfArray([new PdfInteger(1), new PdfInteger(width), new PdfInteger(2)]));
        stream.Set(new PdfName("Index"), index);
        stream.Set(PdfName.Filter, new PdfName("FlateDecode"));

        serializer.WriteAscii($"{self} 0 obj\n");
        serializer.WriteObject(stream);
        serializer.WriteAscii("\nendobj");
    }
}
