using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Forms;
using CalraRix.Pdf.Core.Navigation;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// One open document being edited: the loaded document, the editor working on it,
/// and a snapshot of its pages. Every change is applied to the document in memory
/// immediately; nothing is written anywhere until <see cref="SaveTo"/>.
/// </summary>
public sealed class PdfEditSession
{
    private readonly PdfDocument _document;
    private readonly PageEditor _editor;

    // Caching the bytes the working state was last written to, when asked.
    private byte[]? _bytes;
    private IReadOnlyList<EditedPage> _pages;
    private IReadOnlyList<EditedPage>? _savedPages;

    // Pages (by object number) that had drawable content when loaded or last saved.
    private HashSet<int> _drawable;
    private DocumentNavigation? _navigation;
    private string _outline;
    private string? _savedOutline;
    private readonly List<(string Label, int DepthAfter)> _stamps = new();

    private PdfEditSession(PdfDocument document, PageEditor editor,
                           byte[] original, bool onDisk)
    {
        _document = document;
        _editor = editor;
        // The loaded bytes are served unchanged by CurrentBytes until the first edit or refresh
        // clears them.
        _bytes = original;
        _pages = SnapshotPages(editor);
        _drawable = Drawable(editor);
        // A session created from bytes not yet on disk has no saved pages, so IsDirty stays true
        // until the first successful save.
        _savedPages = onDisk ? _pages : null;
        // The outline is captured at load and taken as the saved one, so a freshly opened document
        // is not dirty because of its bookmarks.
        _outline = OutlineState();
        _savedOutline = _outline;
    }

    /// <summary>
    /// Returns <c>null</c> and explains why when the document will not load.
    /// Why <c>null</c> rather than an exception: "this document fails to load" is an
    /// expected outcome, not an error.
    /// </summary>
    public static PdfEditSession? TryOpen(byte[] pdf, out string? declineReason,
                                          string? password = null) =>
        Start(pdf, true, password, out declineReason);

    /// <summary>The memory the loaded document is estimated to hold.</summary>
    public long EstimatedMemory => _document.EstimatedMemory;

    /// <summary>
    /// Opens a document for editing; the result carries the session, or the reason it
    /// was declined and, where the document was too large, the details of that.
    /// </summary>
    public static OpenResult Open(byte[] pdf, string? password = null)
    {
        var session = Start(pdf, true, password, out var reason, out var tooLarge);
        return new(session, reason, tooLarge);
    }

    /// <summary>
    /// Opens a document for editing with a memory ceiling, by default half of what
    /// this computer has.
    /// </summary>
    public static OpenResult OpenHeavy(byte[] pdf, string? password = null,
        long? ceiling = null)
    {
        long limit = ceiling ?? DecodeBudget.HalfOfThisComputer();
        // The ceiling is captured once here and used by the load inside Start.
        var session = Start(pdf, true, password, out var reason, out var tooLarge,
            bytes => PdfDocument.LoadHeavy(bytes, password, limit));
        return new(session, reason, tooLarge);
    }

    /// <summary>
    /// What editing this document would cost: its size, the estimated memory, whether
    /// that passes the ceiling, the ceiling itself and the memory this computer has.
    /// Where the document cannot be measured, the estimate is zero.
    /// </summary>
    public static EditCost MeasureForEditing(byte[] pdf, string? password = null,
        long? ceiling = null)
    {
        var limit = ceiling ?? DecodeBudget.HalfOfThisComputer();
        // This is the memory the runtime reports as available to it, shown next to the ceiling for
        // comparison.
        var computer = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        try
        {
            var (estimate, pastCeiling) = PdfDocument.MeasureForEditing(pdf, password, limit);
            return new(pdf.Length, estimate, pastCeiling, limit, computer);
        }
        catch (Exception) // A document that cannot be measured is reported with no estimate.
        {
            // A document that cannot be measured reports an estimate of zero and is never past the
            // ceiling.
            return new(pdf.Length, 0, false, limit, computer);
        }
    }

    /// <summary>
    /// Starts a session from bytes that are not saved anywhere yet, so the session
    /// counts as unsaved from the start.
    /// </summary>
    /// <returns>The new session or NULL with <paramref name="declineReason"/> if the creation is rejected.</returns>
    public static PdfEditSession? TryCreate(byte[] pdf, out string? declineReason,
                                            string? password = null) =>
        Start(pdf, false, password, out declineReason);

