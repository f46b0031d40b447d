/*
 * Decrypts a parsed document's objects in place, skipping the encryption dictionary's own object.
 * Decrypt assigns a new value to each indirect object that is a string or a stream. DecryptValue
 * and DecryptEntries recurse through dictionaries and arrays, replacing each string they find.
 * Every string and stream is decrypted with the number and generation of the indirect object that
 * holds it, using the handler's string or stream setting.
 */
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>
/// Decrypts cryptographic strings and stream data in a parsed object set, in place.
/// </summary>
internal static class DocumentDecryptor
{
    public static void Decrypt(SortedDictionary<int, PdfIndirectObject> objects,
        StandardSecurityHandler handler, int encryptObjectNumber, bool encryptMetadata)
    {
        foreach ((int number, PdfIndirectObject indirect) in objects)
        {
            if (number == encryptObjectNumber)
                continue; // the encryption dictionary is stored in clear text
            if (indirect.Value is PdfStream stream)
            {
                // When encryptMetadata is false, a /Type /Metadata stream keeps its raw data, but
                // the strings in its dictionary are still decrypted on the next line.
                bool identity = !encryptMetadata && IsType(stream, "Metadata");
                DecryptEntries(stream, handler, number, indirect.Generation);
                // The stream is replaced rather than mutated, and is built from the stream whose
                // dictionary entries were just decrypted.
                indirect.Value = new PdfStream(stream, identity
                    ? stream.RawData
                    : handler.Decrypt(stream.RawData, number, indirect.Generation, handler.Streams));
            }
            else if (indirect.Value is PdfString text)
            {
                indirect.Value = Decrypted(text, handler, number, indirect.Generation);
            }
            else
            {
                DecryptValue(indirect.Value, handler, number, indirect.Generation);
            }
        }
    }

    private static void DecryptValue(PdfObject value, StandardSecurityHandler handler, int number, int generation)
    {
        if (value is PdfDictionary dictionary)
            DecryptEntries(dictionary, handler, number, generation);
        else if (value is PdfArray array)
            for (int i = 0; i < array.Count; i++)
            {
                if (array[i] is PdfString text)
                {
                    PdfObject decrypted = Decrypted(text, handler, number, generation);
                    // Removing and re-inserting at the same index swaps in the new string without
                    // shifting later items, so i stays valid.
                    array.RemoveAt(i);
                    array.Insert(i, decrypted);
                }
                else
                {
                    DecryptValue(array[i], handler, number, generation);
                }
            }
    }

    private static void DecryptEntries(PdfDictionary dictionary, StandardSecurityHandler handler,
        int number, int generation)
    {
        // ToList snapshots the keys so that Set can replace values while the loop runs.
        foreach (PdfName key in dictionary.Keys.ToList())
        {
            PdfObject? value = dictionary.Get(key);
            if (value is null)
                continue;
            if (value is PdfString text)
                dictionary.Set(key, Decrypted(text, handler, number, generation));
            else
                DecryptValue(value, handler, number, generation);
        }
    }

    /// <summary>
    /// Only the bytes change; the string keeps its original Form.
    /// </summary>
    private static PdfObject Decrypted(PdfString text, StandardSecurityHandler handler,
        int number, int generation) =>
        new PdfString(handler.Decrypt(text.Bytes, number, generation, handler.Strings), text.Form);

    private static bool IsType(PdfDictionary dictionary, string type) =>
        dictionary.Get(PdfName.Type) is PdfName name && name.Value == type;
}
