using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Fonts;
using CalraRix.Pdf.Core.Forms;
using CalraRix.Pdf.Core.Images;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Core.Editing;

/// <summary>Edits a document: its pages, their annotations, its form fields and its bookmarks.</summary>
/// <remarks>
/// The page tree is flattened when the editor is made: one node, every page listed in order, a count
/// that is true. Every page operation is then an edit of that one list.
///
/// Every change is recorded, and can be undone and redone.
/// </remarks>
public sealed class PageEditor
{
    private const int PrintFlag = 4;
    internal const int MaxOutlineDepth = 64;
    internal const int MaxOutlineItems = 20000;

    private readonly PdfDocument _document;
    private readonly PdfReference _pagesReference;
    private readonly PdfDictionary _pagesNode;
    private readonly PdfArray _kids;
    private readonly HashSet<int> _unreachableAtStart;
    private readonly Stack<Command> _undo = new();
    private readonly Stack<Command> _redo = new();
    private bool _xfaHeldBack;

    internal PageEditor(PdfDocument document)
    {
        _document = document;
        (_pagesReference, _pagesNode, _kids) = PageTreeNormalizer.Flatten(document);
        _unreachableAtStart = ObjectReachability.Unreachable(document);
    }

    /// <summary>How many pages the document has, in their new order.</summary>
    public int Count => _kids.Count;

    /// <summary>Whether there is anything to undo.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>Whether there is anything to redo.</summary>
    public bool CanRedo => _redo.Count > 0;

    /// <summary>How many changes can be undone back to the file as it was opened.</summary>
    public int UndoDepth => _undo.Count;

    /// <summary>The object number of the page currently at <paramref name="index"/>.</summary>
    public int ObjectNumberAt(int index)
    {
        RequireIndex(index);
        return ((PdfReference)_kids[index]).ObjectNumber;
    }

    /// <summary>How far a page is currently turned. Always 0, 90, 180 or 270.</summary>
    public int RotationAt(int index)
    {
        RequireIndex(index);
        return CurrentRotation(ResolvePage(index));
    }

    // ---- Markup --------------------------------------------------------------------------------------

    /// <summary>Highlights, underlines or strikes out lines of text on a page.</summary>
    /// <returns>The object number of the new annotation.</returns>
    public int AddMarkup(int index, MarkupKind kind, IReadOnlyList<TextQuad> quads, MarkupColour colour, DateTimeOffset when, string? author = null, string? note = null)
    {
        RequireIndex(index);
        ArgumentNullException.ThrowIfNull(quads);
        if (quads.Count == 0)
        {
            throw new ArgumentException("A mark needs at least one line of text to cover.", nameof(quads));
        }

        PdfDictionary page = ResolvePage(index);
        PdfReference pageReference = (PdfReference)_kids[index];

        // The quads are given relative to the visible corner of the page, as everything a person places is.
        (double offsetX, double offsetY) = VisibleCorner(page);
        // Each corner is shifted by the visible corner's offset. With a crop box starting at 36,
        // 36, a quad corner given at 10, 20 is stored at 46, 56.
        TextQuad[] placed = quads.Select(q => new TextQuad(
            Shift(q.UpperLeft, offsetX, offsetY),
            Shift(q.UpperRight, offsetX, offsetY),
            Shift(q.LowerLeft, offsetX, offsetY),
            Shift(q.LowerRight, offsetX, offsetY))).ToArray();
        (double Left, double Bottom, double Right, double Top) bounds = MarkupAppearance.Bounds(placed);

        // Two numbers are handed out at once; the objects are only added when the command runs.
        int next = NextObjectNumber();
        int appearanceNumber = next++;
        int annotationNumber = next++;

        PdfIndirectObject appearance = new(appearanceNumber, 0, MarkupAppearance.Build(kind, placed, colour, bounds));
        PdfDictionary appearances = new();
        appearances.Set(Normal, new PdfReference(appearanceNumber, 0));
        string date = ModificationDate.PdfDate(when);

        PdfDictionary annotation = new();
        annotation.Set(PdfName.Type, Annot);
        annotation.Set(PdfName.Subtype, new PdfName(kind switch
        {
            MarkupKind.Underline => "Underline",
            MarkupKind.StrikeOut => "StrikeOut",
            _ => "Highlight",
        }));
        annotation.Set(Rect, MarkupAppearance.Array(new[] { bounds.Left, bounds.Bottom, bounds.Right, bounds.Top }));
        annotation.Set(QuadPointsKey, MarkupAppearance.QuadPoints(placed));
        annotation.Set(ColourKey, MarkupAppearance.Array(new[] { colour.R, colour.G, colour.B }));
        annotation.Set(Flags, new PdfInteger(PrintFlag));
        annotation.Set(PageKey, pageReference);
        // /NM gets a GUID in hex without hyphens, so no two annotations share a name.
        annotation.Set(Name, new PdfString(Encoding.ASCII.GetBytes($"keen-{Guid.NewGuid():N}"), PdfStringForm.Literal));
        annotation.Set(Created, new PdfString(Encoding.ASCII.GetBytes(date), PdfStringForm.Literal));
        annotation.Set(Modified, new PdfString(Encoding.ASCII.GetBytes(date), PdfStringForm.Literal));
        // An author that is empty or only white space leaves /T out; otherwise it is trimmed.
        if (!string.IsNullOrWhiteSpace(author))
        {
            annotation.Set(Author, TextString(author.Trim()));
        }
        if (!string.IsNullOrEmpty(note))
        {
            annotation.Set(PdfName.Contents, TextString(note));
        }
        annotation.Set(Appearance, appearances);

        PdfIndirectObject annotationObject = new(annotationNumber, 0, annotation);
        // The old /Annots entry, kept as it was, whether absent, direct or a reference, so undo
        // restores exactly that.
        PdfObject? before = page.Get(Annots);
        // A new array built now, so the page's existing /Annots array, possibly shared, is never
        // changed in place.
        PdfArray after = AnnotationsWith(page, new PdfReference(annotationNumber, 0), null);

        Execute(new Command(
            Do: () =>
            {
                _document.PutObject(appearance);
                _document.PutObject(annotationObject);
                page.Set(Annots, after);
            },
            Undo: () =>
            {
                // The page stops listing the annotation before its objects are removed.
                Restore(page, Annots, before);
                _document.RemoveObject(annotationNumber);
                _document.RemoveObject(appearanceNumber);
            }));
        return annotationNumber;
    }

    /// <summary>Takes an annotation off a page, together with its popup and the replies to it.</summary>
    public void RemoveAnnotation(int index, int objectNumber)
    {
        RequireIndex(index);
        PdfDictionary page = ResolvePage(index);
        // A reference that is not on this page's /Annots list is refused, even if the object
        // exists.
        if (!AnnotationReferences(page).Any(r => r.ObjectNumber == objectNumber))
        {
            throw new ArgumentException("That annotation is not on this page.", nameof(objectNumber));
        }

        HashSet<int> removed = new() { objectNumber };
        // Popups have /Parent and replies /IRT pointing at the annotation; both come off the page
        // with it. Only direct replies are found, not replies to replies.
        foreach (PdfReference reference in AnnotationReferences(page))
        {
            if (_document.Resolve(reference) is PdfDictionary other
                && (PointsAt(other, PdfName.Parent, objectNumber) || PointsAt(other, InReplyTo, objectNumber)))
            {
                removed.Add(reference.ObjectNumber);
            }
        }

        PdfObject? before = page.Get(Annots);
        PdfArray after = new();
        if (_document.Resolve(before) is PdfArray existing)
        {
            foreach (PdfObject item in existing.Items)
            {
                // Entries that are not references are kept; only the removed objects are dropped
                // from the list.
                if (item is not PdfReference reference || !removed.Contains(reference.ObjectNumber))
                {
                    after.Add(item);
                }
            }
        }

        // Only the list changes: the removed objects stay in the document, so undo needs no copy
        // of them, and saving through WriteWithoutOrphans leaves them out.
        Execute(new Command(
            Do: () => page.Set(Annots, after),
            Undo: () => Restore(page, Annots, before)));
    }

    /// <summary>The object numbers of a page's annotations, in the order the page lists them.</summary>
    public IReadOnlyList<int> AnnotationNumbersAt(int index)
    {
        RequireIndex(index);
        return AnnotationReferences(ResolvePage(index)).Select(r => r.ObjectNumber).ToList();
    }

    private IEnumerable<PdfReference> AnnotationReferences(PdfDictionary page)
    {
        if (_document.Resolve(page.Get(Annots)) is not PdfArray annotations)
        {
            // A missing or non-array /Annots reads as no annotations.
            return Array.Empty<PdfReference>();
        }
        // Direct annotation dictionaries in the array are skipped: only references have object
        // numbers.
        return annotations.Items.OfType<PdfReference>();
    }

    /// <summary>A fresh copy of the page's annotation list, with one entry added and one taken out.</summary>
    private PdfArray AnnotationsWith(PdfDictionary page, PdfReference? add, int? remove)
    {
        PdfArray list = new();
        if (_document.Resolve(page.Get(Annots)) is PdfArray existing)
        {
            foreach (PdfObject item in existing.Items)
            {
                // Only the first argument pattern is tested per item; every entry with the removed
                // number is dropped, not just one.
                if (remove is int removed && item is PdfReference reference && reference.ObjectNumber == removed)
                {
                    continue;
                }
                list.Add(item);
            }
        }
        if (add is not null)
        {
            list.Add(add);
        }
        return list;
    }

    /// <summary>Where the visible area of the page starts, in the coordinates the page draws in.</summary>
    private (double X, double Y) VisibleCorner(PdfDictionary page)
    {
        ImagePlacement corner = InPageSpace(page, new ImagePlacement(0, 0, 1, 1, 0));
        return (corner.X, corner.Y);
    }

    private static QuadPoint Shift(QuadPoint point, double dx, double dy) => new(point.X + dx, point.Y + dy);

