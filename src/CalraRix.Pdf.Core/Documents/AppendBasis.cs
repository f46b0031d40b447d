using System.Security.Cryptography;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Parsing;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// A record of a signed file as it was loaded, so that a save can append an incremental update
/// instead of rewriting the file.
///
/// <para>The record holds the file's bytes, the position and form of its newest cross-reference
/// section, the trailer's <c>/Size</c>, <c>/Encrypt</c> and <c>/ID</c>, and a fingerprint and the
/// generation of every object. An object whose fingerprint is unchanged is left as it stands, so
/// the bytes an existing signature covers stay intact.</para>
/// </summary>
internal sealed class AppendBasis
{
    private readonly Dictionary<int, byte[]> _fingerprints;
    private readonly Dictionary<int, int> _generations = [];

    private AppendBasis(
        byte[] original,
        long startXref,
        bool xrefIsStream,
        int size,
        PdfReference? encrypt,
        PdfObject? id,
        Dictionary<int, byte[]> fingerprints,
        bool onlyUsageRights)
    {
        OnlyUsageRights = onlyUsageRights;
        Original = original;
        StartXref = startXref;
        XrefIsStream = xrefIsStream;
        Size = size;
        Encrypt = encrypt;
        Id = id;
        _fingerprints = fingerprints;
    }

    /// <summary>The file's signatures are UsageRights (<c>/Perms</c>) signatures.</summary>
    public bool OnlyUsageRights { get; }

    /// <summary>The file's bytes.</summary>
    public byte[] Original { get; }

    public long StartXref { get; }

    public bool XrefIsStream { get; }

    public int Size { get; }

    public PdfReference? Encrypt { get; }

    public PdfObject? Id { get; }

    /// <summary>The history of a loaded document, or <c>null</c> when appending must not be offered.</summary>
    public static AppendBasis? For(
        byte[] file,
        bool trimmedHeader,
        long startXref,
        PdfDictionary originalTrailer,
        IReadOnlyDictionary<int, PdfIndirectObject> objects)
    {
        // A file whose header was trimmed, or that has no signature dictionary, gets no basis, so
        // the save rewrites the whole file.
        if (trimmedHeader || !IsSigned(objects))
        {
            return null;
        }

        // The signatures are UsageRights-only when every signature dictionary in the file is one
        // the catalogue's /Perms dictionary names.
        bool onlyUsageRights = UsageRightsSignatures(originalTrailer, objects) is var usageRights
            && usageRights.Count > 0
            && objects.Where(o => IsSignatureDictionary(o.Value.Value)).All(o => usageRights.Contains(o.Key));

        var fingerprints = new Dictionary<int, byte[]>(objects.Count);
        var generations = new Dictionary<int, int>(objects.Count);
        foreach (var (number, obj) in objects)
        {
            // Fingerprints and generations are taken from the objects as loaded, before any edit,
            // so Differs compares against the signed state.
            fingerprints[number] = Fingerprint(obj);
            generations[number] = obj.Generation;
        }

        // When startxref does not point at the "xref" keyword (after leading whitespace), the
        // newest section is taken to be a cross-reference stream; an offset past the end also
        // counts as a stream.
        bool xrefIsStream = !StartsWith(file, startXref, "xref");
        // A missing or non-integer /Size is recorded as zero.
        int size = originalTrailer.Get(PdfName.Size) is PdfInteger i ? (int)i.Value : 0;
        var basis = new AppendBasis(
            file,
            startXref,
            xrefIsStream,
            size,
            originalTrailer.Get(new PdfName("Encrypt")) as PdfReference,
            originalTrailer.Get(new PdfName("ID")),
            fingerprints,
            onlyUsageRights);
        // Generations are copied in after construction because the constructor takes only the
        // fingerprints.
        foreach (var (number, generation) in generations)
        {
            basis._generations[number] = generation;
        }

        return basis;
    }

