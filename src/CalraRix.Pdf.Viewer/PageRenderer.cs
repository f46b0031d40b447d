using System.Runtime.InteropServices;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// Draws the pages through the out-of-process helper:
///
///     pages      → one session at the current page scale
///     thumbnails → one session at their own, smaller scale
///     text       → one session at a fixed scale for search, selection and copying
/// </summary>
public sealed class PageRenderer : IDisposable
{
    // Thumbnails are rendered so the widest page comes out this many dips wide.
    public const double ThumbTargetDips = 150;

    private readonly PdfHelper _helper = PdfHelper.Shared;
    private byte[]? _pdf;
    private string? _password;
    private int _pageCount;

    /// <summary>Opens a document.  The text and thumbnail sessions start at
    /// once; the page session waits for the first <see cref="SetPageScale"/>.</summary>
    public void Open(byte[] pdf, string? password, double widestPagePoints, int pageCount)
    {
        _pdf          = pdf;
        _password     = password;
        // A negative scale means the page session is absent, so the next SetPageScale always
        // rebuilds instead of comparing against an old scale.
        _pageScale    = -1;                   // forces the first rebuild
        _pageCount    = pageCount;
        _pages?.Dispose();
        _pages        = null;
        // Clamped to at least 1 because ThumbScale divides by it; a zero or negative width would
        // give an infinite or negative thumbnail scale.
        _widestPoints = Math.Max(1, widestPagePoints);

        RebuildTextSession();
        RebuildThumbnailSession();
        // Queued thumbnails belong to the previous document's pages and are dropped.
        _pending.Clear();
    }

    /// <summary>
    /// Re-open the document after its bytes changed, keeping the current page
    /// scale.  The text and thumbnail sessions are rebuilt as well.
    ///</summary>
    public void Rebuild(byte[] pdf, string? password, int pageCount, double? newWidestPoints = null)
    {
        _pdf       = pdf;
        _password  = password;
        _pageCount = pageCount;
        if (newWidestPoints is { } widest) _widestPoints = Math.Max(1, widest);

        _pages?.Dispose();
        // Only rebuilt when a scale was already set; before the first SetPageScale there is
        // nothing to keep, and the page session stays null.
        _pages = _pageScale > 0
               ? new RemoteSession(_helper, pdf, _pageScale, _password) : null;
        
        RebuildTextSession();
        RebuildThumbnailSession();
    }

    private double _pageScale = -1;
    private double _widestPoints = 1;
    private double _thumbScaling = 1;

    /// <summary>The scale the thumbnail session renders at.</summary>
    public double ThumbScale { get; private set; } = 1;
    public double Scaling { get; set; } = 1;
    
    /// <summary>
    /// The given width when a page that wide would render wider than the
    /// thumbnail target at the current thumbnail scale; null otherwise.
    ///</summary>
    public double? RescaleNeededFor(double widestPagePoints) =>
        PdfPageSizes.PixelsFor(widestPagePoints, ThumbScale) > ThumbTargetDips * Scaling
            ? widestPagePoints : null;

    /// <summary>
    /// Rebuilds the thumbnail session for the current display scaling when it
    /// differs from the one the thumbnails were built for.  Returns whether a
    /// rebuild happened.
    ///</summary>
    public bool RescaleThumbnailsForDisplay()
    {
        // Compared with a tolerance so a display scaling that round-trips through arithmetic does
        // not trigger a needless rebuild.
        if (_pdf is null || Math.Abs(Scaling - _thumbScaling) < 1e-9) return false;
        RebuildThumbnailSession();
        return true;
    }


    /// <summary>
    /// Whether the document allows its text to be copied.  True while no
    /// document is open; false when the helper cannot answer.
    /// </summary>
    public bool AllowsCopying
    {
        get
        {
            if (_text is null) return true;
            // Waits the full command time, whatever the pointer patience is, because a wrong
            // answer here changes whether copying is offered.
            try   { return PdfHelper.Wait(_text.InfoAsync(), CommandPatience).Item2; }
            catch (Exception ex) when (ex is HelperGaveUpException
                                        or InvalidOperationException
                                        or OperationCanceledException)
            {
                return false;
            }
        }
    }

