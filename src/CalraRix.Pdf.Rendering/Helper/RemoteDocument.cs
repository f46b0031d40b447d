using System.IO;

namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>
/// A document as the helper worker knows it, under the id the front end knows it by.
///
/// The id lets the front end say "the same document as before" over and over without resending
/// the PDF every time.
///
/// <para>
/// A page the engine has been seen refusing is remembered, and the next time it is asked for it
/// the front end is told it already knows, without spending another request on it. Once
/// <see cref="PagesBeforeGivingUpOnTheDocument"/> pages have been refused, the document as a whole
/// is given up on.
/// </para>
/// </summary>
internal sealed class RemoteDocument
{
    /// <summary>
    /// Two refused pages are remembered one by one. The third refusal gives up on the whole
    /// document.
    /// </summary>
    private const int PagesBeforeGivingUpOnTheDocument = 3;

    /// <summary>
    /// This maps a zero-based page to the sentence already reported for it. It only ever holds
    /// fewer than PagesBeforeGivingUpOnTheDocument entries, because the refusal that would fill it
    /// gives up on the document instead.
    /// </summary>
    private readonly Dictionary<int, string> _refusedPages = new();

    /// <summary>
    /// Null while the document can keep going, otherwise why it was given up on.
    ///
    /// <para>
    /// Stopping at once would be cheaper, but a document that is too much on one page can still
    /// draw any other page.
    /// </para>
    /// </summary>
    private string? _refused;

    /// <summary>
    /// The bytes are kept as passed in. Users, Home and RunningOn start unset and are left for the
    /// owner to fill in.
    /// </summary>
    public RemoteDocument(int id, byte[] pdf)
    {
        Id = id;
        Pdf = pdf;
    }

    public int Id { get; }
    public byte[] Pdf { get; }

    public int Users { get; set; }
    public PdfHelper.Worker? Home { get; set; }
    public PdfHelper.Worker? RunningOn { get; set; }

    /// <summary>
    /// What <paramref name="page"/> already went wrong with, or null when it has not.
    /// </summary>
    public string? RefusalFor(int page)
    {
        // Once the document has been given up on, none of its pages is worth asking about.
        if (_refused is { } refused)
        {
            // Every page gets the same document-wide sentence here, even a page that was never
            // refused itself.
            return refused;
        }
        // Null means the page may still be asked for. A page that was never refused and a page
        // number past the end both give null.
        return _refusedPages.TryGetValue(page, out var why) ? why : null;
    }

    /// <summary>
    /// Remembers a page the engine has refused, so it is not asked for it again. At the third such
    /// page (including the one just reported) the document stops being asked about at all.
    /// </summary>
    public string GiveUpOn(int page, string why)
    {
        // A refusal about no one page, or one after the document was given up on, is about the
        // document as a whole.
        if (page < 0 || _refused is not null)
        {
            // Once the document has been given up on, a later refusal replaces the stored reason
            // with the newest one, so RefusalFor reports the latest cause.
            return _refused = "This document could not be drawn: " + why + ".";
        }

        // This counts entries, not reports. A second refusal of a page already held overwrites
        // that page's reason without adding an entry. With two pages held, though, any refusal
        // ends the document, even a repeat of one of them. With two pages held, Count + 1 = 3 is
        // not below 3, so the document is given up on.
        if (_refusedPages.Count + 1 < PagesBeforeGivingUpOnTheDocument)
        {
            // The page number is shown one-based, so page 0 reads as "Page 1".
            return _refusedPages[page] = $"Page {page + 1} could not be drawn: {why}.";
        }

        return _refused = "This document could not be drawn: " + why + ".";
    }
}

/// <summary>
/// A session on an open document the front end refers to by id.
///
/// Disposing it closes it again.
/// </summary>
public sealed class RemoteSession : IDisposable
{
    private readonly PdfHelper _helper;

    // Once set, Ask hands back a faulted task instead of reaching the helper.
    private bool _disposed;

    /// <summary>
    /// Every session takes a fresh id from the helper. Sessions opened on the same bytes go through
    /// DocumentFor, so the helper decides whether they share one RemoteDocument and its record of
    /// refused pages.
    /// </summary>
    public RemoteSession(PdfHelper helper, byte[] pdf, double scale, string? password)
    {
        _helper = helper;
        Id = helper.NextSessionId();
        Document = helper.DocumentFor(pdf);
        Scale = scale;
        Password = password;
    }

    internal int Id { get; }
    internal RemoteDocument Document { get; }
    internal double Scale { get; }
    internal string? Password { get; }

    /// <summary>
    /// This is separate from _disposed, and this class never sets it.
    /// </summary>
    internal bool Closed { get; set; }

    /// <summary>Page count, and whether the document allows its text to be copied.</summary>
    public Task<(int Pages, bool AllowsCopying)> InfoAsync() =>
        Ask(HelperPriority.Now, -1,
            to =>
            {
                to.Write((byte)PipeOp.Info);
                // Every request writes its operation byte first, then the session id. Any page
                // number and arguments follow in the order the helper reads them.
                to.Write(Id);
            },
            from => (from.ReadInt32(), from.ReadBoolean()));

