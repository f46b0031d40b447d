namespace CalraRix.Pdf.Core;

/// <summary>
/// The file is not PDF as Keen reads it. The message is shown to people as why a file was refused, so it is kept
/// exactly as given; where in the file the fault was found is kept apart, in <see cref="Offset"/>.
/// </summary>
public sealed class PdfFormatException : Exception
{
    public PdfFormatException(string message) : base(message) { }

    public PdfFormatException(string message, long offset) : base(message) => Offset = offset;

    /// <summary>The byte offset in the file where the fault was found, when it is known.</summary>
    public long? Offset { get; }
}