    private static PdfEditSession? Start(byte[] pdf, bool onDisk, string? password,
        out string? declineReason) =>
        Start(pdf, onDisk, password, out declineReason, out _);

    /// <summary>
    /// The one place a session is built from loaded bytes, so the reason a load fails
    /// reaches the caller.
    /// </summary>
    private static PdfEditSession? Start(byte[] pdf, bool onDisk, string? password,
        out string? declineReason, out PdfTooLargeException? tooLarge,
        Func<byte[], PdfDocument>? load = null)
    {
        tooLarge = null;
        try
        {
            // A document that cannot be parsed or decrypted fails here.
            var document = load is null
                ? PdfDocument.Load(pdf, password)
                : load(pdf);
            var editor = document.EditPages();
            // The reason is set only on success here; the catch block sets it on failure, so it is
            // always assigned.
            declineReason = null;
            return new(document, editor, pdf, onDisk);
        }
        catch (Exception ex) // Any failure to load is a decline with its message.
        {
            declineReason = ex.Message;
            // This is null for any other failure, so only a size decline carries the details.
            tooLarge = ex as PdfTooLargeException;
            return null;
        }
    }

    /// <summary>The document's navigation, created on first use.</summary>
    public DocumentNavigation Navigation => _navigation ??= new(_document);

    public IReadOnlyList<EditedPage> Pages => _pages;

    public IReadOnlyList<int>? ContentObjectsOf(int index) => _editor.ContentObjectsAt(index);

    /// <summary>
    /// Tests <paramref name="objects"/> as one page's whole content — see
    /// <see cref="PageEditor.DrawOnly"/>. When the page changed, the page snapshot is
    /// refreshed.
    /// </summary>
    public bool DrawOnlyForCheck(int index, IReadOnlyList<int> objects)
    {
        var changed = _editor.DrawOnly(index, objects);
        if (changed)
        {
            // Without a change the snapshot is left alone and cached bytes stay valid.
            Refresh();
        }
        return changed;
    }

    public bool CanUndo => _editor.CanUndo;

    public bool CanRedo => _editor.CanRedo;

    /// <summary>
    /// The names this session has stamped that are still in the document: a stamp undone
    /// is not stamped, and _which stamp is current_ is the editor's undo position.
    /// </summary>
    public IReadOnlySet<string> StampedLabels => _stamps
        .Where(s => s.DepthAfter <= _editor.UndoDepth)
        .Select(s => s.Label)
        .ToHashSet();

    /// <summary>
    /// Whether the document in memory differs from what was last written by this session,
    /// judged by its pages and its outline.
    /// </summary>
    public bool IsDirty => _savedPages is null
                           || !_pages.SequenceEqual(_savedPages)
                           || _outline != _savedOutline;

    /// <summary>A comparable text form of the outline, so a change to bookmarks counts as an edit.</summary>
    private string OutlineState()
    {
        var state = new System.Text.StringBuilder();
        void Write(IReadOnlyList<OutlineEntry> entries)
        {
            foreach (var entry in entries)
            {
                // The brackets nest each entry around its children, so moving a bookmark to
                // another parent changes the text even when titles and targets stay the same.
                state.Append('[').Append(entry.ObjectNumber).Append('|')
                    .Append(entry.Title).Append('|').Append(entry.Target);
                Write(entry.Children);
                state.Append(']');
            }
        }
        // If reading the outline fails, the state is whatever was appended before the failure,
        // which may be nothing. Opening or refreshing never fails because of the outline.
        try { Write(Navigation.Outline()); } catch (Exception) { }
        return state.ToString();
    }

    /// <summary>
    /// Adds a bookmark titled <paramref name="title"/> pointing at <paramref name="target"/>,
    /// and returns its object number.
    /// </summary>
    public int AddBookmark(string title, PageTarget target, int? before)
    {
        var number = 0;
        // The number is assigned inside the batch and read after it returns.
        Apply(() => number = _editor.AddBookmark(title, target, before));
        return number;
    }

