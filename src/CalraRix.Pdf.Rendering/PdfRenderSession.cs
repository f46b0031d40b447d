using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CalraRix.Pdf.Rendering;

/// <summary>
///     A held-open document that can be drawn, searched, and selected from.
/// </summary>
public sealed class PdfRenderSession : IDisposable
{
    /// <summary>The text of the pages read so far, kept to a budget of characters.</summary>
    private readonly BudgetedByCharacters<string> _pageText =
        new(CachedTextBudget);

    /// <summary>
    ///     The characters of the pages read so far, each with its place, kept to a budget of their own.
    /// </summary>
    private readonly BudgetedByCharacters<IReadOnlyList<PlacedChar>> _characters =
        new(CachedCharacterBudget);

    /// <summary>
    /// The two caches have separate budgets. Both are measured in characters, so a page's cost is
    /// its length, not a count of entries.
    /// </summary>
    private const int CachedTextBudget = 5_000_000;

    private const int CachedCharacterBudget = 500_000;

    private readonly byte[] _pdf;
    private readonly double _scale;
    private readonly string? _password;
    private GCHandle _pinned;
    private IntPtr _document;

    /// <summary>Room enough for a zeroed FPDF_FORMFILLINFO of version 1.</summary>
    private const int FormInfoSize = 1024;
    private IntPtr _formInfo;
    private IntPtr _form;

    private readonly Dictionary<int, (double Width, double Height)> _pageSizes = new();
    private WordIndex? _words;
    private WordIndex? _wordsBeingRead;
    private int _wordsRead;

    /// <summary>A budget measured in characters rather than in entries, shared by the pieces kept.</summary>
    private sealed class BudgetedByCharacters<T>(int budget)
    {
        private readonly Dictionary<int, (T Value, int Cost)> _items = new();
        private readonly Dictionary<int, LinkedListNode<int>> _nodes = new();
        private readonly LinkedList<int> _order = new();
        private int _held;

        /// <summary>Looks up what is already taken, and makes it the most recently used.</summary>
        public bool TryGet(int key, out T value)
        {
            // A miss leaves the order untouched, so looking a page up never evicts anything.
            if (!_items.TryGetValue(key, out (T Value, int Cost) entry))
            {
                value = default!;
                return false;
            }

            LinkedListNode<int> node = _nodes[key];
            if (!ReferenceEquals(node, _order.Last))
            {
                _order.Remove(node);
                _order.AddLast(node);
            }

            value = entry.Value;
            return true;
        }

        /// <summary>Takes a piece, putting out the least recently used pages until it fits.</summary>
        /// <remarks>A page always fits on its own, however large it is.</remarks>
        public void Add(int key, T value, int cost)
        {
            // A key that is already held keeps its first value and cost. The new value is dropped
            // and the budget is not charged twice.
            if (_items.ContainsKey(key)) return;

            _items[key] = (value, cost);
            _nodes[key] = _order.AddLast(key);
            _held += cost;

            // Eviction stops at one entry, so the piece just added always survives. For example,
            // with a budget of 10, holding 6 and adding 7 evicts the 6, leaving 7 held.
            while (_held > budget && _order.Count > 1)
            {
                int oldest = _order.First!.Value;
                _held -= _items[oldest].Cost;
                _items.Remove(oldest);
                _nodes.Remove(oldest);
                _order.RemoveFirst();
            }
        }
    }

    /// <summary>Opens a document for this session, drawing it at <paramref name="scale" /> pixels to the point.</summary>
    public PdfRenderSession(byte[] pdf, double scale = 2.0, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        PdfiumNative.EnsureInitialised();
        _pdf = pdf;
        _scale = scale;
        _password = password;
        // The bytes stay pinned for the whole session, because the document reads from them until
        // Dispose.
        _pinned = GCHandle.Alloc(_pdf, GCHandleType.Pinned);
        _document = PdfiumNative.FPDF_LoadMemDocument64(
            _pinned.AddrOfPinnedObject(), (nuint)_pdf.Length, _password);
        if (_document == IntPtr.Zero)
        {
            uint why = PdfiumNative.FPDF_GetLastError();
            // The pin is released here because no document holds the buffer and Dispose will not
            // run after a constructor that throws.
            _pinned.Free();
            throw new InvalidOperationException(PdfiumNative.WhyNotOpened(why));
        }
    }