    public Task<RenderedPage> RenderPageAsync(
        int page, HelperPriority priority, bool annotations = true) =>
        Ask(priority, page,
            to =>
            {
                // On its own operation, not a flag on this one: an older helper refuses an
                // operation it does not recognise cleanly, where a flag it did not know about
                // would have been honoured as the plain render.
                to.Write(annotations ? (byte)PipeOp.RenderPage : (byte)PipeOp.RenderPageNoAnnotations);
                to.Write(Id);
                to.Write(page);
            },
            from =>
            {
                var width = from.ReadInt32();
                var height = from.ReadInt32();
                // The product is computed as a long so that a large width times height cannot
                // overflow int before the check. For example, 200 x 100 pixels at 4 bytes each is
                // 80,000 bytes.
                var expected = (long)width * height * 4;

                // The reply must be exactly the header plus the pixels. A short, padded or
                // non-positive-size reply throws here, and SavedCopyCheck treats that as a page
                // that could not be drawn.
                if (width <= 0 || height <= 0 || expected != from.BaseStream.Length - from.BaseStream.Position)
                {
                    throw new InvalidOperationException($"page {page + 1} came back the wrong size.");
                }

                return new RenderedPage(width, height, from.ReadBytes((int)expected));
            });

    public Task<IReadOnlyList<SearchHit>> SearchPageAsync(int page, string query, SearchOptions options = default) =>
        Ask(HelperPriority.Pages, page,
            to =>
            {
                to.Write((byte)PipeOp.SearchPage);
                to.Write(Id);
                to.Write(page);
                to.Write(query);
                // One byte carries the search flags, after the text.
                to.Write(options.ToByte());
            },
            from =>
            {
                // The count comes back through CheckedCount rather than being read raw, so the
                // list is only sized after that check.
                var count = HelperWire.CheckedCount(from, 16);
                var hits = new List<SearchHit>(count);

                for (var i = 0; i < count; i++)
                {
                    // Arguments are evaluated left to right, so the three ints, the rectangles and
                    // the three snippet strings are read in exactly the order they were written.
                    hits.Add(new SearchHit(
                        from.ReadInt32(),
                        from.ReadInt32(),
                        from.ReadInt32(),
                        HelperWire.ReadRects(from),
                        new SearchSnippet(from.ReadString(), from.ReadString(), from.ReadString())));
                }

                // The cast makes both branches of Ask produce the interface type the method
                // promises.
                return (IReadOnlyList<SearchHit>)hits;
            });

    /// <summary>
    /// Reads one page's words in and then says nothing about them.
    /// </summary>
    public Task<bool> ReadWordsOfAsync(int page) =>
        Ask(HelperPriority.Background, page,
            to =>
            {
                to.Write((byte)PipeOp.PrepareText);
                to.Write(Id);
                to.Write(page);
            },
            _ => true);

    /// <summary>
    /// Candidate words for what <paramref name="typed"/> stands for so far - see
    /// <see cref="WordSuggestion"/>.
    ///
    /// Asked at <see cref="HelperPriority.Now"/>, not <see cref="HelperPriority.Pages"/> like
    /// <see cref="SearchPageAsync"/>: this is asked while the reader types.
    /// </summary>
    public Task<IReadOnlyList<WordSuggestion>> SuggestAsync(string? typed, int most) =>
        Ask(HelperPriority.Now, -1,
            to =>
            {
                to.Write((byte)PipeOp.Suggest);
                to.Write(Id);
                // WriteOptional is used because typed may be null. The plain string write is not
                // given null.
                HelperWire.WriteOptional(to, typed);
                to.Write(most);
            },
            from =>
            {
                var count = HelperWire.CheckedCount(from, 9);
                var suggestions = new List<WordSuggestion>(count);

                for (var i = 0; i < count; i++)
                {
                    suggestions.Add(new WordSuggestion(
                        from.ReadString(), from.ReadInt32(), from.ReadBoolean(), from.ReadInt32()));
                }

                return (IReadOnlyList<WordSuggestion>)suggestions;
            });

    public Task<string> PageTextAsync(int page) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.PageText);
                to.Write(Id);
                to.Write(page);
            },
            from => from.ReadString());

    public Task<int> CharacterCountAsync(int page) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.CharacterCount);
                to.Write(Id);
                to.Write(page);
            },
            from => from.ReadInt32());

    public Task<int> CaretAtAsync(int page, double x, double y) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.CaretAt);
                to.Write(Id);
                to.Write(page);
                to.Write(x);
                to.Write(y);
            },
            from => from.ReadInt32());

    public Task<IReadOnlyList<TextRect>> SelectionRectsAsync(int page, int start, int length) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.SelectionRects);
                to.Write(Id);
                to.Write(page);
                to.Write(start);
                to.Write(length);
            },
            from => HelperWire.ReadRects(from));

    public Task<string> TextUnderAsync(int page, IReadOnlyList<TextRect> areas) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.TextUnder);
                to.Write(Id);
                to.Write(page);
                HelperWire.WriteRects(to, areas);
            },
            from => from.ReadString());

    public Task<string> TextInAsync(int page, int start, int length) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.TextIn);
                to.Write(Id);
                to.Write(page);
                to.Write(start);
                to.Write(length);
            },
            from => from.ReadString());

    public Task<(int Start, int Length)> WordAtAsync(int page, int caret) =>
        Ask(HelperPriority.Now, page,
            to =>
            {
                to.Write((byte)PipeOp.WordAt);
                to.Write(Id);
                to.Write(page);
                to.Write(caret);
            },
            from => (from.ReadInt32(), from.ReadInt32()));

    private Task<T> Ask<T>(
        HelperPriority priority, int page, Action<BinaryWriter> request, Func<BinaryReader, T> reply)
    {
        // Once the session is disposed, the caller gets a faulted task instead of a synchronous
        // throw. Awaiting callers see the same exception path as a failed request.
        return _disposed
            ? Task.FromException<T>(new ObjectDisposedException(nameof(RemoteSession)))
            : _helper.Run(priority, Document, page, this, request, reply);
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the helper is asked to close this session only once.
        if (_disposed) return;
        _disposed = true;
        _helper.CloseSession(this);
    }
}
