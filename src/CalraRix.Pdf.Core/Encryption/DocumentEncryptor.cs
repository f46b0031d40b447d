using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>
/// Encrypts cryptographic strings and stream data — the inverse of
/// <see cref="DocumentDecryptor"/>, sharing its walking over nested values.
/// </summary>
internal static class DocumentEncryptor
{
    /// <summary>A copy of every object with its cryptographic strings and stream data encrypted.</summary>
    public static SortedDictionary<int, PdfIndirectObject> Encrypted(
        IReadOnlyDictionary<int, PdfIndirectObject> objects, StandardSecurityHandler handler,
        bool encryptMetadata)
    {
        // The input objects are never modified, and unchanged values are shared between the input
        // and the result.
        var result = new SortedDictionary<int, PdfIndirectObject>();
        foreach ((int number, PdfIndirectObject indirect) in objects)
            result[number] = new PdfIndirectObject(number, indirect.Generation,
                EncryptObject(indirect.Value, handler, number, indirect.Generation, encryptMetadata))
            {
                SourceOffset = indirect.SourceOffset
            };
        return result;
    }

    private static PdfObject EncryptObject(PdfObject value, StandardSecurityHandler handler,
        int number, int generation, bool encryptMetadata)
    {
        if (value is not PdfStream stream)
            return EncryptValue(value, handler, number, generation);
        // This matches the decryptor's rule, so a metadata stream left in the clear round-trips
        // unchanged.
        bool identity = !encryptMetadata && IsType(stream, "Metadata");
        // Stream dictionaries are always copied because a new PdfStream is built from them; the
        // copy is then cast back to a dictionary.
        return new PdfStream((PdfDictionary)EncryptEntries(stream, handler, number, generation, alwaysCopy: true), identity
            ? stream.RawData
            : handler.Encrypt(stream.RawData, number, generation, handler.Streams));
    }

    /// <summary>
    /// Encrypts the cryptographic strings under a value, copy-on-write: a container is rebuilt only when
    /// something beneath it changed and returned untouched otherwise, so a value with nothing to encrypt costs
    /// no copy. Stream data is never entered here.
    /// </summary>
    private static PdfObject EncryptValue(PdfObject value, StandardSecurityHandler handler, int number, int generation)
    {
        if (value is PdfString text)
            return new PdfString(handler.Encrypt(text.Bytes, number, generation, handler.Strings), PdfStringForm.Hexadecimal);
        if (value is PdfDictionary dictionary)
            return EncryptEntries(dictionary, handler, number, generation, alwaysCopy: false);
        if (value is PdfArray array)
            return EncryptItems(array, handler, number, generation);
        return value;
    }

    /// <summary>
    /// Encrypts every value of a dictionary, allocating a copy only once one of its values actually changes —
    /// a dictionary with no cryptographic string in it is returned untouched.
    /// </summary>
    private static PdfObject EncryptEntries(PdfDictionary dictionary, StandardSecurityHandler handler,
        int number, int generation, bool alwaysCopy)
    {
        PdfDictionary? copy = null;
        foreach (PdfName key in dictionary.Keys)
        {
            PdfObject? value = dictionary.Get(key);
            if (value is null)
                continue;
            PdfObject next = EncryptValue(value, handler, number, generation);
            // The reference comparison works because EncryptValue returns the same instance
            // whenever nothing beneath it changed.
            if (!ReferenceEquals(next, value) && copy is null)
                copy = CopyUpTo(dictionary, key); // the key order before the first encrypted value is already in place
            // Once a copy exists, every later key is added to it in order, whether that key
            // changed or not.
            copy?.Set(key, next);
        }

        // alwaysCopy with no changes copies every entry, so the stream still receives its own
        // dictionary.
        return copy ?? (alwaysCopy ? CopyUpTo(dictionary, null) : dictionary);
    }

    /// <summary>
    /// Encrypts every item of an array, allocating a copy only once one of its items actually changes.
    /// </summary>
    private static PdfObject EncryptItems(PdfArray array, StandardSecurityHandler handler, int number, int generation)
    {
        PdfArray? copy = null;
        for (int i = 0; i < array.Count; i++)
        {
            PdfObject next = EncryptValue(array[i], handler, number, generation);
            if (ReferenceEquals(next, array[i]))
            {
                // Before the first change, copy is null and unchanged items are skipped; they are
                // backfilled when the copy is first made.
                copy?.Add(next);
                continue;
            }

            if (copy is null)
            {
                copy = new PdfArray();
                // For example, if the first change is at index 3, items 0 to 2 are copied first
                // and then the new item is added.
                for (int j = 0; j < i; j++)
                    copy.Add(array[j]);
            }

            copy.Add(next);
        }

        return copy ?? array;
    }

    // Copies a dictionary's entries before (exclusive of) the given key,
    // preserving their order; a null key copies all.
    private static PdfDictionary CopyUpTo(PdfDictionary dictionary, PdfName? stopAt)
    {
        var copy = new PdfDictionary();
        foreach (PdfName key in dictionary.Keys)
        {
            // Key order up to the first changed key is preserved; entries with null values are
            // left out.
            if (stopAt is not null && key.Equals(stopAt))
                break;
            PdfObject? value = dictionary.Get(key);
            if (value is not null)
                copy.Set(key, value);
        }

        return copy;
    }

    private static bool IsType(PdfDictionary dictionary, string type) =>
        dictionary.Get(PdfName.Type) is PdfName name && name.Value == type;
}
