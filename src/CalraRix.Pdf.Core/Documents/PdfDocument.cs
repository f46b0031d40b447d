using System.Globalization;
using System.Numerics;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Encryption;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// A PDF document as an object graph: every indirect object, addressable by number, plus the root trailer dictionary.
/// </summary>
public sealed class PdfDocument
{
    /// <summary>
    /// How many bytes are read at an object's offset when resolving an indirect <c>/Length</c>.
    /// </summary>
    private const int LengthWindow = 256;

    private readonly SortedDictionary<int, PdfIndirectObject> _objects;

    private int _highestNumber;

    internal PdfDocument(string version, SortedDictionary<int, PdfIndirectObject> objects, PdfDictionary trailer)
    {
        Version = version;
        _objects = objects;
        Trailer = trailer;
        // The highest number seeds allocation, so a new object never reuses a loaded number; an
        // empty table starts from 1.
        _highestNumber = objects.Count == 0 ? 0 : objects.Keys.Max();
    }

    /// <summary>
    /// What an appending save builds on, or null when this document is not saved by appending to the file it was read from.
    /// </summary>
    internal AppendBasis? Append { get; private set; }

    /// <summary>Whether this document is an append over another in its own file, so that saving appends and keeps what came before.</summary>
    public bool SavesByAppending => Append is not null;

    /// <summary>True when the document is signed, and a full save would disturb the bytes a signature covers.</summary>
    /// <remarks>
    /// Usage Rights alone is not a signature.
    /// </remarks>
    public bool HasSignature => Append is { OnlyUsageRights: false };

    /// <summary>The PDF version from the file header.</summary>
    public string Version { get; }

    /// <summary>
    /// The document trailer: the parsed one, or the one rebuilt when <see cref="WasRecovered"/> is true.
    /// </summary>
    public PdfDictionary Trailer { get; }

    /// <summary>Indirect objects in ascending <see cref="PdfIndirectObject.ObjectNumber"/> order.</summary>
    public IReadOnlyDictionary<int, PdfIndirectObject> Objects => _objects;

    /// <summary>The catalog reference from the trailer (<c>/Root</c>), or null when it is missing or not a reference.</summary>
    public PdfReference? Root => Trailer.Get(PdfName.Root) as PdfReference;

    /// <summary>True when xref data could not be used and the file was rebuilt by scanning its objects.</summary>
    public bool WasRecovered { get; private init; }

    /// <summary>
    /// Follows indirections from a direct or indirect starting value, stopping after 100 steps so a cycle cannot run forever.
    /// </summary>
    public PdfObject? Resolve(PdfObject? value)
    {
        var guard = 0;
        while (value is PdfReference reference)
        {
            // After 100 hops the last reference is returned unresolved, so a caller sees a
            // PdfReference rather than a value.
            if (guard++ >= 100)
            {
                break;
            }

            // A reference to a missing object resolves to null.
            value = _objects.TryGetValue(reference.ObjectNumber, out var obj) ? obj.Value : null;
        }

        return value;
    }

    /// <summary>True when the trailer carries an <c>/Encrypt</c> entry. Use <see cref="WasDecrypted"/> to know whether it was decrypted.</summary>
    public bool IsEncrypted => Trailer.ContainsKey(Encrypt);

    /// <summary>True when the document was encrypted and has been decrypted.</summary>
    public bool WasDecrypted { get; private init; }

    internal DocumentProtection? Protection { get; private init; }

    /// <summary>What the file's protection was written to allow, or null when it was not protected.</summary>
    public DocumentPermissions? Permissions =>
        Protection?.Dictionary.Get(new PdfName("P")) is PdfInteger p ? new DocumentPermissions(p.Value) : null;

    /// <summary>A subtype the opener gives the file, kept with the document; nothing in Core reads it.</summary>
    public string? SubtypeOverride { get; set; }

    /// <summary>
    /// The length of the bytes the file was loaded from.
    /// </summary>
    internal long LoadedSize { get; private init; }

    /// <summary>The estimated memory cost, in bytes, counted by the decode budget while loading.</summary>
    public long EstimatedMemory { get; private set; }

    /// <summary>A budget for decoding this document, sized from what it was loaded from.</summary>
    internal DecodeBudget NewDecodeBudget() => DecodeBudget.ForFile(LoadedSize);

    /// <summary>True when this document was opened through its encryption and carries that protection.</summary>
    public bool SavesProtected => Protection is not null;

    /// <summary>
    /// Starts a page edit against this document: add pages, import pages copied from another document, set the MediaBox or rotation.
    /// </summary>
    public PageEditor EditPages()
    {
        if (IsEncrypted)
        {
            throw new PdfFormatException("this document is encrypted and Keen cannot yet unlock it");
        }

        return new PageEditor(this);
    }

    /// <summary>The number of pages, as read from the page tree.</summary>
    public int PageCount => PageTreeNormalizer.Read(this).Pages.Count;