    private void RebuildTextSession()
    {
        if (_pdf is null) return;
        _text?.Dispose();
        _text = new RemoteSession(_helper, _pdf, TextScale, _password);
        // Suggestions read words through the text session, so the old reading is dropped and
        // restarted on the new session at the next SuggestAsync.
        _wordsReading = null;
    }

    private void RebuildThumbnailSession()
    {
        if (_pdf is null) return;
        _thumbScaling = Scaling;
        // For example, with Scaling 1.5 and a widest page of 600 points, ThumbScale is 150 × 1.5 /
        // 600 = 0.375.
        ThumbScale = ThumbTargetDips * Scaling / _widestPoints;
        _thumbnails?.Dispose();
        _thumbnails = new RemoteSession(_helper, _pdf, ThumbScale, _password);
    }

    public event Action<string>? CouldNotDraw;

    /// <summary>
    /// How long pointer-driven text queries wait for the helper.
    ///</summary>
    private static readonly TimeSpan PointerPatience = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan CommandPatience = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Asked once a page render has arrived: whether the page still wants its
    /// picture.
    ///</summary>
    public Func<PageItemViewModel, bool> StillWanted { get; set; } = _ => true;

    private RemoteSession? _pages;
    private RemoteSession? _thumbnails;
    private RemoteSession? _text;

    /// <summary>
    /// The reading of every page's words that suggestions wait for; reset
    /// whenever the text session is rebuilt.
    /// </summary>
    private Task<bool>? _wordsReading;

    /// <summary>
    /// Sets the page scale and rebuilds the page session, unless the widest
    /// page would come out at the same pixel width and <paramref name="force"/>
    /// is false.  Returns whether the rebuild went ahead.
    /// </summary>
    public bool SetPageScale(double scale, bool force)
    {
        if (_pdf is null) return false;

        // Compares pixel widths rather than scales, so scale changes too small to move the widest
        // page by a pixel keep the existing session and its renders.
        if (!force && _pageScale > 0 &&
            PdfPageSizes.PixelsFor(_widestPoints, scale) ==
            PdfPageSizes.PixelsFor(_widestPoints, _pageScale))
        {
            return false;
        }
        _pageScale = scale;
        _pages?.Dispose();
        _pages = new(_helper, _pdf, _pageScale, _password);
        return true;
    }

