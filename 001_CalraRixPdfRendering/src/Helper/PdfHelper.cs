namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>
/// The front end of the PDF helper: the child processes that do all of PDFium's work.
/// </summary>
public sealed class PdfHelper
{
    public static PdfHelper Shared { get; } = new();

    public event Action<string>? GaveUp;
    public event Action<string>? Said;

    public static T Wait<T>(Task<T> task, TimeSpan patience) => throw new NotImplementedException();

    public void StartEarly() => throw new NotImplementedException();

    public Task<PdfDocumentInfo> InfoAsync(byte[] pdf, string? password) => throw new NotImplementedException();

    public Task<IReadOnlyList<PdfPageSize>> MeasureAsync(byte[] pdf, string? password) => throw new NotImplementedException();

    public Task<FileStats?> FileStatsAsync(byte[] pdf, string? password) => throw new NotImplementedException();

    internal int NextSessionId() => throw new NotImplementedException();

    internal RemoteDocument DocumentFor(byte[] pdf) => throw new NotImplementedException();

    internal Task<T> Run<T>(HelperPriority priority, RemoteDocument document, int page, RemoteSession session,
        Action<BinaryWriter> request, Func<BinaryReader, T> reply) => throw new NotImplementedException();

    internal void CloseSession(RemoteSession session) => throw new NotImplementedException();

    internal sealed class Worker;
}