    /// <summary>How many pages the document has.</summary>
    public int PageCount => PdfiumNative.FPDF_GetPageCount(_document);

    /// <summary>Whether the document's own permission flags allow copying or extracting text.</summary>
    public bool AllowsCopying =>
        ((uint)PdfiumNative.FPDF_GetDocPermissions(_document).Value & 16) != 0;

    /// <summary>Draws one page.</summary>
    public RenderedPage RenderPage(int index, bool annotations = true)
    {
        // Form() sets up the form environment on the first draw and returns the same document
        // handle.
        IntPtr page = PdfiumNative.FPDF_LoadPage(Form(), index);
        if (page == IntPtr.Zero) throw new InvalidOperationException($"page {index + 1} could not be read.");

        // This is paired with FORM_OnBeforeClosePage in the finally block, so the form environment
        // sees each page open and close.
        if (_form != IntPtr.Zero) PdfiumNative.FORM_OnAfterLoadPage(page, _form);
        try
        {
            // Pixel sizes are truncated. A page smaller than one pixel at this scale comes out as
            // zero and is refused below.
            int width = (int)(PdfiumNative.FPDF_GetPageWidth(page) * _scale);
            int height = (int)(PdfiumNative.FPDF_GetPageHeight(page) * _scale);
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException(
                    $"Page {index + 1} has no size to draw at.");

            // The third argument asks for a bitmap with an alpha channel, and CompositeOverWhite
            // later flattens that alpha.
            IntPtr bitmap = PdfiumNative.FPDFBitmap_Create(width, height, 1);
            if (bitmap == IntPtr.Zero)
                throw new InvalidOperationException(
                    $"page {index + 1} is too large to draw at {width} by {height}.");
            try
            {
                PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0,
                    annotations ? PdfiumNative.FPDF_ANNOT : 0);
                if (_form != IntPtr.Zero && annotations)
                    PdfiumNative.FPDF_FFLDraw(_form, bitmap, page, 0, 0, width, height, 0,
                        PdfiumNative.FPDF_ANNOT);

                // Rows are copied one at a time because the bitmap's stride may be wider than
                // width × 4. The copied array has no padding.
                byte[] bgra = new byte[width * height * 4];
                IntPtr buffer = PdfiumNative.FPDFBitmap_GetBuffer(bitmap);
                int stride = PdfiumNative.FPDFBitmap_GetStride(bitmap);
                for (int row = 0; row < height; row++)
                    Marshal.Copy(buffer + row * stride, bgra, row * width * 4, width * 4);

                // The blank is white; anything else only shows through where it says so.
                CompositeOverWhite(bgra);
                return new RenderedPage(width, height, bgra);
            }
            finally
            {
                PdfiumNative.FPDFBitmap_Destroy(bitmap);
            }
        }
        finally
        {
            if (_form != IntPtr.Zero) PdfiumNative.FORM_OnBeforeClosePage(page, _form);
            PdfiumNative.FPDF_ClosePage(page);
        }
    }

    private IntPtr Form()
    {
        // A non-zero _formInfo means setup was already tried, so a failed setup (where _form is
        // zero) is not retried.
        if (_formInfo != IntPtr.Zero) return _document;

        _formInfo = Marshal.AllocHGlobal(FormInfoSize);
        // The whole block is zeroed, so every callback pointer is null. Only the leading version
        // field is set, to 1.
        for (int offset = 0; offset < FormInfoSize; offset += 8)
            Marshal.WriteInt64(_formInfo, offset, 0);
        Marshal.WriteInt32(_formInfo, 0, 1); // version
        _form = PdfiumNative.FPDFDOC_InitFormFillEnvironment(_document, _formInfo);
        if (_form != IntPtr.Zero)
            PdfiumNative.FPDF_SetFormFieldHighlightAlpha(_form, 0);
        return _document;
    }

    /// <summary>Every place a phrase is written on a page, in reading order, each one round its text.</summary>
    /// <remarks>
    ///     Answered out of the text already read where it can be; a page's characters are only
    ///     kept once something has been found in them.
    /// </remarks>
    public IReadOnlyList<SearchHit> SearchPage(int index, string query, SearchOptions options = default)
    {
        // When the text is cached, the search runs on it directly. Characters are loaded only if
        // something matches, through HitsAt.
        if (_pageText.TryGet(index, out string text))
        {
            IReadOnlyList<int> found = PdfTextSearch.MatchOffsets(text, query, options);
            return found.Count == 0 ? Array.Empty<SearchHit>() : HitsAt(index, found, query, options, text);
        }

        IReadOnlyList<PlacedChar> characters = ReadCharacters(index);
        string read = PdfTextSearch.TextOf(characters);
        _pageText.Add(index, read, read.Length);

        IReadOnlyList<int> where = PdfTextSearch.MatchOffsets(read, query, options);
        if (where.Count == 0) return Array.Empty<SearchHit>();

        // Characters are cached only for pages with a match, so a search that misses costs only
        // the text budget.
        _characters.Add(index, characters, characters.Count);
        return HitsAt(index, where, query, options, read);
    }

    /// <summary>Each place found on a page, with the rectangles it covers and the text round it.</summary>
    private IReadOnlyList<SearchHit> HitsAt(int index, IReadOnlyList<int> starts, string query, SearchOptions options, string text)
    {
        IReadOnlyList<PlacedChar> characters = CharactersOf(index);
        (double width, double height) = _pageSizes[index];
        if (width <= 0 || height <= 0 || characters.Count == 0) return Array.Empty<SearchHit>();

        List<SearchHit> hits = new(starts.Count);
        foreach (int start in starts)
        {
            int length = PdfTextSearch.MatchLength(text, start, query, options);
            hits.Add(new SearchHit(index, start, length,
                PdfTextSelection.Rects(characters, start, length, width, height, true),
                SearchSnippet.Of(text, start, length)));
        }
        return hits;
    }

    /// <summary>Every word the document is written out of that begins with what has been typed so far.</summary>
    /// <remarks>
    ///     The words of every page not read yet are read first.
    /// </remarks>
    public IReadOnlyList<WordSuggestion> Suggest(string typed, int most = 8)
    {
        if (string.IsNullOrWhiteSpace(typed)) return Array.Empty<WordSuggestion>();
        // This reads every remaining page before answering, so the first call can take as long as
        // reading the whole document.
        while (ReadWordsOfNextPage()) { }
        return _words!.Suggest(typed, most);
    }

    /// <summary>
    ///     Reads the words of the next page whose words are not read yet, in page order,
    ///     returning whether any are left to read.
    /// </summary>
    public bool ReadWordsOfNextPage()
    {
        // Once the index is complete it is frozen. Later calls read nothing more.
        if (_words is not null) return false;
        _wordsBeingRead ??= new WordIndex();
        // The index is advanced inside the call, so a page whose text fails to load is not
        // retried.
        if (_wordsRead < PageCount) _wordsBeingRead.Add(PageText(_wordsRead++));
        if (_wordsRead < PageCount) return true;
        // The index is published only after the last page, so Suggest never sees a partial _words.
        _words = _wordsBeingRead;
        return false;
    }

    /// <summary>
    ///     Reads the words of one page into the words read so far.
    /// </summary>
    /// <remarks>
    ///     What has been read is offered by
    ///     <see cref="SuggestFromWordsRead" /> before the rest of the document's is in.
    /// </remarks>
    public void ReadWordsOf(int index) =>
        (_wordsBeingRead ??= new WordIndex()).Add(PageText(index));

    /// <summary>Every word of the pages read so far that begins with what has been typed.</summary>
    public IReadOnlyList<WordSuggestion> SuggestFromWordsRead(string typed, int most = 8) =>
        !string.IsNullOrWhiteSpace(typed) && _wordsBeingRead is not null
            ? _wordsBeingRead.Suggest(typed, most)
            : Array.Empty<WordSuggestion>();

    /// <summary>The whole of a page's text, in reading order.</summary>
    public string PageText(int index)
    {
        if (_pageText.TryGet(index, out string text)) return text;
        string read = PdfTextSearch.TextOf(CharactersOf(index));
        _pageText.Add(index, read, read.Length);
        return read;
    }

    /// <summary>How many characters PDFium read on a page (useful for logging).</summary>
    public int CharacterCount(int index) => CharactersOf(index).Count;

    public int CaretAt(int index, double x, double y)
    {
        IReadOnlyList<PlacedChar> characters = CharactersOf(index);
        (double width, double height) = _pageSizes[index];
        return PdfTextSelection.CaretAt(characters, x, y, width, height);
    }

    public IReadOnlyList<TextRect> SelectionRects(int index, int start, int length)
    {
        IReadOnlyList<PlacedChar> characters = CharactersOf(index);
        (double width, double height) = _pageSizes[index];
        return PdfTextSelection.Rects(characters, start, length, width, height, false);
    }

    /// <summary>The text of every character whose middle falls inside one of the areas given, in page order.</summary>
    public string TextUnder(int index, IReadOnlyList<TextRect> areas)
    {
        IReadOnlyList<PlacedChar> characters = CharactersOf(index);
        (double width, double height) = _pageSizes[index];
        if (width <= 0 || height <= 0) return string.Empty;

        StringBuilder taken = new();
        // Starting at -2 means neither the first character taken nor character index 0 can count
        // as "next to previous", so no leading space is added.
        int previous = -2;

        for (int i = 0; i < characters.Count; i++)
        {
            PlacedChar character = characters[i];
            // A character's middle is turned into a fraction of the page, matching TextRect units.
            // Area edges count as inside.
            double x = (character.Left + character.Right) / 2d / width;
            double y = (character.Top + character.Bottom) / 2d / height;
            if (!areas.Any(area => x >= area.X && x <= area.X + area.Width &&
                                   y >= area.Y && y <= area.Y + area.Height))
                continue;

            // A gap between the characters taken is a space, and so is a line break.
            if (previous >= 0 && i != previous + 1) taken.Append(' ');
            taken.Append(character.Char is '\n' or '\r' ? ' ' : character.Char);
            previous = i;
        }

        // Runs of whitespace from line breaks and gaps collapse to one space, and the ends are
        // trimmed.
        return Regex.Replace(taken.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>The text that falls inside a selection.</summary>
    public string TextIn(int index, int start, int length) =>
        PdfTextSelection.Text(CharactersOf(index), start, length);

    public (int Start, int Length) WordAt(int index, int caret) =>
        PdfTextSelection.WordAt(CharactersOf(index), caret);

    private IReadOnlyList<PlacedChar> CharactersOf(int index)
    {
        if (_characters.TryGet(index, out IReadOnlyList<PlacedChar> kept)) return kept;
        IReadOnlyList<PlacedChar> read = ReadCharacters(index);
        _characters.Add(index, read, read.Count);
        return read;
    }

    /// <summary>
    ///     Every character of a page's text, each with the rectangle it is drawn in, in pixels at
    ///     this session's scale; the page's size at that scale is noted as well.
    /// </summary>
    internal IReadOnlyList<PlacedChar> ReadCharacters(int index)
    {
        IntPtr page = PdfiumNative.FPDF_LoadPage(_document, index);
        if (page == IntPtr.Zero) throw new InvalidOperationException($"page {index + 1} could not be read.");

        try
        {
            IntPtr textPage = PdfiumNative.FPDFText_LoadPage(page);
            if (textPage == IntPtr.Zero)
                throw new InvalidOperationException(
                    $"the text of page {index + 1} could not be read.");

            try
            {
                int width = (int)(PdfiumNative.FPDF_GetPageWidth(page) * _scale);
                int height = (int)(PdfiumNative.FPDF_GetPageHeight(page) * _scale);
                // The size is recorded on every read, because the selection and search code look
                // it up here in pixels at this scale.
                _pageSizes[index] = (width, height);

                int count = PdfiumNative.FPDFText_CountChars(textPage);
                List<PlacedChar> read = new(Math.Max(0, count));
                for (int i = 0; i < count; i++)
                {
                    char character = (char)PdfiumNative.FPDFText_GetUnicode(textPage, i);
                    double left = 0, right = 0, top = 0, bottom = 0;
                    // A character with no box has no place to select, so it is left out. Offsets
                    // into this list therefore skip it.
                    if (PdfiumNative.FPDFText_GetCharBox(textPage, i, ref left, ref right, ref bottom, ref top) != 1) continue;

                    // PDF's vertical axis runs upwards; the caret/selection maths works downwards.
                    (int px, int py) = ToPixels(page, width, height, left, top);
                    (int qx, int qy) = ToPixels(page, width, height, right, bottom);
                    read.Add(new PlacedChar(character,
                        Math.Min(px, qx), Math.Min(py, qy), Math.Max(px, qx), Math.Max(py, qy)));
                }

                return read;
            }
            finally
            {
                PdfiumNative.FPDFText_ClosePage(textPage);
            }
        }
        finally
        {
            PdfiumNative.FPDF_ClosePage(page);
        }
    }

    /// <summary>The size in pixels a page was last read at.</summary>
    internal (double Width, double Height) SizeRead(int index) => _pageSizes[index];

    private static (int X, int Y) ToPixels(IntPtr page, int width, int height, double x, double y)
    {
        int px = 0, py = 0;
        // Rotation 0 and the same width and height as the drawing keep character boxes aligned
        // with rendered pixels.
        PdfiumNative.FPDF_PageToDevice(page, 0, 0, width, height, 0, x, y, ref px, ref py);
        return (Within(px, width), Within(py, height));
    }

    /// <summary>Pulls a coordinate PDFium reports outside the page back to its edge.</summary>
    private static int Within(int coordinate, int range)
    {
        if (coordinate < 0) coordinate = 0;
        // The clamp is to range − 1, the last pixel, not the edge itself.
        if (coordinate >= range) coordinate = range - 1;
        return coordinate;
    }

    private static void CompositeOverWhite(byte[] bgra)
    {
        // Each pixel is blended with white by its alpha. For example, alpha 128 with blue 0 gives
        // (0 + 255 × 127) / 255 = 127.
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int alpha = bgra[i + 3];
            if (alpha == 255) continue;
            int inverse = 255 - alpha;
            bgra[i] = (byte)((bgra[i] * alpha + 255 * inverse) / 255);
            bgra[i + 1] = (byte)((bgra[i + 1] * alpha + 255 * inverse) / 255);
            bgra[i + 2] = (byte)((bgra[i + 2] * alpha + 255 * inverse) / 255);
            bgra[i + 3] = 255;
        }
    }

    /// <summary>Closes the document; after this the session answers nothing.</summary>
    public void Dispose()
    {
        // The form environment is exited before its document closes, and the pin is freed only
        // after the close.
        if (_document != IntPtr.Zero)
        {
            if (_form != IntPtr.Zero)
            {
                PdfiumNative.FPDFDOC_ExitFormFillEnvironment(_form);
                PdfiumNative.FPDF_CloseDocument(_document);
                _document = IntPtr.Zero;
                _form = IntPtr.Zero;
                _pinned.Free();
            }
            else
            {
                PdfiumNative.FPDF_CloseDocument(_document);
                _document = IntPtr.Zero;
                _pinned.Free();
            }
        }

        // The info block is freed last, after the environment that points to it has exited.
        if (_formInfo != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_formInfo);
            _formInfo = IntPtr.Zero;
        }
    }
}
