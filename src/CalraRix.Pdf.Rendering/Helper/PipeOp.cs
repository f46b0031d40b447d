namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>
/// The operation a request asks the helper for: the first byte of every request frame.
///
/// The values are fixed: a new operation is added at the end and none is ever renumbered, so a
/// helper that does not know an operation refuses it cleanly.
/// </summary>
internal enum PipeOp : byte
{
    Info = 1,
    RenderPage = 2,
    RenderPageNoAnnotations = 3,
    SearchPage = 4,
    PrepareText = 5,
    Suggest = 6,
    PageText = 7,
    CharacterCount = 8,
    CaretAt = 9,
    SelectionRects = 10,
    TextUnder = 11,
    TextIn = 12,
    WordAt = 13,

    /// <summary>The first request to a new helper: its process id and whether it is contained.</summary>
    Hello = 14,

    /// <summary>Hands the helper a document's bytes under the id the sessions refer to.</summary>
    LoadDocument = 15,

    /// <summary>Forgets a document's bytes.</summary>
    DropDocument = 16,

    /// <summary>Opens a session on a loaded document, with its scale and password.</summary>
    OpenSession = 17,

    /// <summary>Closes a session.</summary>
    CloseSession = 18,

    /// <summary>The document's own metadata, for bytes sent with the request.</summary>
    DocumentInfo = 19,

    /// <summary>The page sizes, for bytes sent with the request.</summary>
    Measure = 20,

    /// <summary>The file size and page count, for bytes sent with the request.</summary>
    FileStats = 21,
}

/// <summary>
/// The first byte of every reply frame: whether the request was answered, and if not, why.
/// </summary>
internal enum ReplyStatus : byte
{
    /// <summary>The answer follows.</summary>
    Answered = 0,

    /// <summary>The request could not be done; the reason follows as a string.</summary>
    Failed = 1,

    /// <summary>The document needs a password it was not given; the reason follows as a string.</summary>
    NeedsPassword = 2,

    /// <summary>The helper does not know the operation; the reason follows as a string.</summary>
    UnknownOperation = 3,
}