    /// <summary>Retitles a bookmark by object number.</summary>
    public void RenameBookmark(int objectNumber, string title) =>
        Apply(() => _editor.RenameBookmark(objectNumber, title));

    /// <summary>Removes a bookmark by object number.</summary>
    public void RemoveBookmark(int objectNumber) =>
        Apply(() => _editor.RemoveBookmark(objectNumber));

    public int PageCount => _pages.Count;

    public bool WasRecovered => _document.WasRecovered;

    /// <summary>Whether the document was encrypted and has been decrypted on opening</summary>
    public bool WasDecrypted => _document.WasDecrypted;

    /// <summary>
    /// Whether the document saves with its protection.
    /// </summary>
    public bool SavesProtected => _document.SavesProtected;

    /// <summary>
    /// Whether a save appends to the original document rather than rewriting it.
    /// </summary>
    public bool SavesByAppending => _document.SavesByAppending;

    /// <summary>Whether the document carried a digital signature</summary>
    public bool HasSignature => _document.HasSignature;

    /// <summary>Rotates every page in <paramref name="indices"/> by <paramref name="degrees"/> (±90/±180/…)</summary>
    public void Rotate(IReadOnlyList<int> indices, int degrees) =>
        Apply(() => { foreach (var index in indices) _editor.Rotate(index, degrees); });

    /// <summary>Removes the pages at <paramref name="indices"/></summary>
    public void Remove(IReadOnlyList<int> indices) =>
        // Highest item first: Lower indices stay valid.
        Apply(() => { foreach (var index in indices.OrderByDescending(i => i)) _editor.Remove(index); });

    /// <summary>
    /// Inserts a blank page at <paramref name="gap"/> (0..PageCount).
    /// </summary>
    public void InsertBlank(int gap) => Apply(() => _editor.InsertBlank(gap));

    /// <summary>
    /// Stamps the image encoded in <paramref name="png"/> onto page <paramref name="index"/>
    /// at <paramref name="at"/>, in user coordinates from the bottom left corner of the page.
    ///
    /// <para><paramref name="label"/>, when given, names the stamp so it is listed in
    /// <see cref="StampedLabels"/> while it stays in the document.</para>
    /// </summary>
    public void StampImage(int index, byte[] png, ImagePlacement at, string? label = null) =>
        Apply(() => _editor.StampImage(index, png, at), label);

    /// <summary>
    /// Adds markup of <paramref name="kind"/> over the quads in <paramref name="marks"/>,
    /// grouped by page — made by one gesture, so undone and redone as one.
    /// </summary>
    public void AddMarkup(
        MarkupKind kind,
        IReadOnlyList<(int Index, IReadOnlyList<TextQuad> Quads)> marks,
        MarkupColour colour, DateTimeOffset when, string? author = null) =>
        Apply(() =>
        {
            foreach (var (index, quads) in marks)
            {
                // Pages with no quads are skipped, so no empty markup is added. A gesture with no
                // quads anywhere still runs as a batch.
                if (quads.Count > 0)
                {
                    _editor.AddMarkup(index, kind, quads, colour, when, author);
                }
            }
        });

    /// <summary>
    /// Adds a note to page <paramref name="index"/> at <paramref name="at"/>, in user
    /// coordinates from the bottom left corner of the page, with its text
    /// <paramref name="text"/>, its date <paramref name="when"/> and its
    /// <paramref name="author"/>.
    /// </summary>
    public void AddNote(int index, ImagePlacement at, string text,
                        MarkupColour colour, DateTimeOffset when, string? author = null) =>
        Apply(() => _editor.AddNote(index, at, text, colour, when, author));

    /// <summary>Retexts the pop-up note at object <paramref name="objectNumber"/> on page <paramref name="index"/>, its date becoming <paramref name="when"/>.</summary>
    public void SetNote(int index, int objectNumber, string text, DateTimeOffset when)
        => Apply(() => _editor.SetNote(index, objectNumber, text, when));

    /// <summary>
    /// Moves an annotation on a page to new co-ordinates (the same user co-ordinate
    /// system <see cref="AddNote"/> uses).
    /// </summary>
    public void MoveAnnotation(int index, int objectNumber, double left, double bottom, QuadPoint? madeAt)
        => Apply(() =>
            _editor.MoveAnnotation(index, objectNumber, left, bottom, madeAt));