    /// <summary>A text string as PDF writes one: plain ASCII as it is, anything else as UTF-16 with a byte order mark.</summary>
    private static PdfString TextString(string text)
    {
        // Only printable ASCII stays a plain literal; a tab, a newline or anything from 127 up
        // makes the whole string UTF-16.
        if (text.All(c => c >= ' ' && c < 127))
        {
            return new PdfString(Encoding.ASCII.GetBytes(text), PdfStringForm.Literal);
        }
        // UTF-16BE after the FE FF byte order mark, written in hexadecimal form.
        return new PdfString([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)], PdfStringForm.Hexadecimal);
    }

    // ---- Fingerprints --------------------------------------------------------------------------------

    /// <summary>An identity for a page's drawing together with its annotations.</summary>
    public int ContentFingerprintAt(int index)
    {
        int drawing = DrawingFingerprintAt(index);
        IReadOnlyList<int> annotations = AnnotationNumbersAt(index);
        if (annotations.Count == 0)
        {
            return drawing;
        }
        // Starting from drawing * 31 + 7 keeps a page with annotations from hashing like one
        // without them.
        return annotations.Aggregate(drawing * 31 + 7, (hash, number) => hash * 31 + AnnotationFingerprint(number));
    }

    /// <summary>An identity for one page's drawing: the content streams it draws, in order.</summary>
    /// <remarks>
    /// A content stream is opaque, but its object number is enough to say whether one page is drawing
    /// what another drew: a stamp added later is a new stream under a new number.
    /// </remarks>
    public int DrawingFingerprintAt(int index)
    {
        RequireIndex(index);
        PdfDictionary page = ResolvePage(index);

        IReadOnlyList<PdfReference>? streams = ContentStreams(page);
        if (streams is not null)
        {
            // One stream gives its own number; several give an order-sensitive hash, so the same
            // streams in another order count as a different drawing.
            return streams.Count switch
            {
                0 => 0,
                1 => streams[0].ObjectNumber,
                _ => streams.Aggregate(17, (hash, stream) => hash * 31 + stream.ObjectNumber), // order makes it what the page draws, not merely what it contains
            };
        }

        // Content that is not a list of streams: fall back to what the entry names.
        PdfObject? contents = page.Get(PdfName.Contents);
        // Reached only when ContentStreams gave null, so the content is neither a stream nor an
        // array of stream references.
        return contents switch
        {
            PdfReference single => single.ObjectNumber,
            PdfArray pieces => pieces.Items.Aggregate(17, (hash, piece) => hash * 31 + (piece is PdfReference reference ? reference.ObjectNumber : 0)),
            _ => contents?.GetHashCode() ?? 0,
        };
    }

    /// <summary>The content stream numbers a page's drawing comes from, in order — or null when the
    /// page's content is not stored as a list of streams.</summary>
    public IReadOnlyList<int>? ContentObjectsAt(int index)
    {
        RequireIndex(index);
        return ContentStreams(ResolvePage(index)) is { } contents
            ? contents.Select(stream => stream.ObjectNumber).ToList()
            : null;
    }

    /// <summary>Keeps only the given content streams on a page: a run of the streams the page already
    /// draws, in the order it draws them, and nothing else.</summary>
    /// <returns>True when the page drew those streams and now draws only them; false when it did not,
    /// and so was left as it stood.</returns>
    public bool DrawOnly(int index, IReadOnlyList<int> objects)
    {
        RequireIndex(index);
        // An empty selection is refused rather than leaving the page blank.
        if (objects.Count == 0) return false;
        PdfDictionary page = ResolvePage(index);
        IReadOnlyList<PdfReference>? streams = ContentStreams(page);
        // The run must be strictly shorter than the current list: keeping all of it would change
        // nothing, and a run longer than the list cannot be in it.
        if (streams is null || streams.Count <= objects.Count) return false;

        List<int> current = streams.Select(stream => stream.ObjectNumber).ToList();
        // The first place where the numbers appear in a row, in order, is kept.
        for (int at = 0; at + objects.Count <= current.Count; at++)
        {
            if (!current.Skip(at).Take(objects.Count).SequenceEqual(objects)) continue;
            List<PdfReference> chosen = streams.Skip(at).Take(objects.Count).ToList();
            PdfObject? before = page.Get(PdfName.Contents);
            PdfObject after;
            if (chosen.Count == 1)
            {
                // A single stream is written as a plain reference, not a one-element array.
                after = chosen[0];
            }
            else
            {
                PdfArray array = new PdfArray();
                foreach (PdfReference stream in chosen) array.Add(stream);
                after = array;
            }
            Execute(new Command(
                Do: () => page.Set(PdfName.Contents, after),
                Undo: () => Restore(page, PdfName.Contents, before)));
            return true;
        }
        return false;
    }

    // One page's annotations, summarised for the fingerprint.
    private int AnnotationFingerprint(int number)
    {
        PdfDictionary? annotation =
            _document.Resolve(new PdfReference(number, 0)) as PdfDictionary;
        // An annotation number that no longer resolves still contributes its number.
        if (annotation is null) return number;

        int hash = number;
        if (_document.Resolve(annotation.Get(AppearanceState)) is PdfName state)
            hash = hash * 31 + StringComparer.Ordinal.GetHashCode(state.Value);

        PdfReference? normal =
            (_document.Resolve(annotation.Get(new PdfName("AP"))) as PdfDictionary)?.Get(new PdfName("N"))
                as PdfReference;
        if (normal is not null)
            hash = hash * 31 + normal.ObjectNumber;

        // The value a field holds, not only which appearance is showing. A checkbox has the same
        // stream number whether ticked or not, and a field's value can live on its parent.
        PdfObject? value = annotation.Get(FieldValue);
        // A widget without /V of its own takes the value from its parent field.
        value ??= (_document.Resolve(annotation.Get(PdfName.Parent)) as PdfDictionary)?.Get(FieldValue);
        PdfObject? shown = _document.Resolve(value);
        if (shown is not null) hash = hash * 31 + ValueHash(shown);
        return hash;
    }

    private int ValueHash(PdfObject value) => value is PdfArray array
        ? array.Items.Aggregate(19, (h, item) => h * 31 + (_document.Resolve(item) is { } element ? LeafHash(element) : 0))
        : LeafHash(value);

    private static int LeafHash(PdfObject value) => value switch
    {
        PdfName name => StringComparer.Ordinal.GetHashCode(name.Value),
        PdfString text => text.Bytes.Aggregate(17, (h, b) => h * 31 + b),
        _ => 0,
    };

    // ---- Changes, each of which can be undone ------------------------------------------------------

    /// <summary>Turns a page a quarter turn on its own, recorded so it takes effect in every reader.</summary>
    /// <param name="degrees">East for 90, south for 180, west for 270; any multiple of 90 may be passed.</param>
    /// <remarks>
    /// This sets <c>/Rotate</c> rather than rewriting the page's content stream: the page's coordinates
    /// are untouched. Annotations and form fields are left exactly where they were placed.
    /// </remarks>
    public void Rotate(int index, int degrees)
    {
        RequireIndex(index);
        // Any multiple of 90 is accepted, negative or larger than 360; Normalize brings the result
        // into 0 to 359.
        if (degrees % 90 != 0) throw new ArgumentException("Rotation must be a multiple of 90 degrees.", nameof(degrees));

        PdfDictionary page = ResolvePage(index);
        int before = CurrentRotation(page);
        // The turn is relative: a page at 270 turned by 180 ends at 90.
        int after = Normalize(before + degrees);

        Execute(new Command(
            Do: () => page.Set(PdfName.Rotate, new PdfInteger(after)),
            Undo: () => page.Set(PdfName.Rotate, new PdfInteger(before))));
    }

    /// <summary>Takes the page at <paramref name="index"/> out of the document.</summary>
    public void Remove(int index)
    {
        RequireIndex(index);
        PdfReference pageReference = (PdfReference)_kids[index];
        // The page object is kept now, while it still exists, so undo can put it back after Do
        // removed it.
        PdfIndirectObject? pageObject = _document.GetObject(pageReference.ObjectNumber);
        // The index is fixed here, so undo puts the page back exactly where it was.
        int at = index;

        Execute(new Command(
            Do: () =>
            {
                _kids.RemoveAt(at);
                UpdateCount();
                // A page that is removed is gone from the document, not merely unlisted.
                _document.RemoveObject(pageReference.ObjectNumber);
            },
            Undo: () =>
            {
                _kids.Insert(at, pageReference);
                UpdateCount();
                if (pageObject is not null) _document.PutObject(pageObject);
            }));
    }

    /// <summary>Moves a page so that it ends up at <paramref name="toIndex"/>.</summary>
    public void Move(int fromIndex, int toIndex)
    {
        RequireIndex(fromIndex);
        // toIndex is an index in the list as it stands, and must name an existing position; moving
        // to the end uses Count - 1.
        if (toIndex < 0 || toIndex >= _kids.Count) throw new ArgumentOutOfRangeException(nameof(toIndex));

        Execute(new Command(
            Do: () => MoveItem(fromIndex, toIndex),
            Undo: () => MoveItem(toIndex, fromIndex)));
    }

    /// <summary>Inserts a blank page of the same size as the page before it, at <paramref name="at"/>.</summary>
    public void InsertBlank(int at)
    {
        if (at < 0 || at > _kids.Count) throw new ArgumentOutOfRangeException(nameof(at));
        // A document with no pages has nothing to copy a size from, so even at 0 the insert is
        // refused.
        if (_kids.Count == 0) throw new InvalidOperationException("A document with no pages has no page size to match.");

        // The neighbour the blank page is copied from: the one before it, or the first.
        PdfDictionary source = ResolvePage(at > 0 ? at - 1 : 0);

        PdfDictionary blank = new();
        blank.Set(PdfName.Type, PdfName.Page);
        blank.Set(PdfName.Parent, _pagesReference);

        // The dimensions and rotation of the neighbour, so that the blank page is the size the reader
        // expects. Resources are not copied: a page with no content draws nothing and needs none.
        foreach (PdfName key in new[] { PdfName.MediaBox, PdfName.CropBox, PdfName.Rotate })
        {
            PdfObject? value = source.Get(key);
            if (value is not null) blank.Set(key, value);
        }

        // An empty resource dictionary rather than none, since /Resources is required on a page.
        blank.Set(PdfName.Resources, new PdfDictionary());

        int number = NextObjectNumber();
        PdfIndirectObject blankObject = new(number, 0, blank);
        PdfReference blankReference = new(number, 0);

        Execute(new Command(
            Do: () =>
            {
                _document.PutObject(blankObject);
                _kids.Insert(at, blankReference);
                UpdateCount();
            },
            Undo: () =>
            {
                _kids.RemoveAt(at);
                UpdateCount();
                _document.RemoveObject(number);
            }));
    }

    /// <summary>
    /// Draws a picture on one page's content, without touching what is already there.
    /// </summary>
    /// <remarks>
    /// The picture is added as its own content stream drawn <b>after</b> the existing ones, and the
    /// existing streams are never parsed, rewritten or renumbered. A guard stream is put in front of
    /// them, so that whatever graphics state the page's own content leaves behind cannot distort the
    /// picture.
    ///
    /// A page whose content is not stored as streams is refused rather than changed.
    /// </remarks>
    /// <param name="png">The picture, as a PNG.</param>
    public void StampImage(int index, byte[] png, ImagePlacement at)
    {
        RequireIndex(index);
        ArgumentNullException.ThrowIfNull(png);
        if (at.Width <= 0 || at.Height <= 0)
        {
            throw new ArgumentException("A stamped image needs a width and a height.", nameof(at));
        }

        // Decoded before anything is allocated: a picture that cannot be used must not leave half a
        // change behind.
        DecodedImage image = PngImage.Decode(png);

        PdfDictionary page = ResolvePage(index);
        int next = NextObjectNumber();
        // The soft mask is numbered first only when the image has alpha, so the numbers stay
        // contiguous either way.
        int? alphaNumber = image.Alpha is null ? null : next++;
        int imageNumber = next++;
        int guardNumber = next++;
        int drawingNumber = next++;

        PdfIndirectObject? alphaObject = image.Alpha is null ? null : new PdfIndirectObject(alphaNumber!.Value, 0, ImageStamp.Alpha(image));
        PdfIndirectObject imageObject = new(imageNumber, 0,
            ImageStamp.Colour(image, alphaObject is null ? null : new PdfReference(alphaNumber!.Value, 0)));

        PdfName name = FreeImageName(page);
        PdfIndirectObject guardObject = new(guardNumber, 0, ImageStamp.Guard());
        PdfIndirectObject drawingObject = new(drawingNumber, 0, ImageStamp.Drawing(name, InPageSpace(page, at)));

        // Checked after the objects are built but before Execute, so a refusal records nothing and
        // adds no objects.
        IReadOnlyList<PdfReference>? existing = ContentStreams(page);
        if (existing is null)
        {
            throw new PdfFormatException("this page's content is not stored in a way a stamp can be added to, so the page was left as it was");
        }

        PdfArray contents = new();
        // Guard before the page's streams and drawing after: the page's own content is drawn
        // between the two, and the picture last, on top.
        contents.Add(new PdfReference(guardNumber, 0));
        foreach (PdfReference stream in existing) contents.Add(stream);
        contents.Add(new PdfReference(drawingNumber, 0));

        // A new resources dictionary, so a resources dictionary the page shares with other pages
        // is not given the image.
        PdfDictionary resources = ResourcesWith(page, name, new PdfReference(imageNumber, 0));

        // Set in one or two entries rather than restoring whole dictionaries, so that every key the
        // change did not touch comes straight back the way it was.
        PdfObject? contentsBefore = page.Get(PdfName.Contents);
        PdfObject? resourcesBefore = page.Get(PdfName.Resources);

        Execute(new Command(
            Do: () =>
            {
                if (alphaObject is not null) _document.PutObject(alphaObject);
                _document.PutObject(imageObject);
                _document.PutObject(guardObject);
                _document.PutObject(drawingObject);
                page.Set(PdfName.Contents, contents);
                page.Set(PdfName.Resources, resources);
            },
            Undo: () =>
            {
                Restore(page, PdfName.Contents, contentsBefore);
                Restore(page, PdfName.Resources, resourcesBefore);
                _document.RemoveObject(drawingNumber);
                _document.RemoveObject(guardNumber);
                _document.RemoveObject(imageNumber);
                if (alphaNumber is not null) _document.RemoveObject(alphaNumber.Value);
            }));
    }

    private static void Restore(PdfDictionary page, PdfName key, PdfObject? before)
    {
        // A key that was absent before the change is removed again rather than set to null.
        if (before is null) page.Remove(key);
        else page.Set(key, before);
    }

    /// <summary>
    /// A page's existing content, as the streams that make it up — or null when it cannot be expressed
    /// as that.
    /// </summary>
    /// <remarks>
    /// A stream, an array of streams, or no content at all (an absent entry, a null, or a reference to
    /// nothing) are understood. Anything else gives null rather than an empty list: inventing empty
    /// content would blank the page.
    /// </remarks>
    private IReadOnlyList<PdfReference>? ContentStreams(PdfDictionary page)
    {
        PdfObject? content = page.Get(PdfName.Contents);

        // A reference to a single stream is returned as it is; a reference to something else is
        // followed once and that target checked as an array or null below.
        if (content is PdfReference pointer)
        {
            PdfObject? target = _document.Resolve(pointer);
            if (target is PdfStream)
            {
                return [pointer];
            }
            content = target;
        }

        // A missing entry, a null or a reference to nothing is a page with no content, so an empty
        // list and not null.
        if (content is null || content is PdfNull)
        {
            return Array.Empty<PdfReference>();
        }

        if (content is not PdfArray pieces)
        {
            return null;
        }

        List<PdfReference> streams = new(pieces.Items.Count);
        foreach (PdfObject item in pieces.Items)
        {
            // Every element has to be a reference to a stream.
            if (item is not PdfReference element || _document.Resolve(element) is not PdfStream)
            {
                return null;
            }

            streams.Add(element);
        }
        return streams;
    }

    /// <summary>The page's resources with an image added, as a copy rather than a change to what the page shares.</summary>
    private PdfDictionary ResourcesWith(PdfDictionary page, PdfName name, PdfReference image)
    {
        // Both levels are copies, so the page's old resource and XObject dictionaries are never
        // changed and undo can restore them as they stood.
        PdfDictionary resources = CopyOf(_document.Resolve(page.Get(PdfName.Resources)) as PdfDictionary);
        PdfDictionary xobjects = CopyOf(_document.Resolve(resources.Get(XObject)) as PdfDictionary);
        xobjects.Set(name, image);
        resources.Set(XObject, xobjects);
        return resources;
    }

    // A copy rather than the original, so that restoring the page's old resources on undo puts back
    // exactly what was there.
    private static PdfDictionary CopyOf(PdfDictionary? original)
    {
        PdfDictionary copy = new();
        if (original is not null)
        {
            foreach (PdfName key in original.Keys)
            {
                PdfObject? value = original.Get(key);
                if (value is not null)
                {
                    copy.Set(key, value);
                }
            }
        }
        return copy;
    }

    /// <summary>An image name this page's XObjects do not already use.</summary>
    private PdfName FreeImageName(PdfDictionary page)
    {
        PdfDictionary? xobjects =
            _document.Resolve((_document.Resolve(page.Get(PdfName.Resources)) as PdfDictionary)?.Get(XObject))
                as PdfDictionary;

        // Counts up from Im0 to the first name not already present under /XObject.
        for (int counter = 0; ; counter++)
        {
            PdfName candidate = new($"Im{counter}");
            if (xobjects is null || !xobjects.ContainsKey(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>Where to put a picture, in the coordinates the content stream draws in.</summary>
    /// <remarks>
    /// The placement is given relative to where the page <i>appears</i>. A PDF's coordinates only agree
    /// with that when the page's visible area starts at the origin, and they very often do not.
    /// </remarks>
    private ImagePlacement InPageSpace(PdfDictionary page, ImagePlacement at)
    {
        // The visible area is the crop box when it has four entries, otherwise the media box; with
        // neither, the placement is returned unchanged.
        if (_document.Resolve(page.Get(PdfName.CropBox)) is not PdfArray box || box.Count < 4)
        {
            box = _document.Resolve(page.Get(PdfName.MediaBox)) as PdfArray;
        }
        if (box is null || box.Count < 4)
        {
            return at;
        }

        // The box's corners may be given in either order, so the lower-left comes from the
        // minimums. A crop box [612 792 0 0] starts at 0, 0.
        double left = Math.Min(Coordinate(box[0]), Coordinate(box[2]));
        double bottom = Math.Min(Coordinate(box[1]), Coordinate(box[3]));
        return at with { X = at.X + left, Y = at.Y + bottom };
    }

    private double Coordinate(PdfObject value) => _document.Resolve(value) is PdfNumber number ? number.AsDouble : 0;

    /// <summary>Puts a copy of a page immediately after it.</summary>
    /// <remarks>
    /// The copy is a new page object rather than a second reference to the original: sharing one
    /// object in two places in the tree would make the two pages the same page. Its <c>/Parent</c> is
    /// the node the editor keeps every page under.
    /// </remarks>
    public void Duplicate(int index)
    {
        RequireIndex(index);
        PdfDictionary original = ResolvePage(index);

        PdfDictionary copy = new();
        // Entries are copied as they are, so the duplicate shares content streams, resources and
        // annotation objects with the original rather than owning copies.
        foreach (PdfName key in original.Keys)
        {
            PdfObject? value = original.Get(key);
            if (value is not null)
            {
                copy.Set(key, value);
            }
        }

        copy.Set(PdfName.Parent, _pagesReference);

        int number = NextObjectNumber();
        PdfIndirectObject copyObject = new(number, 0, copy);
        PdfReference copyReference = new(number, 0);
        int at = index + 1;

        Execute(new Command(
            Do: () =>
            {
                _document.PutObject(copyObject);
                _kids.Insert(at, copyReference);
                UpdateCount();
            },
            Undo: () =>
            {
                _kids.RemoveAt(at);
                UpdateCount();
                _document.RemoveObject(number);
            }));
    }

    /// <summary>
    /// Puts copies of pages from <paramref name="source"/> into this document at <paramref name="at"/>,
    /// in the order given, with everything each one draws brought across.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="ObjectGraphCopier"/> copies what each page reaches, and an object several pages share
    /// arrives as one copy, because every selected page goes through one copier.
    /// </para>
    /// <para>
    /// <b>The source is only read.</b> Every copy lands in this document.
    /// </para>
    /// </remarks>
    public void InsertFrom(PdfDocument source, IReadOnlyList<int> pageIndices, int at)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(pageIndices);
        if (at < 0 || at > _kids.Count) throw new ArgumentOutOfRangeException(nameof(at));

        // A document cannot be both the source and target of a copier, since the copies would be
        // added to the graph being walked.
        if (ReferenceEquals(source, _document))
        {
            throw new ArgumentException(
                "Copying pages within one document is a move, not a copy.", nameof(source));
        }

        PageTreeView tree = PageTreeNormalizer.Read(source);
        foreach (int index in pageIndices)
        {
            if (index < 0 || index >= tree.Pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndices));
            }
        }

        // Indices are checked before this return, so a bad index throws even though an empty list
        // changes nothing.
        if (pageIndices.Count == 0) return;

        // The source's page tree, its catalog and the pages that were not asked for are not part of
        // what the selected pages draw, and are never copied.
        HashSet<int> stopAt = new(tree.IntermediateNumbers) { tree.RootReference.ObjectNumber };
        if (source.Root is { } catalog) stopAt.Add(catalog.ObjectNumber);
        foreach (PageTreeEntry page in tree.Pages) stopAt.Add(page.Reference.ObjectNumber);
        foreach (int index in pageIndices) stopAt.Remove(tree.Pages[index].Reference.ObjectNumber);

        ObjectGraphCopier copier = new(source, _document, stopAt);
        List<PdfReference> arrivals = new(pageIndices.Count);
        foreach (int index in pageIndices)
        {
            PageTreeEntry entry = tree.Pages[index];

            PdfReference copy = copier.Copy(entry.Reference)
                ?? throw new PdfFormatException($"Page {index + 1} could not be read from the document being copied from");

            // One copier returns the same copy for the same source page, so a page asked for twice
            // shows up here as an equal reference.
            if (arrivals.Contains(copy))
            {
                throw new ArgumentException("The same page was asked for more than once.", nameof(pageIndices));
            }

            if (_document.Resolve(copy) is not PdfDictionary placed)
            {
                throw new PdfFormatException($"Page {index + 1} is damaged in this file and cannot be copied out of it");
            }

            // Each page brings the values it inherited in the source, because it no longer sits under
            // the nodes it inherited them from.
            Inherit(placed, PdfName.MediaBox, entry.Inherited.MediaBox, copier);
            Inherit(placed, PdfName.CropBox, entry.Inherited.CropBox, copier);
            Inherit(placed, PdfName.Resources, entry.Inherited.Resources, copier);
            Inherit(placed, PdfName.Rotate, entry.Inherited.Rotate, copier);

            // Set after Inherit, so the copied source /Parent is replaced by the one node this
            // editor keeps every page under.
            placed.Set(PdfName.Parent, _pagesReference);
            arrivals.Add(copy);
        }

        IReadOnlyList<int> created = copier.Created;

        // Empty before the first Do: the copier has already placed the copies in the document.
        // Undo detaches them and keeps them here, and redo puts those same objects back.
        IReadOnlyList<PdfIndirectObject> held = [];

        Execute(new Command(
            Do: () =>
            {
                // The copies come back first, so that no page is listed before its object exists.
                _document.RestoreObjects(held);
                for (int n = 0; n < arrivals.Count; n++) _kids.Insert(at + n, arrivals[n]);
                // Inserted one after another from at, so the arrivals keep the order in which the
                // pages were asked for.
                UpdateCount();
            },
            Undo: () =>
            {
                // Removing at the same index each time takes out the whole run of inserted pages.
                for (int n = 0; n < arrivals.Count; n++) _kids.RemoveAt(at);
                UpdateCount();
                // Detached only after the pages are unlisted, so the tree never lists a page whose
                // object is gone.
                held = _document.DetachObjects(created);
            }));
    }

    /// <summary>
    /// Brings one inherited value onto a copied page, but only where the page did not already carry
    /// its own.
    /// </summary>
    private static void Inherit(
        PdfDictionary page, PdfName key, PdfObject? value, ObjectGraphCopier copier)
    {
        // A value the page carries itself outranks the inherited one, as it did in the source.
        if (value is not null && !page.ContainsKey(key))
        {
            // Copied like every other value on the page, so a reference is carried with it rather than
            // left to dangle in the target.
            page.Set(key, copier.CopyValue(value));
        }
    }

    /// <summary>
    /// Writes with the objects this editing session left unreachable taken out, and puts them back
    /// afterwards, so that undo still has them.
    /// </summary>
    /// <remarks>Objects that were already unreachable when the editor was made are left as they were.</remarks>
    public void WriteWithoutOrphans(Action<PdfDocument> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        List<int> numbers = new();
        // Objects reachable neither now nor when the editor was made are the ones this session
        // orphaned; anything orphaned already is left for the writer as it was.
        foreach (int number in ObjectReachability.Unreachable(_document))
        {
            if (!_unreachableAtStart.Contains(number)) numbers.Add(number);
        }
        IReadOnlyList<PdfIndirectObject> snapshots = _document.DetachObjects(numbers);
        try
        {
            write(_document);
        }
        finally
        {
            // Put back whether the write succeeds or throws, so undo can still reach objects that
            // were only unlisted.
            _document.RestoreObjects(snapshots);
        }
    }

    /// <summary>
    /// Runs several changes as <b>one</b> — one step to undo and one to redo, rather than one per
    /// change.
    /// </summary>
    /// <remarks>
    /// The changes apply in the order given and are undone in the reverse order. Nothing is recorded
    /// if <paramref name="body"/> records nothing.
    /// </remarks>
    public void Batch(Action body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Commands recorded by body sit above this mark on the undo stack.
        int mark = _undo.Count;
        try
        {
            body();
        }
        catch
        {
            // A batch that fails is abandoned, not half-applied.
            UndoDownTo(mark);
            throw;
        }

        // The commands have already run; they are taken off the stack so they can go back as one.
        List<Command> batched = TakeDownTo(mark);
        if (batched.Count == 0)
        {
            return;
        }

        // A single command is pushed as it is; several are wrapped so they redo oldest first and
        // undo newest first.
        _undo.Push(batched.Count == 1
            ? batched[0]
            : new Command(
                Do: () => { foreach (Command command in batched) command.Do(); },
                Undo: () => { for (int i = batched.Count - 1; i >= 0; i--) batched[i].Undo(); }));
        // Cleared again here because the inner Execute calls cleared redo before the batch took
        // its commands.
        _redo.Clear();
    }

    // ---- History ------------------------------------------------------------------------------------

    /// <summary>Undoes the most recent change.</summary>
    public void Undo()
    {
        if (_undo.Count == 0) return;
        Command command = _undo.Pop();
        // The command moves to the redo stack only after its undo ran, so a throwing undo leaves
        // it off both stacks.
        command.Undo();
        _redo.Push(command);
    }

    /// <summary>Re-applies the most recently undone change.</summary>
    public void Redo()
    {
        if (_redo.Count == 0) return;
        Command command = _redo.Pop();
        command.Do();
        _undo.Push(command);
    }

    // ---- Internals ----------------------------------------------------------------------------------

    private sealed record Command(Action Do, Action Undo);

    private sealed record XfaChange(PdfIndirectObject Holder, PdfObject Before, PdfObject After)
    {
        public void Do() => Holder.Value = After;

        public void Undo() => Holder.Value = Before;
    }

    private enum Role
    {
        Annotation,
        Popup,
        Reply,
    }

    private void Execute(Command command)
    {
        // Run before it is recorded, so a command that throws is never on the undo stack.
        command.Do();
        _undo.Push(command);
        // Any new change ends the redo history, which would no longer apply on top of it.
        _redo.Clear();
    }

    /// <summary>Removes and returns every command recorded after <paramref name="mark"/>, oldest first.</summary>
    private List<Command> TakeDownTo(int mark)
    {
        List<Command> taken = new();
        while (_undo.Count > mark) taken.Add(_undo.Pop());
        // Popped newest first, then reversed so the list is oldest first.
        taken.Reverse();
        return taken;
    }

    /// <summary>Undoes every command recorded after <paramref name="mark"/>, newest first.</summary>
    private void UndoDownTo(int mark)
    {
        // TakeDownTo gives oldest first, so it is reversed to undo newest first.
        foreach (Command command in TakeDownTo(mark).AsEnumerable().Reverse())
        {
            command.Undo();
        }
    }

    private void MoveItem(int from, int to)
    {
        // Removing first and then inserting at to puts the item at index to in the final list.
        // Moving 0 to 2 in A B C gives B C A, and moving 2 to 0 gives back A B C, which is why
        // Undo swaps the two indexes.
        PdfObject item = _kids[from];
        _kids.RemoveAt(from);
        _kids.Insert(to, item);
    }

    /// <summary>
    /// Called after every change to the kids list, since the one flattened node's /Count must equal
    /// the number of pages.
    /// </summary>
    private void UpdateCount() => _pagesNode.Set(PdfName.Count, new PdfInteger(_kids.Count));

    /// <summary>An object number the document has never used, for an object this edit introduces.</summary>
    private int NextObjectNumber() => _document.NextObjectNumber;

    private PdfDictionary ResolvePage(int index)
        => _document.Resolve(_kids[index]) as PdfDictionary
           ?? throw new PdfFormatException("Page is not a dictionary");

    private void RequireIndex(int index)
    {
        if (index < 0 || index >= _kids.Count) throw new ArgumentOutOfRangeException(nameof(index));
    }

    private static int CurrentRotation(PdfDictionary page)
        => page.Get(PdfName.Rotate) is PdfInteger rotate ? Normalize((int)rotate.Value) : 0;

    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 gives -90 and is moved up by 360 to 270.
    /// </summary>
    private static int Normalize(int degrees)
    {
        int remainder = degrees % 360;
        return remainder < 0 ? remainder + 360 : remainder;
    }


    // ---- Form filling -------------------------------------------------------------------------------

    /// <summary>Clears every visible, editable field that holds a value, recording the whole sequence as one step to undo.</summary>
    /// <returns>How many fields were changed.</returns>
    public int ClearForm()
    {
        List<FormField> filled = FormReader.Read(_document).Fields
            .Where(f => !f.IsReadOnly && f.Widgets.Any(w => !w.IsHidden))
            .Where(f => f.Kind switch
            {
                FieldKind.Text => !string.IsNullOrEmpty(f.Value),
                FieldKind.CheckBox or FieldKind.RadioButton => f.Value is not null && f.Value != "Off",
                FieldKind.ComboBox or FieldKind.ListBox => f.Values.Count > 0,
                _ => false,
            })
            .ToList();

        Batch(() =>
        {
            // While this flag is set, XfaFor returns null, so SetText, SetButton and SetChoice
            // change only the AcroForm side and the packet is not rewritten once per field.
            _xfaHeldBack = true;
            try
            {
                foreach (FormField field in filled)
                {
                    switch (field.Kind)
                    {
                        case FieldKind.Text:
                            SetText(field.ObjectNumber, "");
                            break;
                        case FieldKind.CheckBox or FieldKind.RadioButton:
                            SetButton(field.ObjectNumber, null);
                            break;
                        default:
                            SetChoice(field.ObjectNumber, Array.Empty<string>());
                            break;
                    }
                }
            }
            finally
            {
                // Cleared in a finally block, so a field that throws part way through cannot leave
                // later fills with their XFA changes silently skipped.
                _xfaHeldBack = false;
            }

            // The packet is rewritten once, after every field has been visited.
            XfaChange? xfa = ClearedXfa(filled);
            // Recorded inside the batch, so the packet change is undone together with every field
            // it matches, and is undone first because it was recorded last.
            if (xfa is not null) Execute(new Command(xfa.Do, xfa.Undo));
        });
        return filled.Count;
    }

    /// <summary>The XFA packet as <see cref="ClearForm"/> would leave it, or <c>null</c> when there is
    /// no packet or nothing in it changed.</summary>
    private XfaChange? ClearedXfa(List<FormField> cleared)
    {
        DocumentForm form = FormReader.Read(_document);
        if (!form.HasXfa) return null;
        XfaData? data = XfaData.Read(_document, form);
        if (data is null) return null;

        bool changed = false;
        foreach (FormField field in cleared)
        {
            System.Xml.Linq.XElement? node = data.NodeFor(field.Name);
            if (node is null) continue;

            string[]? values = field.Kind is FieldKind.CheckBox or FieldKind.RadioButton
                ? ClearedButton(data, node, form, field)
                : Array.Empty<string>();
            if (values is null) continue;

            // Bit 22 of the field flags (1 << 21) marks a multi-select choice; only a list box
            // with it set is written as a list of values rather than a single one.
            changed |= XfaData.Write(node, values, field.Kind == FieldKind.ListBox && (field.Flags & (1 << 21)) != 0);
        }
        // The new packet text is captured here, after every field's node has been written, so one
        // change holds every cleared value; the holder's current value is kept as the state that
        // undo puts back.
        return changed ? new XfaChange(data.Holder, data.Holder.Value, data.Written()) : null;
    }

    /// <summary>What a cleared button's XFA node should hold.</summary>
    /// <remarks>
    /// A node shared with another button that is still on keeps that button's value. A node that does
    /// not hold one of this button's own states is left alone (<c>null</c>); otherwise it is emptied.
    /// </remarks>
    private static string[]? ClearedButton(XfaData data, System.Xml.Linq.XElement node, DocumentForm form, FormField field)
    {
        // Another checkbox or radio button that is still on and maps to the same XFA node wins:
        // clearing this one must not blank a value the other still shows.
        FormField? sharing = form.Fields.FirstOrDefault(f =>
            f.ObjectNumber != field.ObjectNumber
            && f.Kind is FieldKind.CheckBox or FieldKind.RadioButton
            && f.Value is { Length: > 0 } value && value != "Off"
            && data.NodeFor(f.Name) == node);
        if (sharing is not null)
        {
            return [sharing.Value!];
        }

        // The node holds something other than one of this button's on-states, so it belongs to a
        // different choice; null tells the caller to leave it unchanged.
        if (!field.Widgets.Any(w => w.OnState == node.Value))
        {
            return null;
        }
        return [""];
    }

    /// <summary>Sets a checkbox or radio button to a named state, or clears it with null.</summary>
    /// <param name="onState">The widget's on-state name as it appears in <c>/AP /N</c>, without the
    /// leading solidus.</param>
    public void SetButton(int fieldNumber, string? onState)
    {
        PdfObject? located = _document.Resolve(new PdfReference(fieldNumber, 0));
        if (located is not PdfDictionary field)
        {
            throw new ArgumentException("There is no such field.", nameof(fieldNumber));
        }
        PdfName value = onState is null ? Off : new PdfName(onState);

        List<PdfDictionary> widgets = WidgetsOf(field, fieldNumber);
        PdfObject? valueBefore = field.Get(FieldValue);
        List<PdfObject?> statesBefore = widgets.Select(w => w.Get(AppearanceState)).ToList();
        List<PdfObject> statesAfter = widgets.Select(w =>
            (PdfObject)(OnStateOf(w) is { } on && on == onState ? value : Off))
            .ToList();

        // Worked out before Execute, so the packet's before and after text are fixed now and redo
        // replays exactly the same text.
        XfaChange? xfa = XfaFor(fieldNumber, list: false, values: (data, node, form, own) =>
            onState is not null ? [onState] : ClearedButton(data, node, form, own));
        Execute(new Command(
            Do: () =>
            {
                // The XFA change is applied first and undone last, so the packet and the field
                // value move together in both directions.
                xfa?.Do();
                field.Set(FieldValue, value);
                for (int i = 0; i < widgets.Count; i++)
                {
                    // A widget that is not on the named state must show as off, not merely stop being
                    // counted as on.
                    if (OnStateOf(widgets[i]) is not null)
                    {
                        widgets[i].Set(AppearanceState, statesAfter[i]);
                    }
                }
            },
            Undo: () =>
            {
                Restore(field, FieldValue, valueBefore);
                for (int i = 0; i < widgets.Count; i++)
                {
                    Restore(widgets[i], AppearanceState, statesBefore[i]);
                }

                xfa?.Undo();
            }));
    }

    /// <summary>The change a filled field's XFA node needs.</summary>
    /// <returns>The packet as <paramref name="values"/> would leave it, or <c>null</c> when there is
    /// nothing to change: no packet, no node for the field, or values that cannot be written.</returns>
    private XfaChange? XfaFor(int fieldNumber, bool list, Func<XfaData, System.Xml.Linq.XElement, DocumentForm, FormField, string[]?> values)
    {
        // Returns null while ClearForm is running, since ClearForm writes the whole packet once at
        // the end.
        if (_xfaHeldBack) return null;

        DocumentForm form = FormReader.Read(_document);
        if (!form.HasXfa || form.Fields.FirstOrDefault(f => f.ObjectNumber == fieldNumber) is not { } field)
        {
            return null;
        }

        XfaData? data = XfaData.Read(_document, form);
        if (data is null) return null;

        System.Xml.Linq.XElement? node = data.NodeFor(field.Name);
        if (node is null) return null;

        string[]? chosen = values(data, node, form, field);
        if (chosen is null) return null;
        // Write reports whether the node changed; an unchanged node gives no XFA change, so undo
        // never restores a packet that was never altered.
        if (!XfaData.Write(node, chosen, list)) return null;

        // The holder's value is read before the new text is stored, and it becomes the value undo
        // restores.
        return new XfaChange(data.Holder, data.Holder.Value, data.Written());
    }

    private List<PdfDictionary> WidgetsOf(PdfDictionary field, int fieldNumber)
    {
        List<PdfDictionary> widgets = new();
        if (_document.Resolve(field.Get(FieldKids)) is PdfArray kids)
        {
            foreach (PdfObject kid in kids.Items)
            {
                if (_document.Resolve(kid) is PdfDictionary dictionary && !dictionary.ContainsKey(FieldName))
                {
                    widgets.Add(dictionary);
                }
            }
        }
        // A field with no kid widgets, or whose kids all carry /T and are therefore child fields,
        // is treated as its own single widget.
        if (widgets.Count == 0) widgets.Add(field); // the field dictionary is itself the widget
        return widgets;
    }

    private string? OnStateOf(PdfDictionary widget)
    {
        PdfDictionary? appearance = _document.Resolve(
            (_document.Resolve(widget.Get(new PdfName("AP"))) as PdfDictionary)?.Get(new PdfName("N")))
            as PdfDictionary;
        // The on-state is the first name in /AP /N other than Off; null when the widget has no
        // normal appearance dictionary.
        return appearance?.Keys.Select(k => k.Value).FirstOrDefault(k => k != "Off");
    }

    /// <summary>Fills a text field: its value, and an appearance stream that draws it.</summary>
    /// <remarks>
    /// The appearance honours <c>/MaxLen</c>, comb, multi-line and password fields. The value itself
    /// is cut to <c>/MaxLen</c> characters.
    /// </remarks>
    public void SetText(int fieldNumber, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        PdfDictionary field = FieldAt(fieldNumber);

        const int MultiLine = 1 << 12;
        const int Password = 1 << 13;
        const int Comb = 1 << 24;

        int flags = (int)(InheritedNumber(field, "Ff") ?? 0);
        int? maxLength = InheritedNumber(field, "MaxLen") is { } length ? (int)length : null;
        // Comb layout needs a positive /MaxLen to divide the width into cells; with /MaxLen absent
        // or zero the comb flag is ignored.
        bool comb = (flags & Comb) != 0 && maxLength is > 0;

        // Cut on rune boundaries, so the limit is in characters rather than UTF-16 units.
        if (maxLength is > 0 && value.EnumerateRunes().Count() > maxLength)
        {
            value = string.Concat(value.EnumerateRunes().Take(maxLength.Value).Select(r => r.ToString()));
        }

        // The cut value is copied to a local so that both lambdas capture the final text, not the
        // parameter variable.
        string text = value;
        // A password field draws mask characters, so those are what the font must hold.
        Fill(field, fieldNumber, TextString(value), null,
            (look, font, resource) => FieldAppearance.Text(look, text, font, resource,
                (flags & MultiLine) != 0, comb, maxLength, (flags & Password) != 0),
            (flags & Password) != 0 ? FieldAppearance.Masked(text) : text, XfaFor(fieldNumber, list: false,
                values: (_, _, _, _) => [text]));
    }

    /// <summary>
    /// Chooses values on a list or combo box.
    /// </summary>
    /// <remarks>A combo box shows the display text of its first chosen value; a list box draws its
    /// options with the chosen ones selected.</remarks>
    public void SetChoice(int fieldNumber, IReadOnlyList<string> chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        PdfDictionary field = FieldAt(fieldNumber);
        int flags = (int)(InheritedNumber(field, "Ff") ?? 0);
        // Bit 18 of the field flags (1 << 17) marks a combo box; otherwise the field is drawn as a
        // list.
        bool combo = (flags & (1 << 17)) != 0;

        // The form's own /Opt: a string option and an [export display] pair are both legal.
        List<(string Export, string Display)> options = new();
        if (_document.Resolve(field.Get(new PdfName("Opt"))) is PdfArray optArray)
        {
            foreach (PdfObject optItem in optArray.Items)
            {
                if (_document.Resolve(optItem) is PdfArray pair && pair.Count >= 2)
                {
                    string? export = Decode(pair[0]);
                    if (export is not null)
                    {
                        string? display = Decode(pair[1]);
                        // A two-element pair whose parts both decode gives export and display; any
                        // other array falls through and is tried as a bare option.
                        if (display is not null) { options.Add((export, display)); continue; }
                    }
                }
                string? bare = Decode(optItem);
                if (bare is not null) options.Add((bare, bare));
            }
        }

        // No choice gives an empty string, one gives a plain text string, and several give an
        // array of text strings.
        PdfObject value = chosen.Count switch
        {
            0 => new PdfString(Array.Empty<byte>(), PdfStringForm.Literal),
            1 => TextString(chosen[0]),
            _ => new PdfArray(chosen.Select(c => TextString(c)).ToArray()),
        };

        // A chosen value with no matching export in /Opt gives -1 and is dropped; the rest are
        // sorted, so /I lists ascending indexes whatever order the values were chosen in.
        List<int> selected = chosen.Select(c => options.FindIndex(o => o.Export == c)).Where(i => i >= 0).Order().ToList();
        // A combo box or an empty selection has no /I: Fill removes the entry rather than leaving
        // indexes that describe an earlier value.
        PdfArray? indexes = combo || selected.Count == 0
            ? null
            : new PdfArray(selected.Select(i => new PdfInteger(i)).ToArray());

        XfaChange? xfa = XfaFor(fieldNumber, list: !combo && (flags & (1 << 21)) != 0,
            values: (_, _, _, _) => chosen.ToArray());

        if (combo)
        {
            string shown = chosen.Count == 0
                ? ""
                : options.FirstOrDefault(o => o.Export == chosen[0]).Display ?? chosen[0];
            Fill(field, fieldNumber, value, indexes,
                (look, font, resource) => FieldAppearance.Text(look, shown, font, resource, false, false, null, false),
                shown, xfa);
            return;
        }

        List<string> displays = options.Select(o => o.Display).ToList();
        HashSet<int> set = selected.ToHashSet();
        Fill(field, fieldNumber, value, indexes,
            (look, font, resource) => FieldAppearance.List(look, displays, set, font, resource),
            string.Concat(displays), xfa);
    }

    /// <summary>Writes a field's value and its redrawn appearance as one undoable step.</summary>
    /// <remarks>
    /// <paramref name="selectedIndexes"/> is the list-choice selection; where it is null the field's
    /// <c>/I</c> is removed rather than left behind, because a stale selection would outlive the value
    /// it described.
    ///
    /// The font is the one the field's <c>/DA</c> names in the form's <c>/DR</c>. Where that font is
    /// absent, or cannot draw the text, a font this library embeds is used instead.
    /// </remarks>
    private void Fill(
        PdfDictionary field,
        int fieldNumber,
        PdfObject value,
        PdfArray? selectedIndexes,
        Func<FieldLook, FormFont, string, string> draw,
        string displayed,
        XfaChange? xfa)
    {
        List<PdfDictionary> widgets = WidgetsOf(field, fieldNumber);
        (string fontResource, double size, string colour) = ParseAppearance(InheritedText(field, "DA") ?? "/Helv 0 Tf 0 g");
        int alignment = (int)(InheritedNumber(field, "Q") ?? 0);

        PdfObject? fonts = _document.Resolve((_document.Resolve(AcroFormOf()?.Get(new PdfName("DR"))) as PdfDictionary)
            ?.Get(new PdfName("Font")));
        PdfObject? fontRef = (fonts as PdfDictionary)?.Get(new PdfName(fontResource));
        PdfDictionary? fontDict = _document.Resolve(fontRef) as PdfDictionary;

        // The fallback is picked by the /BaseFont name when the /DR entry has one, otherwise by
        // the resource name from /DA.
        EmbeddedFont fallback = EmbeddedFont.Matching((_document.Resolve(fontDict?.Get(new PdfName("BaseFont"))) as PdfName)?.Value ?? fontResource);

        FormFont active = fontDict is null ? fallback : new DocumentFont(_document, fontDict);
        // A font named in /DR but unable to draw every character of the displayed text is swapped
        // out whole for the embedded one, so one appearance never mixes two fonts.
        bool substitute = fontDict is null || !active.CanDraw(displayed);
        if (substitute)
        {
            active = fallback;
            // The embedded font and the resource the drawing names it by always travel together.
            fontResource = "KeenSans";
        }

        // Object numbers are handed out from here for the font objects first and then one
        // appearance stream per widget; all are added only when the command runs.
        int next = NextObjectNumber();
        List<PdfIndirectObject> created = new();
        // When the document's own font is used, fontRef is not null: fontDict was found through
        // it, so the null-forgiving operator holds.
        PdfObject embedded = substitute ? EmbedFont(fallback, displayed, ref next, created) : fontRef!;

        List<PdfObject?> apsBefore = widgets.Select(w => w.Get(new PdfName("AP"))).ToList();
        List<PdfDictionary> apsAfter = new();

        foreach (PdfDictionary widget in widgets)
        {
            FieldLook look = LookOf(widget, fontResource, size, colour, alignment);
            (double width, double height) = FieldAppearance.LayoutSize(look);
            string drawing = draw(look, active, fontResource);

            PdfDictionary resources = new();
            resources.Set(new PdfName(fontResource), embedded);

            PdfDictionary fontResources = new();
            fontResources.Set(new PdfName("Font"), resources);

            // The drawing is taken to bytes as Latin-1, one byte per char, so any character codes
            // the drawing wrote as single chars arrive unchanged.
            PdfStream appearance = new(FlateFilter.Encode(Encoding.Latin1.GetBytes(drawing)));
            appearance.Set(PdfName.Type, new PdfName("XObject"));
            appearance.Set(PdfName.Subtype, new PdfName("Form"));
            appearance.Set(new PdfName("BBox"), MarkupAppearance.Array(new[] { 0d, 0d, width, height }));
            appearance.Set(new PdfName("Matrix"), MarkupAppearance.Array(FieldAppearance.Matrix(look)));
            appearance.Set(PdfName.Resources, fontResources);
            appearance.Set(PdfName.Filter, new PdfName("FlateDecode"));

            // Each widget gets its own appearance stream, because the width, height, border and
            // rotation can differ between widgets of one field.
            int number = next++;
            created.Add(new PdfIndirectObject(number, 0, appearance));

            PdfDictionary entry = new();
            entry.Set(new PdfName("N"), new PdfReference(number, 0));
            apsAfter.Add(entry);
        }

        PdfObject? valueBefore = field.Get(FieldValue);
        PdfObject? indexesBefore = field.Get(new PdfName("I"));

        Execute(new Command(
            Do: () =>
            {
                // The appearance and font objects exist before any widget's /AP points at them.
                foreach (PdfIndirectObject drawn in created) _document.PutObject(drawn);
                xfa?.Do();
                field.Set(FieldValue, value);
                // Restore with a null value removes /I, which is how a combo box or empty choice
                // drops a stale selection.
                Restore(field, new PdfName("I"), selectedIndexes);
                for (int i = 0; i < widgets.Count; i++) widgets[i].Set(new PdfName("AP"), apsAfter[i]);
            },
            Undo: () =>
            {
                Restore(field, FieldValue, valueBefore);
                Restore(field, new PdfName("I"), indexesBefore);
                for (int i = 0; i < widgets.Count; i++) Restore(widgets[i], new PdfName("AP"), apsBefore[i]);
                // The created objects are removed after the widgets stop pointing at them; redo
                // puts back the same objects under the same numbers.
                foreach (PdfIndirectObject gone in created) _document.RemoveObject(gone.ObjectNumber);
                xfa?.Undo();
            }));
    }

    /// <summary>Adds the font to the document — only the glyphs the drawing names.</summary>
    /// <remarks>The font is written as a Type 0 font over a subset TrueType program, with glyph ids
    /// as character codes and a <c>/ToUnicode</c> map so the text can be read back.</remarks>
    private PdfReference EmbedFont(EmbeddedFont embedded, string text, ref int next, List<PdfIndirectObject> created)
    {
        TrueTypeFont tt = embedded.Font;

        // A character the font does not carry is not one to name.
        var glyphs = text.EnumerateRunes()
            .Select(r => (Rune: r, Glyph: tt.GlyphFor(r.Value)))
            .Where(g => g.Glyph > 0)
            .DistinctBy(g => g.Glyph)
            .OrderBy(g => g.Glyph)
            .ToList();

        string name = SubsetTag(glyphs.Select(g => g.Glyph)) + "+" + embedded.PostScriptName;

        // FontDescriptor units are thousandths; glyph metrics are in the font's own units.
        double scale = 1000d / tt.UnitsPerEm;
        byte[] program = tt.Subset(glyphs.Select(g => g.Glyph));

        PdfStream file = new(FlateFilter.Encode(program));
        file.Set(PdfName.Filter, new PdfName("FlateDecode"));
        file.Set(new PdfName("Length1"), new PdfInteger(program.Length));
        int fileNumber = next++;
        created.Add(new PdfIndirectObject(fileNumber, 0, file));

        PdfDictionary descriptor = new();
        descriptor.Set(PdfName.Type, new PdfName("FontDescriptor"));
        descriptor.Set(new PdfName("FontName"), new PdfName(name));
        // Flag value 32 is the Nonsymbolic bit of the font descriptor flags.
        descriptor.Set(new PdfName("Flags"), new PdfInteger(32));
        descriptor.Set(new PdfName("FontBBox"), MarkupAppearance.Array(new[]
        {
            tt.BoundingBox.Item1 * scale, tt.BoundingBox.Item2 * scale, tt.BoundingBox.Item3 * scale, tt.BoundingBox.Item4 * scale,
        }));
        descriptor.Set(new PdfName("ItalicAngle"), new PdfInteger(0));
        descriptor.Set(new PdfName("Ascent"), new PdfReal(Math.Round(tt.Ascent * scale)));
        descriptor.Set(new PdfName("Descent"), new PdfReal(Math.Round(tt.Descent * scale)));
        descriptor.Set(new PdfName("CapHeight"), new PdfReal(Math.Round(tt.CapHeight * scale)));

        // A guess: the writer does not measure stem width.
        descriptor.Set(new PdfName("StemV"), new PdfInteger(80));
        descriptor.Set(new PdfName("FontFile2"), new PdfReference(fileNumber, 0));
        int descriptorNumber = next++;
        created.Add(new PdfIndirectObject(descriptorNumber, 0, descriptor));

        PdfArray widths = new();
        // Written as one "glyph [width]" pair per glyph, since the glyphs kept are not contiguous;
        // the width is taken from tt.Width as it stands, without the scale used for the
        // descriptor.
        foreach ((Rune _, int glyph) in glyphs)
        {
            widths.Add(new PdfInteger(glyph));
            widths.Add(new PdfArray(new PdfObject[] { new PdfReal(Math.Round(tt.Width(glyph), 2)) }));
        }

        PdfDictionary systemInfo = new();
        systemInfo.Set(new PdfName("Registry"), new PdfString(Encoding.ASCII.GetBytes("Adobe"), PdfStringForm.Literal));
        systemInfo.Set(new PdfName("Ordering"), new PdfString(Encoding.ASCII.GetBytes("Identity"), PdfStringForm.Literal));
        systemInfo.Set(new PdfName("Supplement"), new PdfInteger(0));

        PdfDictionary descendant = new();
        descendant.Set(PdfName.Type, new PdfName("Font"));
        descendant.Set(PdfName.Subtype, new PdfName("CIDFontType2"));
        descendant.Set(new PdfName("BaseFont"), new PdfName(name));
        descendant.Set(new PdfName("CIDSystemInfo"), systemInfo);
        descendant.Set(new PdfName("FontDescriptor"), new PdfReference(descriptorNumber, 0));
        // With Identity-H encoding and an Identity CID-to-GID map, each two-byte code in the
        // drawing is itself the glyph id.
        descendant.Set(new PdfName("CIDToGIDMap"), new PdfName("Identity"));
        descendant.Set(new PdfName("DW"), new PdfInteger(1000));
        descendant.Set(new PdfName("W"), widths);
        int descendantNumber = next++;
        created.Add(new PdfIndirectObject(descendantNumber, 0, descendant));

        // One mapping per glyph, written as its own bfchar entry.
        StringBuilder cmap = new();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
            .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
            .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
            .Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // Chunks of at most 100, since a single beginbfchar block holds at most 100 mappings.
        foreach (var chunk in glyphs.Chunk(100))
        {
            cmap.Append(chunk.Length.ToString(CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach ((Rune rune, int glyph) in chunk)
            {
                // Rune carries the whole scalar, so a character outside the basic plane maps to both of its units.
                cmap.Append('<').Append(glyph.ToString("X4", CultureInfo.InvariantCulture)).Append("> <")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(rune.ToString())))
                    .Append(">\n");
            }
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");

        PdfStream cmapStream = new(FlateFilter.Encode(Encoding.ASCII.GetBytes(cmap.ToString())));
        cmapStream.Set(PdfName.Filter, new PdfName("FlateDecode"));
        int cmapNumber = next++;
        created.Add(new PdfIndirectObject(cmapNumber, 0, cmapStream));

        PdfDictionary font = new();
        font.Set(PdfName.Type, new PdfName("Font"));
        font.Set(PdfName.Subtype, new PdfName("Type0"));
        font.Set(new PdfName("BaseFont"), new PdfName(name));
        font.Set(new PdfName("Encoding"), new PdfName("Identity-H"));
        font.Set(new PdfName("DescendantFonts"), new PdfArray(new PdfObject[] { new PdfReference(descendantNumber, 0) }));
        font.Set(new PdfName("ToUnicode"), new PdfReference(cmapNumber, 0));
        int fontNumber = next++;
        created.Add(new PdfIndirectObject(fontNumber, 0, font));

        return new PdfReference(fontNumber, 0);
    }

    /// <summary>Six capital letters derived from the glyphs a subset holds, as a subset font's name begins with.</summary>
    private static string SubsetTag(IEnumerable<int> glyphs)
    {
        uint hash = 2166136261;
        foreach (int glyph in glyphs)
        {
            // FNV-1a over the glyph ids, so the same subset always gets the same tag and a
            // different subset almost always a different one.
            hash = (hash ^ (uint)glyph) * 16777619;
        }

        char[] tag = new char[6];
        for (int i = 0; i < 6; i++)
        {
            // Six base-26 digits of the hash, each a letter A to Z, giving the usual six-capital
            // subset prefix.
            tag[i] = (char)('A' + hash % 26);
            hash /= 26;
        }
        return new string(tag);
    }

    /// <summary>How one widget is to be drawn: its size, font, colours, border and rotation.</summary>
    private FieldLook LookOf(PdfDictionary widget, string font, double size, string colour, int alignment)
    {
        double width = 0;
        double height = 0;
        if (_document.Resolve(widget.Get(new PdfName("Rect"))) is PdfArray rect && rect.Count >= 4)
        {
            width = Math.Abs(Coordinate(rect[2]) - Coordinate(rect[0]));
            height = Math.Abs(Coordinate(rect[3]) - Coordinate(rect[1]));
        }

        PdfDictionary? characteristics = _document.Resolve(widget.Get(new PdfName("MK"))) as PdfDictionary;

        double[]? Colours(string key)
            => _document.Resolve(characteristics?.Get(new PdfName(key))) is PdfArray { Count: > 0 } array
                ? array.Items.Select(item => Coordinate(item)).ToArray()
                : null;

        double[]? border = Colours("BC");
        // No border colour means no border, so width 0; with a border colour but no /BS /W, width
        // 1.
        double borderWidth = border is null
            ? 0
            : _document.Resolve((_document.Resolve(widget.Get(new PdfName("BS"))) as PdfDictionary)?.Get(new PdfName("W"))) is PdfNumber w
                ? w.AsDouble
                : 1;
        int rotation = _document.Resolve(characteristics?.Get(new PdfName("R"))) is PdfNumber r
            ? ((int)r.AsDouble % 360 + 360) % 360
            : 0;

        return new FieldLook(width, height, font, size, colour, alignment, rotation, Colours("BG"), border, borderWidth);
    }

    /// <summary>Reads a default appearance string: the font resource, its size and the colour operator.</summary>
    public static (string, double, string) ParseAppearance(string appearance)
    {
        string[] tokens = appearance.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        string font = "Helv";
        double size = 0;
        string colour = "0 g";

        for (int i = 0; i < tokens.Length; i++)
        {
            // The font and size are the two tokens before Tf, and only when the first is a name; a
            // later Tf overrides an earlier one.
            if (tokens[i] == "Tf" && i >= 2 && tokens[i - 2].StartsWith('/'))
            {
                font = tokens[i - 2][1..];
                size = double.TryParse(tokens[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
            }
            else if (tokens[i] is "g" or "rg" or "k")
            {
                int operands = tokens[i] switch
                {
                    "g" => 1,
                    "rg" => 3,
                    _ => 4,
                };
                // The colour operator is kept together with its operands, the last colour operator
                // in the string winning; one with too few tokens before it is ignored.
                if (i >= operands)
                {
                    colour = string.Join(' ', tokens[(i - operands)..(i + 1)]);
                }
            }
        }
        return (font, size, colour);
    }

    private PdfDictionary FieldAt(int fieldNumber)
        => _document.Resolve(new PdfReference(fieldNumber, 0)) as PdfDictionary
           ?? throw new ArgumentException("There is no such field.", nameof(fieldNumber));

    private PdfDictionary? AcroFormOf()
        => _document.Resolve((_document.Resolve(_document.Root) as PdfDictionary)?.Get(new PdfName("AcroForm"))) as PdfDictionary;

    /// <summary>A field entry as inherited from its parents; <c>/DA</c> and <c>/Q</c> fall back to the form's own.</summary>
    private PdfObject? Inherited(PdfDictionary field, string key)
    {
        PdfName name = new(key);
        PdfDictionary? node = field;
        // At most 32 levels up, so a /Parent cycle cannot loop for ever.
        for (int depth = 0; node is not null && depth < 32; depth++)
        {
            PdfObject? value = node.Get(name);
            if (value is not null)
            {
                return _document.Resolve(value);
            }
            node = _document.Resolve(node.Get(PdfName.Parent)) as PdfDictionary;
        }

        // Only /DA and /Q fall back to the form dictionary; every other key is null when no field
        // in the chain has it.
        if (key is not ("DA" or "Q"))
        {
            return null;
        }
        return _document.Resolve(AcroFormOf()?.Get(name));
    }

    private string? InheritedText(PdfDictionary field, string key)
        => Inherited(field, key) is PdfString text ? Decode(text) : null;

    private double? InheritedNumber(PdfDictionary field, string key)
        => Inherited(field, key) is PdfNumber number ? number.AsDouble : null;

    private string? Decode(PdfObject? value) => _document.Resolve(value) switch
    {
        PdfString text => TextStrings.Decode(text),
        PdfName name => name.Value,
        _ => null,
    };

    // ---- Notes ---------------------------------------------------------------------------------------

    /// <summary>Adds a sticky note to a page, with a closed popup to show its text.</summary>
    /// <returns>The object number of the note.</returns>
    public int AddNote(int index, ImagePlacement at, string text, MarkupColour colour, DateTimeOffset when, string? author = null)
    {
        RequireIndex(index);
        ArgumentNullException.ThrowIfNull(text);

        PdfDictionary page = ResolvePage(index);
        PdfReference pageReference = (PdfReference)_kids[index];
        ImagePlacement placed = InPageSpace(page, at);

        int next = NextObjectNumber();
        int appearanceNumber = next++;
        int noteNumber = next++;
        int popupNumber = next++;

        // The appearance is drawn from the placement as given, turned by its quarter turns; only
        // the rectangle uses the shifted position.
        PdfIndirectObject appearance = new(appearanceNumber, 0, NoteAppearance.Build(colour, at.Quarters));
        PdfDictionary appearances = new();
        appearances.Set(Normal, new PdfReference(appearanceNumber, 0));
        string date = ModificationDate.PdfDate(when);

        PdfDictionary note = new();
        note.Set(PdfName.Type, Annot);
        note.Set(PdfName.Subtype, new PdfName("Text"));
        note.Set(Rect, MarkupAppearance.Array(new[] { placed.X, placed.Y, placed.X + placed.Width, placed.Y + placed.Height }));
        note.Set(IconName, Comment);
        note.Set(ColourKey, MarkupAppearance.Array(new[] { colour.R, colour.G, colour.B }));
        note.Set(Flags, new PdfInteger(PrintFlag));
        note.Set(PageKey, pageReference);
        note.Set(Name, new PdfString(Encoding.ASCII.GetBytes($"keen-{Guid.NewGuid():N}"), PdfStringForm.Literal));
        note.Set(Created, new PdfString(Encoding.ASCII.GetBytes(date), PdfStringForm.Literal));
        note.Set(Modified, new PdfString(Encoding.ASCII.GetBytes(date), PdfStringForm.Literal));
        if (!string.IsNullOrWhiteSpace(author))
        {
            note.Set(Author, TextString(author.Trim()));
        }
        note.Set(PdfName.Contents, TextString(text));
        // The note starts closed, with its popup closed too.
        note.Set(Open, PdfBoolean.False);
        note.Set(Popup, new PdfReference(popupNumber, 0));
        note.Set(Appearance, appearances);

        PdfDictionary popup = new();
        popup.Set(PdfName.Type, Annot);
        popup.Set(PdfName.Subtype, Popup);
        popup.Set(Rect, PopupRect(page, placed));
        popup.Set(PdfName.Parent, new PdfReference(noteNumber, 0));
        popup.Set(Open, PdfBoolean.False);
        // Flags 0 on the popup: it is not set to print.
        popup.Set(Flags, new PdfInteger(0));

        PdfIndirectObject noteObject = new(noteNumber, 0, note);
        PdfIndirectObject popupObject = new(popupNumber, 0, popup);
        PdfObject? before = page.Get(Annots);
        PdfArray after = AnnotationsWith(page, new PdfReference(noteNumber, 0), null);
        // The popup is listed right after the note, at the end of the page's list.
        after.Add(new PdfReference(popupNumber, 0));

        Execute(new Command(
            Do: () =>
            {
                _document.PutObject(appearance);
                _document.PutObject(noteObject);
                _document.PutObject(popupObject);
                page.Set(Annots, after);
            },
            Undo: () =>
            {
                // The page stops listing the note and popup before their objects are removed.
                Restore(page, Annots, before);
                _document.RemoveObject(popupNumber);
                _document.RemoveObject(noteNumber);
                _document.RemoveObject(appearanceNumber);
            }));
        return noteNumber;
    }

    /// <summary>Changes a note's text; empty text removes it.</summary>
    /// <returns>The note's new object number.</returns>
    public int SetNote(int index, int objectNumber, string text, DateTimeOffset when)
    {
        // Only the note itself is changed; its popup and replies are copied unchanged under new
        // numbers.
        return Replace(index, objectNumber, (role, copy) =>
        {
            if (role != Role.Annotation)
            {
                return;
            }
            // Null or empty text removes /Contents rather than storing an empty string.
            if (string.IsNullOrEmpty(text))
            {
                copy.Remove(PdfName.Contents);
            }
            else
            {
                copy.Set(PdfName.Contents, TextString(text));
            }
            // Only the change date is updated; the creation date is copied as it was.
            copy.Set(Modified, new PdfString(Encoding.ASCII.GetBytes(ModificationDate.PdfDate(when)), PdfStringForm.Literal));
        });
    }

    /// <summary>Moves an annotation, with its popup, so that its lower-left corner is at the given place.</summary>
    /// <param name="madeAt">Where the note was made, for a callout line drawn from there to the moved note.</param>
    /// <returns>The annotation's new object number.</returns>
    public int MoveAnnotation(int index, int objectNumber, double left, double bottom, QuadPoint? madeAt = null)
    {
        RequireIndex(index);
        PageAnnotation current = AnnotationsOn(index).FirstOrDefault(a => a.ObjectNumber == objectNumber)
            ?? throw new ArgumentException("That annotation is not on this page.", nameof(objectNumber));
        // The move is a shift of every rectangle by the same amount, so the annotation keeps its
        // size and its popup keeps its place beside it.
        double dx = left - current.Left;
        double dy = bottom - current.Bottom;

        int moved = 0;
        Batch(() =>
        {
            // An existing callout points at the old number, so it is taken off the page before the
            // note is renumbered.
            if (CalloutOf(ResolvePage(index), objectNumber) is int callout)
            {
                TakeOff(index, callout);
            }

            moved = Replace(index, objectNumber, (role, copy) =>
            {
                // Replies keep their place; only the annotation and its popup move.
                if (role == Role.Reply)
                {
                    return;
                }
                if (_document.Resolve(copy.Get(Rect)) is PdfArray rect && rect.Count >= 4)
                {
                    copy.Set(Rect, MarkupAppearance.Array(new[]
                    {
                        Coordinate(rect[0]) + dx, Coordinate(rect[1]) + dy, Coordinate(rect[2]) + dx, Coordinate(rect[3]) + dy,
                    }));
                }
            });

            if (madeAt is QuadPoint point)
            {
                // The new line runs to where a line from madeAt toward the middle of the moved box
                // first meets its edge. Both are given relative to the visible corner.
                AddCallout(index, moved, point, EdgeToward(point,
                    (left, bottom, left + current.Right - current.Left, bottom + current.Top - current.Bottom)));
            }
        });
        // The caller must use this new number: the annotation and its popup now live under new
        // object numbers.
        return moved;
    }

    /// <summary>The callout line drawn to a note, if it has one.</summary>
    private int? CalloutOf(PdfDictionary page, int note)
    {
        foreach (PdfReference reference in AnnotationReferences(page))
        {
            if (_document.Resolve(reference) is PdfDictionary annotation && IsCallout(annotation) && PointsAt(annotation, InReplyTo, note))
            {
                return reference.ObjectNumber;
            }
        }
        return null;
    }

    private bool IsCallout(PdfDictionary annotation)
        => (_document.Resolve(annotation.Get(PdfName.Subtype)) as PdfName)?.Value == "Line"
           && (_document.Resolve(annotation.Get(ReplyType)) as PdfName)?.Value == Group.Value
           && annotation.Get(InReplyTo) is PdfReference;

    /// <summary>Takes one annotation out of a page's list, leaving its object where it is.</summary>
    private void TakeOff(int index, int objectNumber)
    {
        PdfDictionary page = ResolvePage(index);
        PdfObject? before = page.Get(Annots);
        PdfArray after = AnnotationsWith(page, null, objectNumber);

        Execute(new Command(
            Do: () => page.Set(Annots, after),
            Undo: () => Restore(page, Annots, before)));
    }

    /// <summary>Where a line from <paramref name="from"/> towards the middle of a box first meets the box.</summary>
    internal static QuadPoint EdgeToward(QuadPoint from, (double Left, double Bottom, double Right, double Top) box)
    {
        double middleX = (box.Left + box.Right) / 2;
        double middleY = (box.Bottom + box.Top) / 2;
        double dx = middleX - from.X;
        double dy = middleY - from.Y;

        double t = 0;
        // Each axis gives the fraction of the way to the box's near edge; the larger one is where
        // the line enters the box.
        if (dx != 0)
        {
            t = Math.Max(t, ((dx > 0 ? box.Left : box.Right) - from.X) / dx);
        }
        if (dy != 0)
        {
            t = Math.Max(t, ((dy > 0 ? box.Bottom : box.Top) - from.Y) / dy);
        }
        // Clamped to 0..1: a starting point inside the box gives itself, and a point on the middle
        // gives the middle.
        t = Math.Clamp(t, 0, 1);
        return new QuadPoint(from.X + dx * t, from.Y + dy * t);
    }

    /// <summary>Draws a callout line from where a note was made to the note, listed just before it.</summary>
    private void AddCallout(int index, int note, QuadPoint madeAt, QuadPoint iconMiddle)
    {
        PdfDictionary page = ResolvePage(index);
        PdfReference pageReference = (PdfReference)_kids[index];
        (double offsetX, double offsetY) = VisibleCorner(page);
        // Both ends arrive relative to the visible corner and are shifted into the page's own
        // coordinates.
        QuadPoint start = new(madeAt.X + offsetX, madeAt.Y + offsetY);
        QuadPoint end = new(iconMiddle.X + offsetX, iconMiddle.Y + offsetY);
        (double Left, double Bottom, double Right, double Top) box = (
            Math.Min(start.X, end.X) - 3,
            Math.Min(start.Y, end.Y) - 3,
            Math.Max(start.X, end.X) + 3,
            Math.Max(start.Y, end.Y) + 3);

        int next = NextObjectNumber();
        int appearanceNumber = next++;
        int lineNumber = next++;

        PdfIndirectObject appearance = new(appearanceNumber, 0, NoteAppearance.Callout(start, end, box));
        PdfDictionary appearances = new();
        appearances.Set(Normal, new PdfReference(appearanceNumber, 0));

        PdfDictionary line = new();
        line.Set(PdfName.Type, Annot);
        line.Set(PdfName.Subtype, new PdfName("Line"));
        line.Set(Rect, MarkupAppearance.Array(new[] { box.Left, box.Bottom, box.Right, box.Top }));
        line.Set(LineKey, MarkupAppearance.Array(new[] { start.X, start.Y, end.X, end.Y }));
        line.Set(LineEndings, new PdfArray(new PdfObject[] { new PdfName("Circle"), new PdfName("None") }));
        line.Set(ColourKey, MarkupAppearance.Array(new[] { 0.55, 0.42, 0.05 }));
        line.Set(InteriorColour, MarkupAppearance.Array(new[] { 0.55, 0.42, 0.05 }));
        line.Set(Flags, new PdfInteger(PrintFlag));
        line.Set(PageKey, pageReference);
        line.Set(InReplyTo, new PdfReference(note, 0));
        line.Set(ReplyType, Group);
        line.Set(Appearance, appearances);

        PdfIndirectObject lineObject = new(lineNumber, 0, line);
        PdfObject? before = page.Get(Annots);
        PdfArray after = new();
        if (_document.Resolve(before) is PdfArray existing)
        {
            foreach (PdfObject item in existing.Items)
            {
                // The line is listed just before its note, so the note is drawn above it; a page
                // whose list does not hold the note gets no line listed.
                if (item is PdfReference reference && reference.ObjectNumber == note)
                {
                    after.Add(new PdfReference(lineNumber, 0));
                }
                after.Add(item);
            }
        }

        Execute(new Command(
            Do: () =>
            {
                _document.PutObject(appearance);
                _document.PutObject(lineObject);
                page.Set(Annots, after);
            },
            Undo: () =>
            {
                Restore(page, Annots, before);
                _document.RemoveObject(lineNumber);
                _document.RemoveObject(appearanceNumber);
            }));
    }

    /// <summary>
    /// Changes an annotation by replacing it, its popup and its replies with changed copies under new
    /// numbers, so that undo only has to put the page's list back.
    /// </summary>
    /// <returns>The annotation's new object number.</returns>
    private int Replace(int index, int objectNumber, Action<Role, PdfDictionary> change)
    {
        RequireIndex(index);
        PdfDictionary page = ResolvePage(index);
        if (!AnnotationReferences(page).Any(r => r.ObjectNumber == objectNumber)
            || _document.Resolve(new PdfReference(objectNumber, 0)) is not PdfDictionary)
        {
            throw new ArgumentException("That annotation is not on this page.", nameof(objectNumber));
        }

        int next = NextObjectNumber();
        // The first new number goes to the annotation itself; popups and replies follow in list
        // order.
        Dictionary<int, int> renumbered = new() { [objectNumber] = next++ };
        foreach (PdfReference reference in AnnotationReferences(page))
        {
            if (reference.ObjectNumber == objectNumber)
            {
                continue;
            }
            // Only direct popups and replies are renumbered; replies to those replies keep
            // pointing at old numbers.
            if (_document.Resolve(reference) is PdfDictionary other
                && (PointsAt(other, PdfName.Parent, objectNumber) || PointsAt(other, InReplyTo, objectNumber)))
            {
                renumbered[reference.ObjectNumber] = next++;
            }
        }

        List<PdfIndirectObject> copies = new();
        foreach ((int original, int number) in renumbered)
        {
            PdfDictionary source = (PdfDictionary)_document.Resolve(new PdfReference(original, 0))!;
            Role role = original == objectNumber
                ? Role.Annotation
                : PointsAt(source, PdfName.Parent, objectNumber) ? Role.Popup : Role.Reply;
            // Every reference in the copy to a renumbered object points at its new number, so the
            // popup's /Parent and the note's /Popup follow each other.
            PdfDictionary copy = Retargeted(source, renumbered);
            change(role, copy);
            copies.Add(new PdfIndirectObject(number, 0, copy));
        }

        PdfObject? before = page.Get(Annots);
        PdfArray after = new();
        if (_document.Resolve(before) is PdfArray existing)
        {
            foreach (PdfObject item in existing.Items)
            {
                // Entries keep their places; only renumbered references are swapped for the new
                // ones.
                after.Add(item is PdfReference reference && renumbered.TryGetValue(reference.ObjectNumber, out int number)
                    ? new PdfReference(number, 0)
                    : item);
            }
        }

        Execute(new Command(
            Do: () =>
            {
                // The old objects are not removed: undo puts the list back and the old numbers are
                // still there.
                foreach (PdfIndirectObject copy in copies) _document.PutObject(copy);
                page.Set(Annots, after);
            },
            Undo: () =>
            {
                Restore(page, Annots, before);
                foreach (PdfIndirectObject copy in copies) _document.RemoveObject(copy.ObjectNumber);
            }));
        return renumbered[objectNumber];
    }

    /// <summary>The annotations a person placed on a page, relative to its visible corner.</summary>
    /// <remarks>Links, form widgets, popups, hidden annotations and callout lines are left out.</remarks>
    public IReadOnlyList<PageAnnotation> AnnotationsOn(int index)
    {
        RequireIndex(index);
        PdfDictionary page = ResolvePage(index);
        (double offsetX, double offsetY) = VisibleCorner(page);

        List<PageAnnotation> found = new();
        foreach (PdfReference reference in AnnotationReferences(page))
        {
            if (_document.Resolve(reference) is not PdfDictionary annotation)
            {
                continue;
            }
            string? subtype = (_document.Resolve(annotation.Get(PdfName.Subtype)) as PdfName)?.Value;
            if (subtype is null or "Link" or "Widget" or "Popup")
            {
                continue;
            }
            if (_document.Resolve(annotation.Get(Rect)) is not PdfArray rect || rect.Count < 4)
            {
                continue;
            }
            // Bit 2 of /F (value 2) is the hidden flag.
            if (_document.Resolve(annotation.Get(Flags)) is PdfInteger flags && (flags.Value & 2) != 0)
            {
                continue; // hidden
            }
            if (IsCallout(annotation))
            {
                continue;
            }

            double x1 = Coordinate(rect[0]);
            double y1 = Coordinate(rect[1]);
            double x2 = Coordinate(rect[2]);
            double y2 = Coordinate(rect[3]);
            found.Add(new PageAnnotation(
                reference.ObjectNumber,
                subtype,
                Math.Min(x1, x2) - offsetX,
                Math.Min(y1, y2) - offsetY,
                Math.Max(x1, x2) - offsetX,
                Math.Max(y1, y2) - offsetY,
                Text(annotation.Get(PdfName.Contents)) ?? "",
                Text(annotation.Get(Author)) ?? "",
                Text(annotation.Get(Modified)) ?? "",
                QuadsOf(annotation, offsetX, offsetY),
                AnchorOf(page, reference.ObjectNumber, offsetX, offsetY),
                ColourOf(annotation)));
        }
        return found;
    }

    private string? Text(PdfObject? value)
        => _document.Resolve(value) is PdfString text && TextStrings.Decode(text) is { Length: > 0 } decoded
            ? decoded
            : null;

    private IReadOnlyList<TextQuad> QuadsOf(PdfDictionary annotation, double offsetX, double offsetY)
    {
        if (_document.Resolve(annotation.Get(QuadPointsKey)) is not PdfArray points || points.Count < 8)
        {
            return Array.Empty<TextQuad>();
        }

        List<TextQuad> quads = new(points.Count / 8);
        // Eight numbers per quad; a trailing run of fewer than eight is ignored.
        for (int i = 0; i + 7 < points.Count; i += 8)
        {
            QuadPoint Point(int at) => new(Coordinate(points[i + at]) - offsetX, Coordinate(points[i + at + 1]) - offsetY);
            // The points at 0, 2, 4 and 6 are taken as upper left, upper right, lower left and
            // lower right.
            quads.Add(new TextQuad(Point(0), Point(2), Point(4), Point(6)));
        }
        return quads;
    }

    /// <summary>An annotation's colour as RGB, from a grey, RGB or CMYK entry.</summary>
    private MarkupColour? ColourOf(PdfDictionary annotation)
    {
        if (_document.Resolve(annotation.Get(ColourKey)) is not PdfArray colour)
        {
            return null;
        }

        // Components outside 0..1 are clamped, and one that is not a number reads as 0.
        double At(int i) => Math.Clamp(Coordinate(colour[i]), 0, 1);

        return colour.Count switch
        {
            1 => new MarkupColour(At(0), At(0), At(0)),
            3 => new MarkupColour(At(0), At(1), At(2)),
            4 => new MarkupColour((1 - At(0)) * (1 - At(3)), (1 - At(1)) * (1 - At(3)), (1 - At(2)) * (1 - At(3))),
            _ => null,
        };
    }

    /// <summary>Where a note's callout line starts, relative to the page's visible corner.</summary>
    private QuadPoint? AnchorOf(PdfDictionary page, int note, double offsetX, double offsetY)
    {
        if (CalloutOf(page, note) is int callout
            && _document.Resolve(new PdfReference(callout, 0)) is PdfDictionary line
            && _document.Resolve(line.Get(LineKey)) is PdfArray points
            && points.Count >= 4)
        {
            return new QuadPoint(Coordinate(points[0]) - offsetX, Coordinate(points[1]) - offsetY);
        }
        return null;
    }

    private bool PointsAt(PdfDictionary annotation, PdfName key, int objectNumber)
        => annotation.Get(key) is PdfReference reference && reference.ObjectNumber == objectNumber;

    /// <summary>A copy of a dictionary with its references to renumbered objects pointed at the new numbers.</summary>
    private static PdfDictionary Retargeted(PdfDictionary source, IReadOnlyDictionary<int, int> renumbered)
    {
        PdfDictionary copy = new();
        foreach (PdfName key in source.Keys)
        {
            PdfObject? value = source.Get(key);
            copy.Set(key, value is PdfReference reference && renumbered.TryGetValue(reference.ObjectNumber, out int number)
                ? new PdfReference(number, 0)
                : value);
        }
        return copy;
    }

    /// <summary>Where a note's popup opens: beside the icon, kept on the page.</summary>
    private PdfArray PopupRect(PdfDictionary page, ImagePlacement icon)
    {
        PdfArray? box = _document.Resolve(page.Get(PdfName.CropBox)) as PdfArray
                        ?? _document.Resolve(page.Get(PdfName.MediaBox)) as PdfArray;
        // With no usable page box, the right edge is taken to be 220 past the icon's left side.
        double right = box is { Count: >= 4 } ? Math.Max(Coordinate(box[0]), Coordinate(box[2])) : icon.X + 220;
        double bottom = box is { Count: >= 4 } ? Math.Min(Coordinate(box[1]), Coordinate(box[3])) : 0;
        // The 200-wide popup starts at the icon's right edge unless that would pass the page's
        // right edge, in which case it is moved left to end there.
        double left = Math.Min(icon.X + icon.Width, right - 200);
        double top = icon.Y + icon.Height;
        // 120 high below the icon's top, but never below the page's bottom edge.
        return MarkupAppearance.Array(new[] { left, Math.Max(bottom, top - 120), left + 200, top });
    }

    // ---- Bookmarks -----------------------------------------------------------------------------------

    /// <summary>Adds a top-level bookmark to a page of this document.</summary>
    /// <param name="before">The bookmark to put it in front of; at the end when absent or not found.</param>
    /// <returns>The object number of the new bookmark.</returns>
    public int AddBookmark(string title, PageTarget target, int? before = null)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(target);

        bool known = false;
        foreach (PdfObject kid in _kids.Items)
        {
            known |= kid is PdfReference reference && reference.ObjectNumber == target.PageObjectNumber;
        }
        if (!known)
        {
            throw new ArgumentException("A bookmark can only go to a page this document has.", nameof(target));
        }

        int itemNumber = 0;
        // Runs inside EditOutline, so the new item, the root and the relinked siblings are one
        // undoable step.
        EditOutline(() =>
        {
            (PdfDictionary root, PdfReference rootReference) = OutlineRoot(create: true)!.Value;

            PdfDictionary item = new();
            item.Set(Title, Encode(title));
            item.Set(PdfName.Parent, rootReference);
            item.Set(Dest, new PdfArray(new PdfObject[]
            {
                new PdfReference(target.PageObjectNumber, 0), Xyz, Number(target.Left), Number(target.Top), PdfNull.Instance,
            }));

            // The item is put into the document at once, not by the command; undo unlinks it, and
            // WriteWithoutOrphans leaves it out of a save.
            itemNumber = NextObjectNumber();
            PdfReference itemReference = new(itemNumber, 0);
            _document.PutObject(new PdfIndirectObject(itemNumber, 0, item));

            List<(PdfReference Reference, PdfDictionary Node)> siblings = Children(root);
            // before not given, or not among the top-level bookmarks, puts the new one last.
            int at = before is int number ? siblings.FindIndex(s => s.Reference.ObjectNumber == number) : -1;
            if (at < 0)
            {
                at = siblings.Count;
            }
            siblings.Insert(at, (itemReference, item));
            Relink(root, siblings);
        });
        return itemNumber;
    }

    /// <summary>Gives a bookmark a new title.</summary>
    public void RenameBookmark(int objectNumber, string title)
    {
        ArgumentNullException.ThrowIfNull(title);
        EditOutline(() => FindBookmark(objectNumber).Item.Set(Title, Encode(title)));
    }

    /// <summary>Takes a bookmark, and everything under it, out of the outline.</summary>
    public void RemoveBookmark(int objectNumber)
    {
        EditOutline(() =>
        {
            // Throws if the bookmark is not in the outline; EditOutline then restores the links
            // and nothing is recorded.
            PdfDictionary parent = FindBookmark(objectNumber).Parent;
            List<(PdfReference Reference, PdfDictionary Node)> siblings = Children(parent);
            // The removed node's own children stay under it and leave the outline along with it.
            siblings.RemoveAll(s => s.Reference.ObjectNumber == objectNumber);
            Relink(parent, siblings);
        });
    }

    /// <summary>Runs an outline change as one undoable step, recording the outline's links before and after.</summary>
    private void EditOutline(Action change)
    {
        OutlineLinks before = OutlineLinks.Take(this);
        try
        {
            change();
            // Counts are recomputed inside the try, so a failure there restores the links too.
            Recount();
        }
        catch
        {
            // Every link entry put back as it was before change ran, so a failed edit leaves no
            // half-linked outline.
            before.Restore(this);
            throw;
        }
        OutlineLinks after = OutlineLinks.Take(this);

        Execute(new Command(
            Do: () => after.Restore(this),
            Undo: () => before.Restore(this)));
    }

    private PdfDictionary Catalog
        => _document.Resolve(_document.Root) as PdfDictionary
           ?? throw new PdfFormatException("Document has no catalog");

    /// <summary>The outline's root and its reference, made when <paramref name="create"/> asks for it.</summary>
    private (PdfDictionary Root, PdfReference Reference)? OutlineRoot(bool create)
    {
        PdfDictionary catalog = Catalog;
        PdfObject? entry = catalog.Get(Outlines);
        // An /Outlines reference is used as it is, so its number stays the same.
        if (entry is PdfReference reference && _document.Resolve(reference) is PdfDictionary referenced)
        {
            return (referenced, reference);
        }

        if (!create && _document.Resolve(entry) is not PdfDictionary)
        {
            return null;
        }

        // A direct outline dictionary, or none, becomes a new indirect object when create is set,
        // since bookmarks point at the root by reference.
        PdfDictionary root = _document.Resolve(entry) as PdfDictionary ?? new PdfDictionary();
        if (!create)
        {
            // Without create a direct root is returned with reference 0 0, which is only read from
            // and never written as a link.
            return (root, new PdfReference(0, 0));
        }

        if (!root.ContainsKey(PdfName.Type))
        {
            root.Set(PdfName.Type, Outlines);
        }
        int number = NextObjectNumber();
        _document.PutObject(new PdfIndirectObject(number, 0, root));
        PdfReference made = new(number, 0);
        catalog.Set(Outlines, made);
        return (root, made);
    }

    /// <summary>An outline node's children, in order, stopping at a cycle or a broken link.</summary>
    private List<(PdfReference Reference, PdfDictionary Node)> Children(PdfDictionary node) => Children(_document, node);

    /// <inheritdoc cref="Children(PdfDictionary)"/>
    internal static List<(PdfReference Reference, PdfDictionary Node)> Children(PdfDocument document, PdfDictionary node)
    {
        List<(PdfReference Reference, PdfDictionary Node)> children = new();
        HashSet<int> seen = new();
        PdfObject? at = node.Get(First);
        // Stops at a number seen before, at the first entry that is not a reference and at
        // MaxOutlineItems children, so a broken /Next chain cannot loop.
        while (at is PdfReference reference && seen.Add(reference.ObjectNumber) && children.Count < MaxOutlineItems)
        {
            if (document.Resolve(reference) is not PdfDictionary child)
            {
                break;
            }
            children.Add((reference, child));
            at = child.Get(Next);
        }
        return children;
    }

    /// <summary>Every node of the outline, the root first.</summary>
    private List<PdfDictionary> Tree(PdfDictionary root)
    {
        List<PdfDictionary> nodes = new() { root };
        // Nodes are compared by object identity, so a node reached twice through the outline is
        // visited only once.
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance) { root };
        Stack<(PdfDictionary Node, int Depth)> pending = new();
        pending.Push((root, 0));
        while (pending.Count > 0 && nodes.Count < MaxOutlineItems)
        {
            (PdfDictionary node, int depth) = pending.Pop();
            // Nodes deeper than MaxOutlineDepth are listed but their children are not, which
            // bounds the walk.
            if (depth >= MaxOutlineDepth)
            {
                continue;
            }
            foreach (var (_, child) in Children(node))
            {
                if (seen.Add(child))
                {
                    nodes.Add(child);
                    pending.Push((child, depth + 1));
                }
            }
        }
        return nodes;
    }

    private (PdfDictionary Item, PdfDictionary Parent) FindBookmark(int objectNumber)
    {
        if (OutlineRoot(false) is { } outline)
        {
            foreach (PdfDictionary parent in Tree(outline.Root))
            {
                foreach ((PdfReference reference, PdfDictionary item) in Children(parent))
                {
                    if (reference.ObjectNumber == objectNumber)
                    {
                        return (item, parent);
                    }
                }
            }
        }
        throw new ArgumentException("There is no such bookmark in this document.", nameof(objectNumber));
    }

    /// <summary>Writes a node's children back as a linked list, in the order given.</summary>
    private void Relink(PdfDictionary parent, List<(PdfReference Reference, PdfDictionary Node)> children)
    {
        // A node left with no children loses /First and /Last; its /Count is settled by Recount.
        if (children.Count == 0)
        {
            parent.Remove(First);
            parent.Remove(Last);
            return;
        }

        parent.Set(First, children[0].Reference);
        parent.Set(Last, children[^1].Reference);
        for (int i = 0; i < children.Count; i++)
        {
            PdfDictionary child = children[i].Node;
            // The first child loses /Prev and the last loses /Next, so stale links from an earlier
            // order do not remain.
            if (i > 0) child.Set(Prev, children[i - 1].Reference);
            else child.Remove(Prev);
            if (i < children.Count - 1) child.Set(Next, children[i + 1].Reference);
            else child.Remove(Next);
        }
    }

    /// <summary>Recomputes every outline <c>/Count</c>, keeping each node open or closed as it was.</summary>
    private void Recount()
    {
        if (OutlineRoot(false) is not { } outline)
        {
            return;
        }
        PdfDictionary root = outline.Root;

        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
        int Visible(PdfDictionary node, int depth)
        {
            if (depth >= MaxOutlineDepth || !seen.Add(node))
            {
                return 0;
            }
            int visible = 0;
            foreach (var (_, child) in Children(node))
            {
                int below = Visible(child, depth + 1);
                // A node counts as open only when its /Count is positive; a new node without
                // /Count counts as closed.
                bool open = _document.Resolve(child.Get(PdfName.Count)) is PdfInteger count && count.Value > 0;
                if (below == 0)
                {
                    // A node with no children has no /Count at all.
                    child.Remove(PdfName.Count);
                }
                else
                {
                    // An open node's count is the number of descendants that are showing; a closed
                    // one's is the negative of what would show once opened.
                    child.Set(PdfName.Count, new PdfInteger(open ? below : -below));
                }
                // Each child counts once, plus its visible descendants only when it is open. Two
                // children, one open with three showing below it, give 5.
                visible += 1 + (open ? below : 0);
            }
            return visible;
        }

        int total = Visible(root, 0);
        if (total > 0)
        {
            root.Set(PdfName.Count, new PdfInteger(total));
        }
        else
        {
            // An outline with nothing showing drops the root's /Count rather than storing 0.
            root.Remove(PdfName.Count);
        }
    }

    /// <summary>
    /// Titles are trimmed before being stored.
    /// </summary>
    private static PdfString Encode(string title) => TextString(title.Trim());

    /// <summary>
    /// A missing coordinate is written as null, which keeps that coordinate unchanged when the
    /// bookmark is followed.
    /// </summary>
    private static PdfObject Number(double? value) => value is double number ? new PdfReal(number) : PdfNull.Instance;

    private static readonly PdfName Annots = new("Annots");
    private static readonly PdfName Annot = new("Annot");
    private static readonly PdfName Rect = new("Rect");
    private static readonly PdfName QuadPointsKey = new("QuadPoints");
    private static readonly PdfName ColourKey = new("C");
    private static readonly PdfName Flags = new("F");
    private static readonly PdfName PageKey = new("P");
    private static readonly PdfName Name = new("NM");
    private static readonly PdfName Modified = new("M");
    private static readonly PdfName Created = new("CreationDate");
    private static readonly PdfName Author = new("T");
    private static readonly PdfName Appearance = new("AP");
    private static readonly PdfName Normal = new("N");
    private static readonly PdfName AppearanceState = new("AS");
    private static readonly PdfName FieldValue = new("V");
    private static readonly PdfName XObject = new("XObject");
    private static readonly PdfName FieldKids = new("Kids");
    private static readonly PdfName FieldName = new("T");
    private static readonly PdfName Off = new("Off");
    private static readonly PdfName Popup = new("Popup");
    private static readonly PdfName Open = new("Open");
    private static readonly PdfName IconName = new("Name");
    private static readonly PdfName Comment = new("Comment");
    private static readonly PdfName InReplyTo = new("IRT");
    private static readonly PdfName ReplyType = new("RT");
    private static readonly PdfName Group = new("Group");
    private static readonly PdfName LineKey = new("L");
    private static readonly PdfName LineEndings = new("LE");
    private static readonly PdfName InteriorColour = new("IC");
    private static readonly PdfName Outlines = new("Outlines");
    private static readonly PdfName First = new("First");
    private static readonly PdfName Last = new("Last");
    private static readonly PdfName Next = new("Next");
    private static readonly PdfName Prev = new("Prev");
    private static readonly PdfName Title = new("Title");
    private static readonly PdfName Dest = new("Dest");
    private static readonly PdfName Xyz = new("XYZ");
    /// <summary>
    /// Only these keys are recorded for each node, so a node's /Dest is never restored by undo; a
    /// rename only changes /Title, which is in the list.
    /// </summary>
    private static readonly PdfName[] LinkKeys = { First, Last, Next, Prev, PdfName.Parent, PdfName.Count, Title };

    /// <summary>The entries that tie the outline together, for every node, so a change to it can be put back.</summary>
    private sealed class OutlineLinks
    {
        private readonly List<(PdfDictionary Node, PdfObject?[] Values)> _entries = new();
        private PdfObject? _catalogEntry;

        public static OutlineLinks Take(PageEditor editor)
        {
            // The catalog's /Outlines entry is taken as well, so undo removes a root that
            // AddBookmark made.
            OutlineLinks links = new() { _catalogEntry = editor.Catalog.Get(Outlines) };
            if (editor.OutlineRoot(false) is { } outline)
            {
                foreach (PdfDictionary node in editor.Tree(outline.Root))
                {
                    // The values are kept in LinkKeys order; a missing entry is kept as null so
                    // that Restore removes it.
                    links._entries.Add((node, LinkKeys.Select(key => node.Get(key)).ToArray()));
                }
            }
            return links;
        }

        public void Restore(PageEditor editor)
        {
            if (_catalogEntry is null)
            {
                editor.Catalog.Remove(Outlines);
            }
            else
            {
                editor.Catalog.Set(Outlines, _catalogEntry);
            }

            foreach ((PdfDictionary node, PdfObject?[] values) in _entries)
            {
                for (int i = 0; i < LinkKeys.Length; i++)
                {
                    // A key that was absent when the snapshot was taken is removed, not set to
                    // null.
                    if (values[i] is null)
                    {
                        node.Remove(LinkKeys[i]);
                    }
                    else
                    {
                        node.Set(LinkKeys[i], values[i]!);
                    }
                }
            }
        }
    }
}
