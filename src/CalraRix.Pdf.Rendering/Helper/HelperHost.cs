namespace CalraRix.Pdf.Rendering.Helper;

using CalraRix.Pdf.Rendering.Printing;

/// <summary>
/// The helper's own side: the program started as <c>--pdf-helper</c>. It closes its files and
/// contains itself, then answers one request frame from stdin after another on stdout, until
/// stdin ends. Everything it has to say besides answers goes to stderr, one line at a time.
///
/// <para>
/// It runs one request at a time on one thread, because PDFium is not safe to call from more
/// than one.
/// </para>
/// </summary>
public static class HelperHost
{
    /// <summary>The documents handed over, by the id the front end gave them.</summary>
    static readonly Dictionary<int, byte[]> Documents = new();

    /// <summary>What each session was opened with, by the session's id.</summary>
    static readonly Dictionary<int, (int Document, double Scale, string? Password)> Openings = new();

    /// <summary>
    /// The engine of each session that has been used. Every session has an engine of its own, even
    /// one on the same bytes as another, so what one of them has read never shows in the other.
    /// </summary>
    static readonly Dictionary<int, PdfRenderSession> Sessions = new();

    /// <summary>
    /// Runs the helper and returns its exit code: 0 once stdin has ended, 1 when a frame came in
    /// broken and the streams can no longer be trusted.
    /// </summary>
    public static int Run(string[] args)
    {
        // Before stdin is touched: the restart replaces this process, and whatever had been read
        // into a buffer here would be lost with it.
        HelperSandbox.RestartWithFilesClosed(args);

        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();

        // On Windows the host puts this process into its Job Object after starting it, and only
        // then sends its first request: containment is checked once that has come.
        var first = OperatingSystem.IsWindows() ? HelperWire.ReadFrame(input) : null;
        HelperSandbox.Enter();

        try
        {
            for (var frame = first ?? HelperWire.ReadFrame(input); frame is not null; frame = HelperWire.ReadFrame(input))
            {
                using var answer = new MemoryStream();
                Answer(frame, answer);
                HelperWire.WriteFrame(output, answer);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException or IOException)
        {
            Console.Error.WriteLine("The PDF helper stopped: " + exception.Message);
            return 1;
        }
        finally
        {
            foreach (var session in Sessions.Values) { session.Dispose(); }
        }
        return 0;
    }

    /// <summary>
    /// Writes the answer to one request: its status byte, then what the operation replies. A
    /// request that fails is answered with why, and the helper goes on to the next.
    /// </summary>
    static void Answer(byte[] frame, MemoryStream answer)
    {
        // The frame's own buffer, seekable, so counts and blocks read from it can be checked
        // against what it holds.
        using var from = new BinaryReader(new MemoryStream(frame, writable: false));
        using var to = new BinaryWriter(answer, System.Text.Encoding.UTF8, leaveOpen: true);
        to.Write((byte)ReplyStatus.Answered);
        try
        {
            var op = (PipeOp)from.ReadByte();
            var id = from.ReadInt32();
            if (!Enum.IsDefined(op))
            {
                Refuse(answer, ReplyStatus.UnknownOperation, $"the PDF helper does not know operation {(byte)op}.");
                return;
            }
            Do(op, id, from, to);
            to.Flush();
        }
        catch (PasswordRequiredException exception) { Refuse(answer, ReplyStatus.NeedsPassword, exception.Message); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A request that asked for too much, or a document PDFium would not read, is told so;
            // the helper itself carries on.
            Refuse(answer, ReplyStatus.Failed, exception.Message);
        }
    }

    /// <summary>Replaces whatever had been written of an answer with a refusal and its reason.</summary>
    static void Refuse(MemoryStream answer, ReplyStatus status, string why)
    {
        answer.SetLength(0);
        using var to = new BinaryWriter(answer, System.Text.Encoding.UTF8, leaveOpen: true);
        to.Write((byte)status);
        to.Write(why);
    }

    /// <summary>Carries out one operation, reading its arguments and writing its reply.</summary>
    static void Do(PipeOp op, int id, BinaryReader from, BinaryWriter to)
    {
        switch (op)
        {
            case PipeOp.Hello:
                // Loading PDFium here, before any document comes, is what makes an early start
                // worth it; a library that cannot be loaded shows up as a failed first answer.
                PdfiumNative.EnsureInitialised();
                // The one line it says when all is well, so the front end's log shows it started.
                Console.Error.WriteLine(HelperSandbox.Entered
                    ? $"started as process {Environment.ProcessId}, contained."
                    : $"started as process {Environment.ProcessId}, running without containment.");
                to.Write(Environment.ProcessId);
                to.Write(HelperSandbox.Entered);
                break;

            case PipeOp.LoadDocument:
                Documents[id] = from.ReadBytes();
                break;

            case PipeOp.DropDocument:
                Documents.Remove(id);
                foreach (var (session, opening) in Openings.Where(each => each.Value.Document == id).ToList())
                { Close(session); }
                break;

            case PipeOp.OpenSession:
                var document = from.ReadInt32();
                var scale = from.ReadDouble();
                Close(id);
                Openings[id] = (document, scale, from.ReadOptional());
                break;

            case PipeOp.CloseSession:
                Close(id);
                break;

            case PipeOp.DocumentInfo:
                WriteInfo(to, PdfDocumentInfo.Read(from.ReadBytes(), from.ReadOptional()));
                break;

            case PipeOp.Measure:
                var sizes = PdfPageSizes.Read(from.ReadBytes(), from.ReadOptional());
                to.Write(sizes.Count);
                foreach (var size in sizes)
                {
                    to.Write(size.WidthPoints);
                    to.Write(size.HeightPoints);
                }
                break;

            case PipeOp.FileStats:
                to.Write(PageCountOf(from.ReadBytes(), from.ReadOptional()));
                break;

            case PipeOp.Info:
                var info = Session(id);
                // The second value is whether the text may be copied: a session that needs a
                // password it was not given never gets this far.
                to.Write(info.PageCount);
                to.Write(info.AllowsCopying);
                break;

            case PipeOp.RenderPage:
            case PipeOp.RenderPageNoAnnotations:
                var rendered = Session(id).RenderPage(from.ReadInt32(), op is PipeOp.RenderPage);
                to.Write(rendered.Width);
                to.Write(rendered.Height);
                // The pixels go without a length: the front end knows it from the width and height.
                to.Write(rendered.Bgra);
                break;

            case PipeOp.SearchPage:
                var (page, query, options) = (from.ReadInt32(), from.ReadString(), SearchOptions.FromByte(from.ReadByte()));
                var hits = Session(id).SearchPage(page, query, options);
                to.Write(hits.Count);
                foreach (var hit in hits)
                {
                    to.Write(hit.PageIndex);
                    to.Write(hit.Start);
                    to.Write(hit.Length);
                    to.WriteRects(hit.Rects);
                    // A snippet left at its default holds no strings, and the wire has no null.
                    to.Write(hit.Snippet.Before ?? "");
                    to.Write(hit.Snippet.Match ?? "");
                    to.Write(hit.Snippet.After ?? "");
                }
                break;

            case PipeOp.PrepareText:
                Session(id).ReadWordsOf(from.ReadInt32());
                break;

            case PipeOp.Suggest:
                // Only from the words the front end has had read page by page: reading the rest
                // here as well would count those pages twice.
                var suggestions = Session(id).SuggestFromWordsRead(from.ReadOptional() ?? "", from.ReadInt32());
                to.Write(suggestions.Count);
                foreach (var suggestion in suggestions)
                {
                    to.Write(suggestion.Word);
                    to.Write(suggestion.Count);
                    to.Write(suggestion.StartsWithTyped);
                    to.Write(suggestion.Distance);
                }
                break;

            case PipeOp.PageText:
                to.Write(Session(id).PageText(from.ReadInt32()));
                break;

            case PipeOp.CharacterCount:
                to.Write(Session(id).CharacterCount(from.ReadInt32()));
                break;

            case PipeOp.CaretAt:
                to.Write(Session(id).CaretAt(from.ReadInt32(), from.ReadDouble(), from.ReadDouble()));
                break;

            case PipeOp.SelectionRects:
                to.WriteRects(Session(id).SelectionRects(from.ReadInt32(), from.ReadInt32(), from.ReadInt32()));
                break;

            case PipeOp.TextUnder:
                var under = from.ReadInt32();
                to.Write(Session(id).TextUnder(under, from.ReadRects()));
                break;

            case PipeOp.TextIn:
                to.Write(Session(id).TextIn(from.ReadInt32(), from.ReadInt32(), from.ReadInt32()));
                break;

            case PipeOp.WordAt:
                var (start, length) = Session(id).WordAt(from.ReadInt32(), from.ReadInt32());
                to.Write(start);
                to.Write(length);
                break;
        }
    }

    /// <summary>
    /// The engine of a session, opened on its first use. A document that will not open for want
    /// of the right password says so as a <see cref="PasswordRequiredException"/>.
    /// </summary>
    static PdfRenderSession Session(int id)
    {
        if (Sessions.TryGetValue(id, out var open)) { return open; }
        if (!Openings.TryGetValue(id, out var opening)) { throw new InvalidOperationException("the session is not open."); }
        if (!Documents.TryGetValue(opening.Document, out var pdf)) { throw new InvalidOperationException("the document is not loaded."); }
        try
        {
            return Sessions[id] = new PdfRenderSession(pdf, opening.Scale, opening.Password);
        }
        // The error is read straight after the failed open, before another call can replace it.
        catch (InvalidOperationException) when (PdfiumNative.FPDF_GetLastError() == PdfiumNative.FPDF_ERR_PASSWORD)
        {
            throw NeedsPassword(opening.Password);
        }
    }

    /// <summary>Forgets a session, and closes its engine if it had one.</summary>
    static void Close(int id)
    {
        Openings.Remove(id);
        if (Sessions.Remove(id, out var session)) { session.Dispose(); }
    }

    /// <summary>The page count of a document, opened only for as long as it takes to count.</summary>
    static int PageCountOf(byte[] pdf, string? password)
    {
        try
        {
            using var source = new PdfPrintSource(pdf, password);
            return source.PageCount;
        }
        // The error is read straight after the failed open, as in Session.
        catch (InvalidOperationException) when (PdfiumNative.FPDF_GetLastError() == PdfiumNative.FPDF_ERR_PASSWORD)
        {
            throw NeedsPassword(password);
        }
    }

    /// <summary>The same words <see cref="PdfDocumentInfo.Read"/> uses for a missing or a wrong password.</summary>
    static PasswordRequiredException NeedsPassword(string? password) =>
        new(string.IsNullOrEmpty(password)
            ? "This document needs a password to open."
            : "That password does not open this document.");

    /// <summary>
    /// The metadata as it is read back by the front end: the texts each as present or absent, then
    /// the numbers. The dates go as the document wrote them and are read again at the other end.
    /// </summary>
    static void WriteInfo(BinaryWriter to, PdfDocumentInfo info)
    {
        foreach (var text in (string?[])[info.Title, info.Author, info.Subject, info.Keywords, info.Creator,
                     info.Producer, info.CreatedText, info.ModifiedText, info.Version])
        { to.WriteOptional(text!); }
        to.Write(info.SecurityRevision is not null);
        to.Write(info.SecurityRevision ?? 0);
        to.Write(info.Permissions);
        to.Write(info.IsTagged);
        to.Write(info.SignatureCount);
    }
}
