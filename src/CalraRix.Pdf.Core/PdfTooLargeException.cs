namespace CalraRix.Pdf.Core;

/// <summary>
/// A file that would take more than Keen allows. The message is a clause such as "it unpacks to more than …",
/// which callers place inside a sentence of their own.
/// </summary>
public sealed class PdfTooLargeException : Exception
{
    public PdfTooLargeException(TooLargeKind kind, long limit, long fileSize, string reason) : base(reason)
    {
        Kind = kind;
        Limit = limit;
        FileSize = fileSize;
    }

    public PdfTooLargeException(string message) : base(message) { }

    public TooLargeKind Kind { get; }

    /// <summary>The limit that was passed, in the unit of <see cref="Kind"/>.</summary>
    public long Limit { get; }

    /// <summary>The size of the file the limit was worked out from; 0 when not known.</summary>
    public long FileSize { get; }
}