    /// <summary>Reads the document's form.</summary>
    public DocumentForm Form() => FormReader.Read(_document);

    /// <summary>Sets a button field to state <paramref name="onState"/>, or clears it with null.</summary>
    public void SetButton(int fieldNumber, string? onState) =>
        Apply(() => _editor.SetButton(fieldNumber, onState));

    /// <summary>Sets a text field's value.</summary>
    public void SetText(int fieldNumber, string value) =>
        Apply(() => _editor.SetText(fieldNumber, value));

    /// <summary>Sets a choice field's selection — one value, or, in a multi-select
    /// field, several.</summary>
    public void SetChoice(int fieldNumber, IReadOnlyList<string> chosen) =>
        Apply(() => _editor.SetChoice(fieldNumber, chosen));

    /// <summary>
    /// Clears every field of the form. Returns the number cleared.
    /// </summary>
    public int ClearForm()
    {
        var cleared = 0;
        // The count is assigned inside the batch. It stays 0 if the batch does not run the
        // assignment.
        Apply(() => cleared = _editor.ClearForm());
        return cleared;
    }

    /// <summary>
    /// Removes an annotation from a page.
    /// </summary>
    public void RemoveAnnotation(int index, int objectNumber) =>
        Apply(() => _editor.RemoveAnnotation(index, objectNumber));

    /// <summary>
    /// The annotations page <paramref name="index"/> references, as the editor sees them.
    /// </summary>
    public IReadOnlyList<PageAnnotation> AnnotationsOn(int index) => _editor.AnnotationsOn(index);

    /// <summary>Places copies of the pages at <paramref name="indices"/> immediately after the source pages</summary>
    public void Duplicate(IReadOnlyList<int> indices) =>
        // Highest index first, so lower placements stay valid.
        Apply(() => { foreach (var index in indices.OrderByDescending(i => i)) _editor.Duplicate(index); });