    /// <summary>
    /// Whether an object must be (re)written: it is new — or would be reserialized differently — or
    /// its generation has risen. Anything else is, byte for byte, still what the signed file says,
    /// and writing it again would invalidate the signature on the object itself.
    /// </summary>
    public bool Differs(int number, PdfIndirectObject now) =>
        !_fingerprints.TryGetValue(number, out var before) || !before.AsSpan().SequenceEqual(Fingerprint(now));

    /// <summary>
    /// Numbers this copy recorded that have since been deleted, to be announced in the new section as
    /// free with their generation raised by one (ISO 32000-1 7.5.4).
    /// </summary>
    public IEnumerable<(int Number, int Generation)> Gone(IReadOnlyDictionary<int, PdfIndirectObject> now) =>
        _generations.Where(g => !now.ContainsKey(g.Key))
            .Select(g => (g.Key, Math.Min(g.Value + 1, 65535)));

    /// <summary>Whether the file carries any signature dictionary at all.</summary>
    private static bool IsSigned(IReadOnlyDictionary<int, PdfIndirectObject> objects) =>
        objects.Values.Any(o => IsSignatureDictionary(o.Value));

    /// <summary>
    /// A stream is excluded even when its dictionary has /ByteRange and /Contents; only plain
    /// dictionaries count as signatures.
    /// </summary>
    private static bool IsSignatureDictionary(PdfObject value) =>
        value is PdfDictionary dictionary and not PdfStream
        && dictionary.ContainsKey(new PdfName("ByteRange"))
        && dictionary.ContainsKey(PdfName.Contents);

    /// <summary>
    /// The object numbers the catalogue's <c>/Perms</c> dictionary names under <c>/UR3</c> or
    /// <c>/UR</c>. Empty when the document has no such dictionary.
    /// </summary>
    private static HashSet<int> UsageRightsSignatures(
        PdfDictionary trailer,
        IReadOnlyDictionary<int, PdfIndirectObject> objects)
    {
        var numbers = new HashSet<int>();
        if (Resolve(trailer.Get(PdfName.Root), objects) is not PdfDictionary catalogue
            || Resolve(catalogue.Get(new PdfName("Perms")), objects) is not PdfDictionary perms)
        {
            return numbers;
        }

        foreach (var key in new[] { "UR3", "UR" })
        {
            if (perms.Get(new PdfName(key)) is PdfReference reference)
            {
                numbers.Add(reference.ObjectNumber);
            }
        }

        return numbers;
    }

    private static PdfObject? Resolve(
        PdfObject? value,
        IReadOnlyDictionary<int, PdfIndirectObject> objects) =>
        value is PdfReference reference && objects.TryGetValue(reference.ObjectNumber, out var inner) ? inner.Value : value;

    /// <summary>A digest of an object exactly as <see cref="PdfSerializer"/> would write it, generation included.</summary>
    private static byte[] Fingerprint(PdfIndirectObject obj)
    {
        using var bytes = new MemoryStream();
        var serializer = new PdfSerializer(bytes);
        serializer.WriteObject(obj.Value);
        // Only the low byte of the generation is mixed in, so generations 1 and 257 give the same
        // fingerprint for equal values.
        bytes.WriteByte((byte)obj.Generation);
        return SHA256.HashData(bytes.ToArray());
    }

    private static bool StartsWith(byte[] file, long at, string keyword)
    {
        // Whitespace after the startxref offset is skipped before the keyword is compared.
        while (at < file.Length && file[at] is PdfCharacters.Space or PdfCharacters.Tab or PdfCharacters.CarriageReturn or PdfCharacters.LineFeed)
        {
            at++;
        }

        // A keyword that would run past the end of the file is a mismatch rather than an
        // out-of-range read.
        if (at + keyword.Length > file.Length)
        {
            return false;
        }

        for (int i = 0; i < keyword.Length; i++)
        {
            // The comparison is byte against char, so it holds only for ASCII keywords.
            if (file[at + i] != keyword[i])
            {
                return false;
            }
        }

        return true;
    }
}
