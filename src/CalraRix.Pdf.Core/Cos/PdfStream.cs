namespace CalraRix.Pdf.Core.Cos;

/// <summary>
/// A PDF stream: a dictionary together with its raw (still filter-encoded) bytes.
/// </summary>
public sealed class PdfStream : PdfDictionary
{
    /// <summary>The raw stream bytes, exactly as they appeared between <c>stream</c> and <c>endstream</c>.</summary>
    public byte[] RawData { get; }

    /// <summary>
    /// Filters listed in the dictionary are not applied here; RawData stays encoded.
    /// </summary>
    public PdfStream(byte[] rawData) => RawData = rawData ?? throw new ArgumentNullException(nameof(rawData));

    /// <summary>
    /// Creates a stream holding a copy of the entries of an existing dictionary.
    /// </summary>
    public PdfStream(PdfDictionary dictionary, byte[] rawData) : this(rawData)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // Values are shared with the source dictionary; only the key set is copied.
        foreach (PdfName key in dictionary.Keys)
        {
            Set(key, dictionary.Get(key)!);
        }
    }

    public override string ToString() => $"stream(<<{Count} entries>>, {RawData.Length} bytes)";
}