    /// <summary>
    /// Lifts the pages at <paramref name="indices"/> out keeping their relative order and
    /// places them at <paramref name="gap"/> (0..PageCount, counted in the present page
    /// order: beginning, between any two pages, end).
    ///
    /// <para>The whole move is applied as one batch, and only the moves needed to reach
    /// the wanted order are made; an order that is already right makes no edit at all.</para>
    /// </summary>
    public void MoveTo(IReadOnlyList<int> indices, int gap)
    {
        ArgumentNullException.ThrowIfNull(indices);
        // The gap may equal the page count, which means after the last page.
        if (gap < 0 || gap > _pages.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(gap));
        }
        // Duplicates are dropped and the pages are sorted, so a page listed twice moves once and
        // the lifted pages keep their present relative order.
        var moved = indices.Distinct().OrderBy(i => i).ToList();
        foreach (var index in moved)
        {
            // Indices are checked only after duplicates are removed, so one bad index rejects the
            // whole move before any page changes.
            if (index < 0 || index >= _pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(indices));
            }
        }
        // An empty selection returns before Apply, so it records no undo step.
        if (moved.Count == 0)
        {
            return;
        }
        var lifted = moved.ToHashSet();
        var remaining = Enumerable.Range(0, _pages.Count)
                                  .Where(i => !lifted.Contains(i)).ToList();
        // The gap counts the lifted pages before it; among the remaining pages it sits this far in.
        var slot = gap - moved.Count(i => i < gap);
        var desired = new List<int>(_pages.Count);
        desired.AddRange(remaining.Take(slot));
        desired.AddRange(moved);
        desired.AddRange(remaining.Skip(slot));

        // Already in order: no move, no undo receipt, no claim of an edit.
        if (desired.SequenceEqual(Enumerable.Range(0, _pages.Count)))
        {
            return;
        }
        Apply(() =>
        {
            // This list mirrors the editor's page order as the moves are made. Every slot before
            // the target is already final, so the wanted page is always found at or after the
            // target.
            var order = Enumerable.Range(0, _pages.Count).ToList();
            for (var target = 0; target < desired.Count; target++)
            {
                var position = order.IndexOf(desired[target]);
                if (position == target)
                {
                    continue;
                }
                // The editor is moved first and the mirror updated after, keeping both in the same
                // order for the next lookup.
                _editor.Move(position, target);
                order.RemoveAt(position);
                order.Insert(target, desired[target]);
            }
        });
    }

    // Extracting only reads: it never changes this document.

    /// <summary>
    /// A document containing copies of the pages at <paramref name="indices"/>, extracted in
    /// the given order as _a whole writable document_. Bytes for any caller to open.
    /// </summary>
    public byte[] Extract(IReadOnlyList<int> indices)
    {
        // Extraction writes a separate document, so no Refresh or undo step happens here.
        var part = _document.ExtractPages(indices);
        using var output = new MemoryStream();
        new PdfWriter().Write(part, output);
        return output.ToArray();
    }

    /// <summary>
    /// Inserts every page of <paramref name="otherPdf"/> at <paramref name="gap"/> (0..PageCount).
    ///
    /// <para><c>false</c> with <paramref name="reason"/> when the file cannot be loaded,
    /// has no pages, or cannot be inserted.</para>
    /// </summary>
    public bool TryInsert(byte[] otherPdf, int gap, out string? reason)
    {
        PdfDocument source;
        try
        {
            // The inserted document is loaded without a password.
            source = PdfDocument.Load(otherPdf);
            // A document with no pages is declined before Apply, so it never records an empty
            // batch.
            if (source.PageCount == 0)
            {
                reason = "that document has no pages";
                return false;
            }
        }
        catch (Exception e)
        {
            reason = e.Message;
            return false;
        }
        try
        {
            // All pages of the source go in as one batch, so one undo removes the whole insertion.
            Apply(() => _editor.InsertFrom(source,
                Enumerable.Range(0, source.PageCount).ToArray(), gap));
        }
        catch (Exception e)
        {
            reason = e.Message;
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Undoes the most recent operation, and refreshes the page snapshot so the
    /// affected pages read back as they now are.
    /// </summary>
    public void Undo()
    {
        _editor.Undo();
        Refresh();
    }

    /// <summary>Replays the most recently undone operation</summary>
    public void Redo()
    {
        _editor.Redo();
        Refresh();
    }

    /// <summary>
    /// The bytes of the working state: the original until something changes it,
    /// afterwards the document written with every change made, kept until the next change.
    /// </summary>
    public byte[] CurrentBytes()
    {
        if (_bytes is not null)
        {
            return _bytes;
        }
        byte[]? written = null;
        // Writing goes through WriteWithoutOrphans so that objects left unreferenced by edits are
        // pruned from the output.
        _editor.WriteWithoutOrphans(document =>
        {
            using var stream = new MemoryStream();
            new PdfWriter().Write(document, stream);
            written = stream.ToArray();
        });
        // The written bytes stay cached until the next Apply, Undo, Redo or SaveTo clears them.
        return _bytes = written!;
    }

    /// <summary>
    /// The working state written without its protection, for printing.
    /// </summary>
    public byte[] UnprotectedBytesForPrinting()
    {
        // These bytes are never cached, because they differ from the working state by its
        // protection.
        byte[]? written = null;
        _editor.WriteWithoutOrphans(document =>
        {
            using var stream = new MemoryStream();
            new PdfWriter().WriteUnprotectedForPrinting(document, stream);
            written = stream.ToArray();
        });
        return written!;
    }

    /// <summary>
    /// Writes the edited document to <paramref name="path"/>, with orphaned objects left
    /// by edits pruned first, and its modification date set to <paramref name="when"/>.
    ///
    /// <para>The written file is reloaded and checked: its pages must be the edited ones,
    /// and no page that had drawable content may lose it. A file that fails the check
    /// leaves the original alone.</para>
    /// </summary>
    /// <param name="path">Where to write the file being saved</param>
    /// <param name="when">The change date (or now when NULL)</param>
    /// <param name="expectedOnDisk">What the file on disk is expected to hold, passed to the writer</param>
    /// <param name="checkWritten">A further check of the written bytes, passed to the writer (or NULL for none)</param>
    /// <exception cref="IOException">The written file does not hold the edited pages, or writing failed</exception>
    public void SaveTo(
        string path,
        DateTimeOffset? when = null,
        byte[]? expectedOnDisk = null,
        Action<byte[]>? checkWritten = null)
    {
        // The modification date is set on the document before writing, so the date is part of what
        // is written and checked.
        _document.MarkModified(when ?? DateTimeOffset.Now);

        // The document is being changed by the save, so any cached bytes are stale.
        _bytes = null;
        _editor.WriteWithoutOrphans(document =>
        {
            new PdfWriter().WriteToFile(document, path, reloaded =>
            {
                var onDisk = reloaded.EditPages();
                // The reloaded file must describe exactly the pages that were edited.
                if (!SnapshotPages(onDisk).SequenceEqual(_pages))
                {
                    throw new IOException(
                        "The written file does not describe the pages that were edited" +
                        ", so the original was left alone.");
                }
                // A page with drawable content must still have it in the written file.
                for (var i = 0; i < _pages.Count; i++)
                {
                    // A page must keep drawable content if it had some when loaded or last saved,
                    // or if it has some now in the editor.
                    if ((_drawable.Contains(_pages[i].ObjectNumber) || _editor.ContentObjectsAt(i) is not null)
                        && onDisk.ContentObjectsAt(i) is null)
                    {
                        throw new IOException(
                            $"The written file would leave page {i + 1} with content no reader can draw, " +
                            "so the original was left alone.");
                    }
                }
            },
                expectedOnDisk,
                checkWritten);
        });
        // These lines run only when the write and its check did not throw, so a failed save leaves
        // the session still dirty against the last good save.
        _drawable = Drawable(_editor);
        _savedPages = _pages;
        _savedOutline = _outline;
    }

    /// <summary>Runs <paramref name="operations"/> as one batch of edits, records a stamp label, and refreshes the snapshot.</summary>
    private void Apply(Action operations, string? label = null)
    {
        // The undo depth is read before and after the batch so that only a batch that actually
        // added an undo step touches the stamp list. A batch that changed nothing leaves it as it
        // was.
        var before = _editor.UndoDepth;
        _editor.Batch(operations);
        var after = _editor.UndoDepth;
        if (after > before)
        {
            // Labels placed after the cut being undone describe what is no longer there.
            _stamps.RemoveAll(s => s.DepthAfter > before);
            if (label is not null)
            {
                _stamps.Add((label, after));
            }
        }
        Refresh();
    }

    /// <summary>Re-reads the page snapshot after an edit, and undo / redo</summary>
    private void Refresh()
    {
        // The snapshot, the outline and the cached bytes are reset together so that IsDirty and
        // CurrentBytes agree with the editor.
        _pages = SnapshotPages(_editor);
        _outline = OutlineState();
        _bytes = null;
    }

    /// <summary>The object numbers of the pages that have drawable content.</summary>
    private static HashSet<int> Drawable(PageEditor editor) =>
        Enumerable.Range(0, editor.Count)
                  .Where(i => editor.ContentObjectsAt(i) is not null)
                  .Select(editor.ObjectNumberAt)
                  .ToHashSet();

    /// <summary>A snapshot of every page: object number, rotation and fingerprints of its content and drawing.</summary>
    private static IReadOnlyList<EditedPage> SnapshotPages(PageEditor editor)
    {
        var pages = new List<EditedPage>(editor.Count);
        for (var i = 0; i < editor.Count; i++)
        {
            // The snapshot holds the page's object number, its rotation and both fingerprints, so
            // a reorder, a rotation or a content change each make it differ from the saved one.
            pages.Add(new(editor.ObjectNumberAt(i), editor.RotationAt(i),
                          editor.ContentFingerprintAt(i), editor.DrawingFingerprintAt(i)));
        }
        return pages;
    }
}

/// <summary>The outcome of opening a document: the session, or why it was declined.</summary>
public sealed record OpenResult(PdfEditSession? Session, string? DeclineReason, PdfTooLargeException? TooLarge);

/// <summary>What editing a document would cost, against what is available.</summary>
public sealed record EditCost(long FileSize, long Memory, bool PastCeiling, long Ceiling, long ComputerMemory)
{
    public static string Words(long bytes) => DecodeBudget.Size(bytes);
}