    /// <summary>Every match in the document, page by page, found in the helper
    /// process.  Progress is reported at most every 100 ms.  Returns null when
    /// cancelled or when the document changed under the search; a page that
    /// cannot be searched is skipped.</summary>
    public async Task<IReadOnlyList<SearchHit>?> SearchAsync(
        string query, CancellationToken cancel,
        Action<int, int>? progress = null, SearchOptions options = default)
    {
        // The session is captured once; if _text is replaced during the awaits, the search stops
        // and returns null rather than mixing hits from two documents.
        var session = _text;
        if (session is null || string.IsNullOrEmpty(query)) return [];
        var hits = new List<SearchHit>();
        var pages = _pageCount;
        long lastSaid = Environment.TickCount64;
        for (var page = 0; page < pages; page++)
        {
            if (cancel.IsCancellationRequested || !ReferenceEquals(session, _text))
            {
                return null;
            }
            try { hits.AddRange(await session.SearchPageAsync(page, query, options)); }
            catch (Exception ex) when (ex is HelperGaveUpException or InvalidOperationException)
            {
                // A page that cannot be searched contributes no matches.
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            // Progress goes out at most every 100 ms; the last pages may never be reported, so
            // callers take the returned list as completion.
            if (Environment.TickCount64 - lastSaid > 100)
            {
                progress?.Invoke(page + 1, pages);
                lastSaid = Environment.TickCount64;
            }
        }
        return cancel.IsCancellationRequested || !ReferenceEquals(session, _text)
               ? null
               : hits;
    }
    
    /// <summary>Autocomplete from the document's whole text, over the current
    /// text session.  Null when the words could not be read or the document
    /// changed meanwhile.</summary>
    public async Task<IReadOnlyList<WordSuggestion>?> SuggestAsync(string typed, int most = 8) {
        var session = _text;
        if (session is null) return [];
        
        // The first call starts the reading and later calls share the same task, so the pages are
        // read once per text session.
        if (_wordsReading is null) _wordsReading = ReadWords(session);
        
        // A reading that ended early (document changed or cancelled) yields null, as does a
        // session replaced while waiting.
        if (!await _wordsReading || !ReferenceEquals(session, _text)) return null;
        
        try { return await session.SuggestAsync(typed, most); }
        catch (Exception ex) when (ex is HelperGaveUpException or InvalidOperationException
                                         or OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<bool> ReadWords(RemoteSession session) {
        // The autocomplete list is the whole document's vocabulary, read one
        // page at a time.
        for (var page = 0; page < _pageCount; page++)
        {
            // Compared on every page so a rebuilt text session stops this reading instead of
            // filling the old session.
            if (!ReferenceEquals(session, _text)) return false;  // document changed
            try { await session.ReadWordsOfAsync(page); }
            catch (Exception ex) when (ex is HelperGaveUpException or InvalidOperationException)
            {
                // A page that cannot be read is a page without words.
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Waits the full command time for text queries until the returned
    /// object is disposed.</summary>
    public IDisposable BePatient()
    {
        // Not counted: nested BePatient scopes end at the first Dispose, which restores pointer
        // patience for all of them.
        _patience = CommandPatience;
        return new PatienceEnds(this);
    }
    
    private TimeSpan _patience = PointerPatience;
    private const double TextScale = 2;        // scale of the text session

    private static T Soon<T>(Task<T> asked, T otherwise, TimeSpan patience)
    {
        // On timeout the ask keeps running in the helper; only the answer is dropped and the
        // fallback returned.
        try { return asked.Wait(patience) ? asked.Result : otherwise; }
        // A failed ask answers with the fallback.
        catch (AggregateException) { return otherwise; }
    }


    /// <summary>Characters on the page.</summary>
    public int CharacterCount(int page)
    {
        if (!Has(page)) return 0;
        // Pointer-driven queries use _patience, which is short unless a BePatient scope is open,
        // so the UI thread blocks at most that long.
        return Soon(_text!.CharacterCountAsync(page), 0, _patience);
    }

    /// <summary>Which character a point on the page belongs to – for selecting
    /// words with the pointer.</summary>
    public int CaretAt(int page, double x, double y)
    {
        if (!Has(page)) return 0;
        return Soon(_text!.CaretAtAsync(page, x, y), 0, _patience);
    }

    /// <summary>The rectangles that cover a page's text from one caret to the
    /// next, for drawing a selection.</summary>
    public IReadOnlyList<TextRect> SelectionRects(int page, int start, int length)
    {
        if (!Has(page)) return [];
        return Soon(_text!.SelectionRectsAsync(page, start, length), [], _patience);
    }
    
    /// <summary>The page's text, or "" when it is not available in time.
    ///</summary>
    public string TextOf(int page)
    {
        if (!Has(page)) return string.Empty;
        // Whole-page text is asked for by commands, so it always waits the full command time.
        return Soon(_text!.PageTextAsync(page), string.Empty, CommandPatience);
    }


    /// <summary>
    /// The text lying under the given areas of a page.
    /// </summary>
    public string TextUnder(int page, IReadOnlyList<TextRect> areas)
    {
        if (!Has(page)) return string.Empty;
        return Soon(_text!.TextUnderAsync(page, areas), string.Empty, CommandPatience);
    }
    public string TextIn(int page, int start, int length)
    {
        if (!Has(page)) return string.Empty;
        return Soon(_text!.TextInAsync(page, start, length), string.Empty, _patience);
    }
    public (int Start, int Length) WordAt(int page, int caret)
    {
        if (!Has(page)) return (0, 0);
        return Soon(_text!.WordAtAsync(page, caret), (0, 0), _patience);
    }

    /// <summary>
    /// Every text query checks this first, so the _text! dereferences after it hold.
    /// </summary>
    private bool Has(int page) => _text is not null && page >= 0 && page < _pageCount;
    private static WriteableBitmap ToBitmap(RenderedPage page)
    {
        var bmp = new WriteableBitmap(new PixelSize(page.Width, page.Height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using var fb = bmp.Lock();
        var row = page.Width * 4;
        // When the bitmap's stride matches the tightly packed source, one copy does; otherwise
        // rows are copied one by one to skip the padding.
        if (fb.RowBytes == row) Marshal.Copy(page.Bgra, 0, fb.Address, page.Bgra.Length);
        else for (var y = 0; y < page.Height; y++)
                 Marshal.Copy(page.Bgra, y * row, fb.Address + y * fb.RowBytes, row);
        return bmp;
    }

    private readonly Queue<PageItemViewModel> _pending = new();
    private readonly Dictionary<PageItemViewModel, RemoteSession> _drawing = new();
    private bool _drawingThumbnails;

    // A page already being drawn by the current page session is not drawn
    // again until that draw ends.
    public async void RenderPage(PageItemViewModel page) {
        var session = _pages;
        if (session is null) return;
        // A draw in flight for an older session does not block this one, so a new scale redraws at
        // once.
        if (_drawing.TryGetValue(page, out var already) &&
            ReferenceEquals(already, session)) return;   // one in flight at this scale is the draw
            
        // The entry records the session, so the finally of an older draw cannot remove the entry
        // of a newer one.
        _drawing[page] = session;  // released in the finally — every path below ends it
        try
        {
            var rendered = await session.RenderPageAsync(
                page.Index, HelperPriority.Visible, true);
            // A render from a replaced session is at the wrong scale and is discarded, as is one
            // for a page that scrolled away.
            if (!ReferenceEquals(session, _pages) ||
                !StillWanted(page)) return;
            page.Image = ToBitmap(rendered);
            page.DrawFailure = null;
            // Rendered pixels are divided by display scaling to give layout size in
            // device-independent units.
            page.DisplayWidth = rendered.Width / Scaling;
            page.DisplayHeight = rendered.Height / Scaling;
        }
        
        catch (HelperGaveUpException ex)
        {
            // Only the current session marks the page as failed.
            if (ReferenceEquals(session, _pages)) page.DrawFailure = ex.Message;
            CouldNotDraw?.Invoke(ex.Message);
        } 
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) {}
        finally {
            if (_drawing.TryGetValue(page, out var held) &&
                ReferenceEquals(held, session)) _drawing.Remove(page);}
    }

    /// <summary>
    /// Queues the pages that have no thumbnail yet and draws them one at a time.
    /// </summary>
    public void QueueThumbnails(IEnumerable<PageItemViewModel> pages)
    {
        foreach (var page in pages)
            if (page.Thumbnail is null) _pending.Enqueue(page);
        DrawThumbnails(); }

    private async void DrawThumbnails()
    {
        // Only one drain loop runs; pages queued meanwhile are picked up by the running loop.
        if (_drawingThumbnails) return;
        _drawingThumbnails = true;
        try
        {
            while (_pending.Count > 0)
            {
                var page = _pending.Dequeue();
                // A page may be queued more than once; one already drawn is skipped.
                if (page.Thumbnail is not null) continue;
                var session = _thumbnails;
                if (session is null) continue;
                try
                {
                    var rendered = await session.RenderPageAsync(
                        page.Index, HelperPriority.Background, true);
                    // A thumbnail from a rebuilt session is at the old scale and is dropped
                    // without a retry; the page stays without a thumbnail until queued again.
                    if (!ReferenceEquals(session, _thumbnails)) continue;
                    page.Thumbnail  = ToBitmap(rendered);
                    page.ThumbWidth = rendered.Width / Scaling;
                    page.ThumbHeight= rendered.Height / Scaling;
                }
                catch (Exception ex) when (ex is HelperGaveUpException or
                                                 InvalidOperationException or OperationCanceledException) {}
            }
        }
        finally { _drawingThumbnails = false; }
    }

    public void Dispose()
    {
        _pending.Clear();
        _pages?.Dispose(); 
        _pages = null;    
        _text?.Dispose(); 
        _text = null;
        _thumbnails?.Dispose(); 
        _thumbnails = null; 
    }

    private sealed class PatienceEnds(PageRenderer renderer) : IDisposable
    {
        public void Dispose() => renderer._patience = PageRenderer.PointerPatience;
    }
}