    /// <summary>
    /// A document with a catalog and an empty page tree, to which pages are added with <see cref="EditPages"/>.
    /// </summary>
    public static PdfDocument CreateEmpty(string version = "1.7")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        var catalog = new PdfDictionary();
        catalog.Set(PdfName.Type, new PdfName("Catalog"));
        // Objects 1 and 2 are fixed here, and _highestNumber becomes 2, so pages added later start
        // from 3.
        catalog.Set(PdfName.Pages, new PdfReference(2, 0));

        var pages = new PdfDictionary();
        pages.Set(PdfName.Type, PdfName.Pages);
        pages.Set(PdfName.Kids, new PdfArray());
        pages.Set(PdfName.Count, new PdfInteger(0));

        var objects = new SortedDictionary<int, PdfIndirectObject>
        {
            [1] = new PdfIndirectObject(1, 0, catalog),
            [2] = new PdfIndirectObject(2, 0, pages),
        };

        var trailer = new PdfDictionary();
        trailer.Set(PdfName.Root, new PdfReference(1, 0));

        return new PdfDocument(version, objects, trailer);
    }

    /// <summary>
    /// A new document holding copies of the given pages of this one, in the order they are given.
    /// </summary>
    public PdfDocument ExtractPages(IReadOnlyList<int> pageIndices)
    {
        ArgumentNullException.ThrowIfNull(pageIndices);
        // An empty list is refused because the result would hold no page.
        if (pageIndices.Count == 0)
        {
            throw new ArgumentException("A PDF must have at least one page.", nameof(pageIndices));
        }

        var target = CreateEmpty(Version);
        target.EditPages().InsertFrom(this, pageIndices, 0);
        return target;
    }

    /// <summary>
    /// Marks this document as modified at the given time.
    /// </summary>
    public void MarkModified(DateTimeOffset when)
        => ModificationDate.Mark(this, when);

    internal PdfIndirectObject? GetObject(int number) => _objects.TryGetValue(number, out var o) ? o : null;

    /// <summary>The largest object number a file may use.</summary>
    internal const int MaxObjectNumber = 8388607;

    /// <summary>Replaces (or adds) the object addressed by the value's object number.</summary>
    internal void PutObject(PdfIndirectObject obj)
    {
        // Putting a number lower than the high-water mark never lowers it, so numbers freed by
        // RemoveObject are not handed out again.
        _objects[obj.ObjectNumber] = obj;
        if (obj.ObjectNumber > _highestNumber)
        {
            _highestNumber = obj.ObjectNumber;
        }
    }

    /// <summary>Removes the object at the given number if present.</summary>
    internal void RemoveObject(int number) => _objects.Remove(number);

    /// <summary>
    /// Removes these objects and returns them, so the range can be moved into another document and put back.
    /// </summary>
    internal IReadOnlyList<PdfIndirectObject> DetachObjects(IEnumerable<int> numbers)
    {
        var detached = new List<PdfIndirectObject>();
        foreach (var n in numbers)
        {
            if (_objects.TryGetValue(n, out var obj))
            {
                // Removal does not lower _highestNumber, so detached numbers stay reserved until
                // RestoreObjects puts them back.
                _objects.Remove(n);
                detached.Add(obj);
            }
        }

        return detached;
    }

    /// <summary>Puts back what <see cref="DetachObjects"/> took.</summary>
    internal void RestoreObjects(IEnumerable<PdfIndirectObject> objects)
    {
        foreach (var o in objects)
        {
            PutObject(o);
        }
    }

    /// <summary>
    /// The number an object added next would take: one past every number this document already uses.
    /// </summary>
    internal int NextObjectNumber => _highestNumber + 1;

    /// <summary>
    /// The number an added object should use. The high-water mark moves once the object is put with <see cref="PutObject"/>.
    /// </summary>
    internal int AllocateObjectNumber() => NextObjectNumber;

    /// <summary>
    /// Loads a document from in-memory bytes: xref when valid, /Prev chains, xref streams, object streams in use and a recovery scan when the
    /// table cannot be used. The file is loaded without a password, which opens one encrypted with an empty user password but not one that has one.
    /// </summary>
    public static PdfDocument Load(byte[] data) => Load(data, null);

    /// <summary>Loads a document, opening it with this password if it is encrypted with one.</summary>
    public static PdfDocument Load(byte[] data, string? password)
        => Load(data, password, null, DecodeBudget.ForFile(data?.Length ?? 0));

    /// <summary>
    /// Loads a document with an encryption opening that has already been made.
    /// </summary>
    internal static PdfDocument LoadUnlocked(byte[] data, DocumentProtection protection)
        => Load(data, null, protection, DecodeBudget.ForReadBack(data.Length));

    /// <summary>
    /// Reads back a document this library wrote, with the read-back decode budget.
    /// </summary>
    internal static PdfDocument LoadWritten(byte[] data) => Load(data, null, null, DecodeBudget.ForReadBack(data.Length));

    /// <summary>
    /// Reads a document's objects and measures what decoding its object and cross-reference streams would cost.
    /// </summary>
    /// <remarks>
    /// Returns the bytes counted and whether counting stopped at the ceiling, in which case the real cost is more than that.
    /// </remarks>
    internal static (long Memory, bool Over) MeasureForEditing(byte[] data, string? password, long ceiling)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A heavy budget counts up to the given ceiling and throws PdfTooLargeException past it,
        // which ends counting below.
        var budget = DecodeBudget.Heavy(data.Length, ceiling);
        try
        {
            data = FromTheHeaderOnwards(data);
            var (entries, found) = XrefReconstructor.Rebuild(data, out var earlier);
            var objects = ReadObjects(data, entries.Values, tolerant: true, budget, earlier);

            // The cross-reference's own stream is table bytes, not an object the editor models.
            var streams = new List<PdfStream>();
            foreach (var number in objects.Keys.ToList())
            {
                if (objects[number].Value is PdfStream stream && IsType(stream, "XRef"))
                {
                    found ??= stream;
                    streams.Add(stream);
                    objects.Remove(number);
                }
            }

            var declaresEncryption = found?.ContainsKey(Encrypt) == true;
            // Encryption is opened here only so the object and cross-reference streams are
            // measured as decrypted bytes; the opening itself is thrown away.
            var protection = found is null ? null : TryUnlock(objects, found, password, null);

            // When the cross-reference declares /Encrypt but it could not be opened, the orphan
            // search is skipped, so a file with a wrong password is not taken for one whose
            // trailer lost the entry.
            if (protection is null && !declaresEncryption)
            {
                UnlockFromOrphanedHandler(objects, found, password, known: null);
            }

            // Only cross-reference and object streams are measured, since those are what loading
            // decodes; page content is left for later.
            foreach (var stream in streams.Concat(objects.Values.Select(o => o.Value).OfType<PdfStream>().Where(s => IsType(s, "ObjStm"))))
            {
                try
                {
                    StreamDecoder.Measure(stream, budget);
                }
                catch (Exception drop) when (drop is not PdfTooLargeException)
                {
                    // a stream that cannot be measured adds nothing to the count
                }
            }

            // Reaching here means counting never hit the ceiling, so the count is the whole cost.
            return (budget.EstimatedMemory, Over: false);
        }
        catch (PdfTooLargeException)
        {
            // The reported memory is at least the ceiling, since counting stopped when it was
            // reached.
            return (Math.Max(budget.EstimatedMemory, ceiling), Over: true);
        }
    }

    /// <param name="ceiling">Raises the ceiling on what reading this may cost.</param>
    internal static PdfDocument LoadHeavy(byte[] data, string? password, long ceiling)
        => Load(data, password, null, DecodeBudget.Heavy(data.Length, ceiling));

    /// <summary>
    /// Refuses a decrypted document in which a Flate stream no longer decodes, since the decryption was then not understood.
    /// </summary>
    private static void RefuseIfDecryptionProducedRubbish(PdfDocument document, DecodeBudget budget)
    {
        if (document.Protection is null)
        {
            return;
        }

        foreach (var (number, obj) in document._objects)
        {
            if (obj.Value is PdfStream stream && DeclaresFlate(stream))
            {
                try
                {
                    // Only Flate is checked, since a broken compressed stream is the clearest sign
                    // that decryption produced wrong bytes.
                    StreamDecoder.Check(stream, budget);
                }
                catch (Exception failure) when (failure is not PdfTooLargeException)
                {
                    throw new PdfFormatException(
                        $"This document's encryption was not understood: object {number} is compressed, "
                        + "but after decrypting it the bytes are not valid compressed data. Editing it would save the damage. ("
                        + failure.Message + ")");
                }
            }
        }
    }

    /// <summary>True when the stream's only filter is Flate.</summary>
    private static bool DeclaresFlate(PdfStream stream)
    {
        var filter = stream.Get(PdfName.Filter);
        if (filter is PdfName name)
        {
            // Fl is the abbreviated name used in inline images.
            return name.Value is "FlateDecode" or "Fl";
        }

        if (filter is PdfArray array && array.Items.Count == 1 && array.Items[0] is PdfName only)
        {
            return only.Value is "FlateDecode" or "Fl";
        }

        return false;
    }

    /// <summary>Refuses a table holding an object number below 1 or above <see cref="MaxObjectNumber"/>.</summary>
    private static void RefuseImpossibleNumbers(SortedDictionary<int, PdfIndirectObject> objects)
    {
        if (objects.Count == 0)
        {
            return;
        }

        var lowest = objects.Keys.First();
        var highest = objects.Keys.Last();
        if (lowest < 1)
        {
            throw ImpossibleObjectNumber(lowest);
        }

        if (highest > MaxObjectNumber)
        {
            throw ImpossibleObjectNumber(highest);
        }
    }

    internal static PdfFormatException ImpossibleObjectNumber(BigInteger number)
        => new PdfFormatException(
            "This file is damaged: it has an object numbered " + number.ToString("N0", CultureInfo.InvariantCulture) + ", "
            + (number < 1
                ? "and a PDF file numbers its objects from 1"
                : "and a PDF file numbers its objects up to " + MaxObjectNumber.ToString("N0", CultureInfo.InvariantCulture)));

    /// <param name="known">An opening the caller has already made of this file, to be reused rather than repeated.</param>
    private static PdfDocument Load(byte[] data, string? password, DocumentProtection? known, DecodeBudget budget)
    {
        ArgumentNullException.ThrowIfNull(data);
        var whole = data;
        data = FromTheHeaderOnwards(data);
        var version = ReadHeaderVersion(data);
        PdfDocument? document = null;
        var uncertain = new EndChecks();
        try
        {
            var offset = XrefLocator.FindStartXref(data);
            var xref = new XrefReader(data, budget).Parse(offset);
            var trailer = new PdfDictionary();
            foreach (var name in xref.Trailer.Keys)
            {
                trailer.Set(name, xref.Trailer.Get(name)!);
            }

            var objects = ReadObjects(data, xref.Entries.Values, tolerant: false, budget, earlier: null, ends: uncertain, boundaries: xref.Boundaries);
            // Checked before decryption and again after object streams are expanded, since
            // compressed objects can bring in numbers the table itself did not list.
            RefuseImpossibleNumbers(objects);
            // Decryption comes before object streams are parsed, because their contents are
            // enciphered until then.
            var unlocked = TryUnlock(objects, xref.Trailer, password, known);
            LoadCompressedObjects(xref, objects, budget);
            RefuseImpossibleNumbers(objects);

            // A stream whose end was found by searching is only checked here, after object streams
            // are loaded and decrypted, because an indirect /Length may live in either and is not
            // readable earlier.
            uncertain.CheckLengthsNowRead(data, objects, unlocked is not null);

            var loaded = new PdfDocument(version, objects, xref.Trailer)
            {
                WasDecrypted = unlocked is not null,
                Protection = unlocked,
                LoadedSize = whole.Length,
            };

            // Without a catalog the table is not trusted, and the file goes to recovery.
            if (loaded.Resolve(loaded.Root) is PdfDictionary)
            {
                // data differs from whole only when bytes preceded the header, and AppendBasis is
                // told so because offsets in the file are then relative to the trimmed array.
                loaded.Append = AppendBasis.For(data, data != whole, offset, trailer, objects);

                // /Size counts objects from 0, so the largest allowed value is MaxObjectNumber +
                // 1; the long addition keeps the comparison from overflowing int.
                if (trailer.Get(PdfName.Size) is PdfInteger size && size.Value > MaxObjectNumber + 1L)
                {
                    throw new PdfFormatException(string.Create(CultureInfo.InvariantCulture,
                        $"The file's index claims {size.Value:N0} objects, more than a PDF file may hold"));
                }

                // Raising the high-water mark to /Size - 1 keeps new objects from reusing numbers
                // the file declared but the table did not hold, such as free entries. The cast
                // cannot overflow after the check above.
                if (trailer.Get(PdfName.Size) is PdfInteger declaredSize)
                {
                    loaded._highestNumber = Math.Max(loaded._highestNumber, (int)declaredSize.Value - 1);
                }

                document = loaded;
            }
        }
        catch (Exception drop) when (drop is not PdfTooLargeException)
        {
            // Table damage is handled by the reconstruction pass below; a resource limit is the caller's answer.
        }

        // The table pass failed or found no catalog, so its stream-end checks describe objects
        // recovery will read again; clearing them stops the same stream from being counted twice.
        if (document is null)
        {
            uncertain.Clear();
        }

        var recovered = document
            ?? Recover(data, version, password, known, budget, whole.Length, uncertain);

        // Any stream whose searched end still disagrees with its declared length refuses the load,
        // from either path, since saving could write a shortened body.
        if (uncertain.Uncertain > 0)
        {
            throw new PdfFormatException(
                "it cannot tell for certain where part of this file's content ends, so a save could cut that part short");
        }

        RefuseIfDecryptionProducedRubbish(recovered, budget);
        recovered.EstimatedMemory = budget.EstimatedMemory;
        return recovered;
    }

    /// <summary>
    /// Rebuilds a document by scanning the file for its objects, when its cross-reference data cannot be used.
    /// </summary>
    private static PdfDocument Recover(byte[] data, string version, string? password, DocumentProtection? known, DecodeBudget budget,
        long loadedSize, EndChecks uncertain)
    {
        // Rebuild also returns every earlier offset seen for each number, so an object whose
        // latest copy is damaged can fall back to an older one.
        var (entries, found) = XrefReconstructor.Rebuild(data, out var earlier);
        if (entries.Count == 0)
        {
            throw new PdfFormatException("This file contains no PDF objects, so there is nothing to recover");
        }

        var objects = ReadObjects(data, entries.Values, tolerant: true, budget, earlier, uncertain);
        RefuseImpossibleNumbers(objects);

        // A cross-reference stream kept by the tolerant read is taken out here after lending its
        // dictionary as the trailer when no other was found.
        foreach (var number in objects.Keys.ToList())
        {
            if (objects[number].Value is PdfStream stream && IsType(stream, "XRef"))
            {
                found ??= stream;
                objects.Remove(number);
            }
        }

        var declaresEncryption = found?.ContainsKey(Encrypt) == true;
        var protection = found is null ? null : TryUnlock(objects, found, password, known);
        // Same rule as in measuring: an /Encrypt that was declared but could not be opened is not
        // replaced by a guess from the objects.
        if (protection is null && !declaresEncryption)
        {
            protection = UnlockFromOrphanedHandler(objects, found, password, known);
        }

        // Expansion must follow decryption, because an object stream's contents are only parseable
        // once decrypted.
        ExpandObjectStreams(objects, budget);
        RefuseImpossibleNumbers(objects);
        // The length check runs after expansion so that an indirect /Length held inside an object
        // stream can be found.
        uncertain.CheckLengthsNowRead(data, objects, protection is not null);

        var trailer = RecoverTrailer(objects, found);
        if (trailer is null)
        {
            throw new PdfFormatException("This file has no catalog, so there is no document in it to show");
        }

        return new PdfDocument(version, objects, trailer)
        {
            WasRecovered = true,
            WasDecrypted = protection is not null,
            Protection = protection,
            LoadedSize = loadedSize,
        };
    }

    /// <summary>
    /// Opens an encrypted document with the empty password or the given one, decrypts every string and stream, and drops the encryption
    /// dictionary from the trailer and the object table.
    /// </summary>
    private static DocumentProtection? TryUnlock(
        SortedDictionary<int, PdfIndirectObject> objects,
        PdfDictionary trailer,
        string? password,
        DocumentProtection? known)
    {
        var encryptValue = trailer.Get(Encrypt);
        if (encryptValue is null)
        {
            return null;
        }

        // -1 marks an inline encryption dictionary: there is then no object for the decryptor to
        // skip or for this method to remove.
        var encryptNumber = encryptValue is PdfReference r ? r.ObjectNumber : -1;
        PdfDictionary? encrypt = (encryptValue as PdfReference)?.ObjectNumber is { } number &&
                                 objects.TryGetValue(number, out var o)
            ? o.Value as PdfDictionary
            : encryptValue as PdfDictionary;

        if (encrypt is null)
        {
            return null;
        }

        PdfObject? id = (trailer.Get(new PdfName("ID")) as PdfArray)?.Items.FirstOrDefault();
        // A handler from an earlier opening is reused; otherwise the empty user password is tried
        // first, which opens many files that need no password.
        var handler = known?.Handler ?? StandardSecurityHandler.TryOpen(encrypt, id, "");
        if (handler is null && !string.IsNullOrEmpty(password))
        {
            handler = StandardSecurityHandler.TryOpen(encrypt, id, password!);
        }

        if (handler is null)
        {
            return null;
        }

        var metadata = encrypt.Get(new PdfName("EncryptMetadata")) as PdfBoolean;
        // /EncryptMetadata is true unless it is present and false; an absent or non-boolean entry
        // means metadata is enciphered too.
        var encryptMetadata = metadata?.Value != false;
        DocumentDecryptor.Decrypt(objects, handler, encryptNumber, encryptMetadata);

        // The entry and its object are dropped once decrypted, so the graph holds plaintext and a
        // save does not point at a handler for bytes no longer enciphered.
        trailer.Remove(Encrypt);
        if (encryptNumber >= 0)
        {
            objects.Remove(encryptNumber);
        }

        return new DocumentProtection(encrypt, handler, encryptMetadata);
    }

    /// <summary>
    /// Opens a document whose trailer lost its <c>/Encrypt</c> entry, from a security handler dictionary that remains among its objects.
    /// </summary>
    /// <remarks>
    /// A handler that is found but cannot be opened refuses the file, since showing it would draw enciphered bytes.
    /// </remarks>
    private static DocumentProtection? UnlockFromOrphanedHandler(
        SortedDictionary<int, PdfIndirectObject> objects,
        PdfDictionary? trailer,
        string? password,
        DocumentProtection? known)
    {
        var encrypt = FindSecurityHandler(objects, out var handlerNumber);
        if (encrypt is null)
        {
            return null;
        }

        PdfObject? id = (trailer?.Get(new PdfName("ID")) as PdfArray)?.Items.FirstOrDefault();
        var handler = known?.Handler ?? StandardSecurityHandler.TryOpen(encrypt, id, "");
        if (handler is null && !string.IsNullOrEmpty(password))
        {
            handler = StandardSecurityHandler.TryOpen(encrypt, id, password!);
        }

        if (handler is null)
        {
            var revision = encrypt.Get(new PdfName("R")) as PdfInteger;
            var rev = revision is not null ? (int)revision.Value : 0;
            throw new PdfFormatException(
                rev is >= 2 and <= 4 && id is null
                    ? "This document is encrypted, and the damage to it has taken away part of what its key is made from: the file identifier, which is written down only in the trailer. The contents cannot be deciphered, so showing the file would draw enciphered bytes as though they were the document, and saving it would write that out."
                    : "This document is encrypted and Keen cannot unlock it, so its contents cannot be deciphered. Showing the file would draw enciphered bytes as though they were the document, and saving it would write that out.");
        }

        var metadata = encrypt.Get(new PdfName("EncryptMetadata")) as PdfBoolean;
        var encryptMetadata = metadata?.Value != false;
        DocumentDecryptor.Decrypt(objects, handler, handlerNumber, encryptMetadata);

        // handlerNumber is never -1 here, since the handler was found among the objects.
        objects.Remove(handlerNumber);
        return new DocumentProtection(encrypt, handler, encryptMetadata);
    }

    /// <summary>Finds an encryption dictionary among objects the trailer did not point at, returning it with the number that held it.</summary>
    /// <remarks>
    /// A dictionary, not a stream, naming the Standard handler with its <c>O</c>, <c>U</c>, <c>P</c> and <c>R</c> entries.
    /// </remarks>
    private static PdfDictionary? FindSecurityHandler(SortedDictionary<int, PdfIndirectObject> objects, out int number)
    {
        foreach (var (n, obj) in objects)
        {
            // Requiring /O, /U, /P and /R alongside /Filter /Standard avoids mistaking an ordinary
            // dictionary that happens to have a Standard filter for a security handler.
            if (obj.Value is PdfDictionary candidate and not PdfStream &&
                candidate.Get(PdfName.Filter) is PdfName filter && filter.Value == "Standard" &&
                candidate.ContainsKey(new PdfName("O")) && candidate.ContainsKey(new PdfName("U")) &&
                candidate.ContainsKey(new PdfName("P")) && candidate.ContainsKey(new PdfName("R")))
            {
                number = n;
                return candidate;
            }
        }

        number = -1;
        return null;
    }

    /// <summary>
    /// Builds the object table from the in-use xref entries, parsing each object at its offset.
    /// </summary>
    /// <param name="earlier">Every offset seen for each number, tried last first when the chosen offset holds no object.</param>
    private static SortedDictionary<int, PdfIndirectObject> ReadObjects(byte[] data, IEnumerable<XrefEntry> entries,
        bool tolerant, DecodeBudget budget, Dictionary<int, List<XrefEntry>>? earlier = null, EndChecks? ends = null,
        int[]? boundaries = null)
    {
        var objects = new SortedDictionary<int, PdfIndirectObject>();
        var offsets = new Dictionary<int, long>();
        foreach (var entry in entries)
        {
            if (entry.Type == XrefEntryType.InUse)
            {
                offsets[entry.ObjectNumber] = entry.Offset;
            }
        }

        // Resolves an indirect /Length by reading the small object at that number's offset.
        var lengths = new Dictionary<int, long?>();
        // One parser serves every offset; ResolveLength lets a stream with an indirect /Length
        // learn its size before the length object has been read.
        var parser = new Parser(new Lexer(data))
        {
            Budget = budget,
            ResolveLength = reference =>
            {
                // Results, including failures stored as null, are cached so a length shared by
                // many streams is read at most once.
                if (lengths.TryGetValue(reference.ObjectNumber, out var cached))
                {
                    return cached;
                }

                long? length = null;
                if (offsets.TryGetValue(reference.ObjectNumber, out var at) && at >= 0 && at < data.Length)
                {
                    try
                    {
                        // Only a window of LengthWindow bytes is lexed, enough for a small integer
                        // object, so a damaged offset cannot start a scan over the whole file.
                        var lexer = new Lexer(data.AsSpan((int)at,
                            (int)Math.Min(LengthWindow, data.Length - at)).ToArray());
                        // The number must match and be followed by a generation, obj, an integer
                        // and endobj; anything else, such as a reference or an expression, leaves
                        // the length unresolved.
                        if (lexer.ReadToken() is { Type: TokenType.Integer } number &&
                            number.IntegerValue == reference.ObjectNumber &&
                            lexer.ReadToken() is { Type: TokenType.Integer } &&
                            lexer.ReadToken() is { Type: TokenType.Keyword, Text: "obj" } &&
                            lexer.ReadToken() is { Type: TokenType.Integer } value &&
                            lexer.ReadToken() is { Type: TokenType.Keyword, Text: "endobj" })
                        {
                            length = value.IntegerValue;
                        }
                    }
                    catch (PdfFormatException)
                    {
                        // unreadable here, so the length stays unresolved
                    }
                }

                lengths[reference.ObjectNumber] = length;
                return length;
            },
            Boundaries = boundaries,
        };

        foreach (var entry in entries)
        {
            if (entry.Type != XrefEntryType.InUse)
            {
                continue;
            }

            if (entry.Offset < 0 || entry.Offset >= data.Length)
            {
                if (!tolerant)
                {
                    throw new PdfFormatException("Cross-reference offset is out of range", entry.Offset);
                }

                continue;
            }

            PdfIndirectObject? parsed = TryParseAt(entry.Offset);
            // Earlier offsets are tried newest first, so the most recent readable copy of an
            // object wins.
            if (parsed is null && earlier is not null && earlier.TryGetValue(entry.ObjectNumber, out var earlierOffsets))
            {
                for (var i = earlierOffsets.Count - 1; i >= 0 && parsed is null; i--)
                {
                    parsed = TryParseAt(earlierOffsets[i].Offset);
                }
            }

            // Cross-reference streams are kept out of the object table, except in tolerant recovery.
            if (parsed is not null && (parsed.Value is not PdfStream || !IsType((PdfStream)parsed.Value, "XRef") || tolerant))
            {
                objects[parsed.ObjectNumber] = parsed;
            }

            PdfIndirectObject? TryParseAt(long offset)
            {
                try
                {
                    // The cast is safe because offsets were checked against data.Length above.
                    parser.Lexer.Position = (int)offset;
                    return parser.ParseIndirectObject();
                }
                catch (Exception drop) when (tolerant && drop is not PdfTooLargeException)
                {
                    // Keep scanning other offsets when one table row disagrees with the file (recovery path only).
                    return null;
                }
            }
        }

        if (ends is not null)
        {
            ends.Uncertain += parser.UncertainEnds;
            ends.Searched.AddRange(parser.SearchedByReference);
        }

        return objects;
    }

    /// <summary>
    /// Replaces every object stream in the table with the objects it holds, and discards the containers.
    /// </summary>
    private static void ExpandObjectStreams(SortedDictionary<int, PdfIndirectObject> objects, DecodeBudget budget)
    {
        foreach (var number in objects.Keys.ToList())
        {
            if (objects[number].Value is not PdfStream stream || !IsType(stream, "ObjStm"))
            {
                continue;
            }

            try
            {
                foreach (var inner in ObjectStreamParser.Parse(stream, budget))
                {
                    // An object already in the table came from a direct entry and wins over its
                    // copy in an object stream.
                    if (!objects.ContainsKey(inner.ObjectNumber))
                    {
                        objects[inner.ObjectNumber] = inner;
                    }
                }
            }
            catch (Exception drop) when (drop is not PdfTooLargeException)
            {
                // A container that will not parse takes its own bodies with it. A limit breach ends the load.
            }

            // The container is removed even when it failed to parse, so no object stream remains
            // in the table.
            objects.Remove(number);
        }
    }

    /// <summary>The object numbers that some page tree node lists among its kids.</summary>
    private static HashSet<int> PageTreesThatHangUnderAnother(SortedDictionary<int, PdfIndirectObject> objects)
    {
        var hangs = new HashSet<int>();
        foreach (var obj in objects.Values)
        {
            if (obj.Value is PdfDictionary tree and not PdfStream && IsType(tree, "Pages") &&
                tree.Get(PdfName.Kids) is PdfArray kids)
            {
                foreach (var kid in kids.Items)
                {
                    if (kid is PdfReference r)
                    {
                        hangs.Add(r.ObjectNumber);
                    }
                }
            }
        }

        return hangs;
    }

    private static bool IsSubtreeCatalog(
        SortedDictionary<int, PdfIndirectObject> objects, int number, HashSet<int> ownedPageTrees)
        => objects[number].Value is PdfDictionary d
           && d.Get(PdfName.Pages) is PdfReference r && ownedPageTrees.Contains(r.ObjectNumber);

    /// <summary>
    /// The trailer a recovered document uses: the one found when its <c>/Root</c> is a catalog, otherwise a new one pointing at the last
    /// catalog in the file, preferring catalogs whose page tree does not hang under another.
    /// </summary>
    private static PdfDictionary? RecoverTrailer(SortedDictionary<int, PdfIndirectObject> objects, PdfDictionary? found)
    {
        if (found?.Get(PdfName.Root) is PdfReference root && objects.TryGetValue(root.ObjectNumber, out var rootObject) &&
            rootObject.Value is PdfDictionary rootCatalog && IsType(rootCatalog, "Catalog"))
        {
            return found;
        }

        var ownedPageTrees = PageTreesThatHangUnderAnother(objects);
        // Reverse makes the last catalog win among equals; the stable OrderBy then puts catalogs
        // whose /Pages hangs under another tree last, so a subtree is chosen only when no other
        // catalog exists.
        foreach (var number in objects.Keys.Reverse().OrderBy(n => IsSubtreeCatalog(objects, n, ownedPageTrees)))
        {
            if (objects[number].Value is PdfDictionary catalog and not PdfStream && IsType(catalog, "Catalog"))
            {
                var trailer = new PdfDictionary();
                trailer.Set(PdfName.Root, new PdfReference(number, 0));
                // /Encrypt is carried over only if it stayed in the found trailer, which happens
                // only when it could not be opened.
                foreach (var key in new[] { "Info", "ID", "Encrypt" })
                {
                    var value = found?.Get(new PdfName(key));
                    if (value is not null)
                    {
                        trailer.Set(new PdfName(key), value);
                    }
                }

                return trailer;
            }
        }

        return null;
    }

    /// <summary>
    /// Puts the objects the xref marks as compressed into the table from their object streams, then discards every object stream.
    /// </summary>
    private static void LoadCompressedObjects(XrefTable xref, SortedDictionary<int, PdfIndirectObject> objects, DecodeBudget budget)
    {
        var byContainer = new Dictionary<int, List<int>>();
        foreach (var entry in xref.Entries.Values)
        {
            if (entry.Type == XrefEntryType.Compressed)
            {
                if (!byContainer.TryGetValue(entry.ContainingStream, out var members))
                {
                    byContainer[entry.ContainingStream] = members = new List<int>();
                }

                members.Add(entry.ObjectNumber);
            }
        }

        foreach (var (container, members) in byContainer)
        {
            if (objects.TryGetValue(container, out var holder) && holder.Value is PdfStream stream)
            {
                var wanted = members.ToHashSet();
                foreach (var inner in ObjectStreamParser.Parse(stream, budget))
                {
                    // Only members the xref assigns to this container are taken, and an object
                    // that already has a direct entry is kept as it is.
                    if (wanted.Contains(inner.ObjectNumber) && !objects.ContainsKey(inner.ObjectNumber))
                    {
                        objects[inner.ObjectNumber] = inner;
                    }
                }

                // Containers not listed by any entry are removed by the sweep below, so object
                // streams never reach the graph.
                objects.Remove(container);
            }
        }

        foreach (var number in objects.Keys.ToList())
        {
            if (objects[number].Value is PdfStream objectStream && IsType(objectStream, "ObjStm"))
            {
                objects.Remove(number);
            }
        }
    }

    private static bool IsType(PdfDictionary dictionary, string type)
        => dictionary.Get(PdfName.Type) is PdfName name && name.Value == type;

    /// <summary>The bytes from the <c>%PDF-</c> header onwards, when something precedes it.</summary>
    private static byte[] FromTheHeaderOnwards(byte[] data)
    {
        var start = IndexOf(data, "%PDF-");
        // A file with junk before %PDF- is trimmed, so every offset read later counts from the
        // header.
        return start > 0 ? data[start..] : data;
    }

    /// <summary>The version after the <c>%PDF-</c> header, up to eight characters, or 1.7 when there is none.</summary>
    private static string ReadHeaderVersion(byte[] data)
    {
        var start = IndexOf(data, "%PDF-");
        if (start < 0)
        {
            return "1.7";
        }

        var position = start + "%PDF-".Length;
        var version = new System.Text.StringBuilder();
        while (position < data.Length && version.Length < 8 && !PdfCharacters.IsWhitespace(data[position]))
        {
            version.Append((char)data[position++]);
        }

        return version.Length > 0 ? version.ToString() : "1.7";
    }

    /// <summary>Where the needle starts within the first 1024 bytes, or -1.</summary>
    private static int IndexOf(byte[] data, string needle)
    {
        // The header is searched only in the first 1024 bytes; for data shorter than the needle,
        // last is negative and the loop does not run.
        for (int last = Math.Min(data.Length, 1024) - needle.Length, i = 0; i <= last; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (data[i + j] != (byte)needle[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }

    private static readonly PdfName Encrypt = new("Encrypt");

    /// <summary>
    /// Streams whose end was searched for because their <c>/Length</c> was indirect, checked once the lengths can be read.
    /// </summary>
    private sealed class EndChecks
    {
        public int Uncertain;

        public List<Parser.SearchedStream> Searched { get; } = new();

        public void Clear()
        {
            Uncertain = 0;
            Searched.Clear();
        }

        /// <summary>
        /// Compares each searched stream with its declared length: a disagreeing end counts as uncertain, and a differing length with the
        /// same end replaces the stream's data with the declared length's bytes, unless the document was decrypted.
        /// </summary>
        public void CheckLengthsNowRead(byte[] data, SortedDictionary<int, PdfIndirectObject> objects, bool unlocked)
        {
            Dictionary<PdfStream, PdfIndirectObject>? owners = null;
            foreach (var searched in Searched)
            {
                if (!objects.TryGetValue(searched.Length.ObjectNumber, out var lengthObject) || lengthObject.Value is not PdfInteger length)
                {
                    continue;
                }

                // EndstreamFrom returns a negative value when the declared length does not reach
                // an endstream, and such a stream is left as searched.
                var endstream = Parser.EndstreamFrom(data, searched.DataStart, length.Value);
                if (endstream < 0)
                {
                    continue;
                }

                // A declared length ending elsewhere than the searched end means the true end is
                // unknown.
                if (endstream != searched.Endstream)
                {
                    Uncertain++;
                }
                else if (length.Value != searched.Kept)
                {
                    // After decryption the kept bytes no longer match the file's raw bytes, so
                    // they cannot be replaced from data and the stream stays uncertain.
                    if (unlocked)
                    {
                        Uncertain++;
                        continue;
                    }

                    if (owners is null)
                    {
                        // Reference equality finds the object holding this exact stream instance;
                        // two equal-valued streams must not be confused.
                        owners = new Dictionary<PdfStream, PdfIndirectObject>(ReferenceEqualityComparer.Instance);
                        foreach (var obj in objects.Values)
                        {
                            if (obj.Value is PdfStream stream)
                            {
                                owners.TryAdd(stream, obj);
                            }
                        }
                    }

                    if (owners.TryGetValue(searched.Stream, out var owner))
                    {
                        // The stream is rebuilt with the same dictionary and exactly the declared
                        // number of bytes from the file.
                        owner.Value = new PdfStream(searched.Stream,
                            data.AsSpan(searched.DataStart, (int)length.Value).ToArray());
                    }
                    else
                    {
                        Uncertain++;
                    }
                }
            }

            Searched.Clear();
        }
    }
}
