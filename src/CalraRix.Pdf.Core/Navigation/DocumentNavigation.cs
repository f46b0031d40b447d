using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Pdf.Core.Navigation;

/// <summary>
/// The document's outline, its links and where its destinations lead [PDF32000-1:2008 12.3]. Nothing is kept
/// between calls: every one reads the document as it is now, so a bookmark added or a page turned shows at once.
/// </summary>
/// <remarks>
/// Places on a page are given as fractions of the page as it is shown: its crop box (else its media box) turned by
/// its /Rotate, x from the left and y from the top, the same turn MarkupPlacement makes between screen and page.
/// </remarks>
public sealed class DocumentNavigation
{
    private const int MaxNameTreeDepth = 32;

    private readonly PdfDocument _document;

    internal DocumentNavigation(PdfDocument document) => _document = document;

    /// <summary>The outline's top-level entries, each with its children; empty when the document has none.</summary>
    public IReadOnlyList<OutlineEntry> Outline()
    {
        if (_document.Resolve(Catalog?.Get(Outlines)) is not PdfDictionary root)
            return [];
        // One set for the whole walk, so an entry linked in twice is listed once and the count of entries
        // is bounded the way the editor bounds it.
        HashSet<int> seen = [];
        return Entries(root, 0, seen);
    }

    private List<OutlineEntry> Entries(PdfDictionary node, int depth, HashSet<int> seen)
    {
        List<OutlineEntry> entries = [];
        // Entries deeper than the editor's limit are left out, as its own walk leaves them.
        if (depth >= PageEditor.MaxOutlineDepth)
            return entries;
        foreach ((PdfReference reference, PdfDictionary item) in PageEditor.Children(_document, node))
        {
            if (seen.Count >= PageEditor.MaxOutlineItems || !seen.Add(reference.ObjectNumber))
                continue;
            int flags = _document.Resolve(item.Get(Flags)) is PdfInteger f ? (int)f.Value : 0;
            entries.Add(new OutlineEntry(
                reference.ObjectNumber,
                _document.Resolve(item.Get(Title)) is PdfString title ? TextStrings.DecodeLine(title) : "",
                TargetOf(item),
                Bold: (flags & 2) != 0,
                Italic: (flags & 1) != 0,
                StartsOpen: _document.Resolve(item.Get(PdfName.Count)) is PdfInteger count && count.Value > 0,
                Entries(item, depth + 1, seen)));
        }
        return entries;
    }

    /// <summary>Whether the document asks to be opened with its outline showing (/PageMode /UseOutlines).</summary>
    public bool AsksForOutline => _document.Resolve(Catalog?.Get(PageMode)) is PdfName { Value: "UseOutlines" };

    /// <summary>A destination on a page at <paramref name="fromTop"/> of its shown height, at its left edge;
    /// null when the page is not in the document.</summary>
    public PageTarget? TargetAt(int pageObjectNumber, double fromTop)
    {
        if (Frame(pageObjectNumber) is not { } frame)
            return null;
        // The shown point (0, fromTop) turned back into the page's upright frame, as MarkupPlacement.OnPage turns it.
        double y = fromTop * frame.Shown.Height;
        (double x, double up) = frame.Quarters switch
        {
            1 => (y, 0),
            2 => (frame.Width, y),
            3 => (frame.Width - y, frame.Height),
            _ => (0, frame.Height - y),
        };
        return new PageTarget(pageObjectNumber, frame.Left + x, frame.Bottom + up);
    }

    /// <summary>How far down its page a destination lies, as a fraction of the shown height; null when the
    /// destination does not say, or its page is not in the document.</summary>
    public double? FromTop(PageTarget target)
    {
        if (Frame(target.PageObjectNumber) is not { } frame)
            return null;
        // Which of the two coordinates runs down the shown page depends on the turn; the other one is not used.
        double? down = frame.Quarters % 2 == 1 ? target.Left : target.Top;
        return down is null || frame.Shown.Height <= 0 ? null : Math.Clamp(frame.OnScreen(target.Left ?? 0, target.Top ?? 0).Y, 0, 1);
    }

    /// <summary>The page's link annotations that lead somewhere, each with its rectangle on the shown page.</summary>
    public IReadOnlyList<PageLink> LinksOn(int pageObjectNumber)
    {
        List<PageLink> links = [];
        if (Frame(pageObjectNumber) is not { } frame
            || _document.Resolve(frame.Page.Get(Annots)) is not PdfArray annotations)
            return links;
        foreach (PdfObject item in annotations.Items)
        {
            if (_document.Resolve(item) is not PdfDictionary annotation
                || _document.Resolve(annotation.Get(PdfName.Subtype)) is not PdfName { Value: "Link" }
                || _document.Resolve(annotation.Get(Rect)) is not PdfArray rect || rect.Count < 4
                || TargetOf(annotation) is not { } target)
                continue;
            (double x1, double y1) = frame.OnScreen(Number(rect[0]), Number(rect[1]));
            (double x2, double y2) = frame.OnScreen(Number(rect[2]), Number(rect[3]));
            links.Add(new PageLink(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2), target));
        }
        return links;
    }

    /// <summary>Where an outline item or a link leads: its /Dest, else its /A; null when it has neither.</summary>
    private LinkTarget? TargetOf(PdfDictionary item)
    {
        if (_document.Resolve(item.Get(Dest)) is { } destination)
            return Destination(destination);
        if (_document.Resolve(item.Get(Action)) is not PdfDictionary action)
            return null;
        string type = (_document.Resolve(action.Get(ActionType)) as PdfName)?.Value ?? "";
        return type switch
        {
            "GoTo" => Destination(_document.Resolve(action.Get(D))),
            "URI" => _document.Resolve(action.Get(Uri)) is PdfString uri
                ? new WebTarget(Encoding.UTF8.GetString(uri.Bytes))
                : new UnfollowedTarget("This link has no address."),
            "Named" => (_document.Resolve(action.Get(N)) as PdfName)?.Value switch
            {
                "FirstPage" => new StepTarget(PageStep.First),
                "PrevPage" => new StepTarget(PageStep.Previous),
                "NextPage" => new StepTarget(PageStep.Next),
                "LastPage" => new StepTarget(PageStep.Last),
                "GoBack" => new StepTarget(PageStep.Back),
                "Find" => new StepTarget(PageStep.Find),
                var name => new UnfollowedTarget($"This link asks the viewer for “{name}”, which Keen does not do."),
            },
            "JavaScript" => new UnfollowedTarget("This link runs a script, and Keen runs no scripts."),
            "Launch" => new UnfollowedTarget("This link starts another program or file, which Keen does not do."),
            "GoToR" or "GoToE" => new UnfollowedTarget("This link goes to another document, which Keen does not open."),
            _ => new UnfollowedTarget($"Keen does not follow links of the kind “{type}”."),
        };
    }

    /// <summary>An explicit destination, or a name or string looked up as a named one.</summary>
    private LinkTarget Destination(PdfObject? destination)
    {
        // A named destination's value is the array itself or a dictionary holding it under /D.
        if (destination is PdfName or PdfString)
        {
            destination = _document.Resolve(Named(destination));
            if (destination is PdfDictionary holder)
                destination = _document.Resolve(holder.Get(D));
        }
        if (destination is not PdfArray array || array.Count == 0)
            return new UnfollowedTarget("This link goes to a place the document does not have.");
        if (array[0] is not PdfReference page || _document.Resolve(page) is not PdfDictionary)
            return new UnfollowedTarget("This link goes to a page that is not in this document.");

        double? At(int index) => index < array.Count && _document.Resolve(array[index]) is PdfNumber n ? n.AsDouble : null;
        // [page /XYZ left top zoom], [page /FitR left bottom right top], [page /FitH top], [page /FitV left]; /Fit
        // and /FitB name no place on the page.
        (double? left, double? top) = (_document.Resolve(array.Count > 1 ? array[1] : null) as PdfName)?.Value switch
        {
            "XYZ" => (At(2), At(3)),
            "FitR" => (At(2), At(5)),
            "FitH" or "FitBH" => (null, At(2)),
            "FitV" or "FitBV" => (At(2), null),
            _ => ((double?)null, (double?)null),
        };
        return new PageTarget(page.ObjectNumber, left, top);
    }

    /// <summary>A named destination's value from the catalog's /Dests, else from the /Names /Dests name tree.</summary>
    private PdfObject? Named(PdfObject name)
    {
        // Names carry one byte a character, so the same bytes key both the dictionary and the tree.
        byte[] key = name is PdfString s ? s.Bytes : Encoding.Latin1.GetBytes(((PdfName)name).Value);
        PdfDictionary? catalog = Catalog;
        if (_document.Resolve(catalog?.Get(Dests)) is PdfDictionary dests
            && dests.Get(new PdfName(Encoding.Latin1.GetString(key))) is { } found)
            return found;
        return _document.Resolve(catalog?.Get(Names)) is PdfDictionary names
            ? InNameTree(_document.Resolve(names.Get(Dests)), key, 0, [])
            : null;
    }

    private PdfObject? InNameTree(PdfObject? node, byte[] key, int depth, HashSet<PdfDictionary> seen)
    {
        if (node is not PdfDictionary dictionary || depth > MaxNameTreeDepth || !seen.Add(dictionary))
            return null;
        // A node whose /Limits leave the key out is passed by.
        if (_document.Resolve(dictionary.Get(Limits)) is PdfArray { Count: >= 2 } limits
            && _document.Resolve(limits[0]) is PdfString low && _document.Resolve(limits[1]) is PdfString high
            && (Compare(key, low.Bytes) < 0 || Compare(key, high.Bytes) > 0))
            return null;
        if (_document.Resolve(dictionary.Get(Names)) is PdfArray pairs)
            for (int i = 0; i + 1 < pairs.Count; i += 2)
                if (_document.Resolve(pairs[i]) is PdfString name && Compare(key, name.Bytes) == 0)
                    return pairs[i + 1];
        if (_document.Resolve(dictionary.Get(PdfName.Kids)) is PdfArray kids)
            foreach (PdfObject kid in kids.Items)
                if (InNameTree(_document.Resolve(kid), key, depth + 1, seen) is { } found)
                    return found;
        return null;
    }

    private static int Compare(byte[] a, byte[] b) => a.AsSpan().SequenceCompareTo(b);

    /// <summary>A page's shown box and turn, from the pages as they are now; null when it is not one of them.</summary>
    private PageFrame? Frame(int pageObjectNumber)
    {
        foreach (PageTreeEntry entry in PageTreeNormalizer.Read(_document).Pages)
        {
            if (entry.Reference.ObjectNumber != pageObjectNumber)
                continue;
            // The crop box when it has four entries, else the media box, each from the page or what it
            // inherits, as PageEditor.InPageSpace and FormReader.Corner choose it.
            PdfDictionary page = entry.Page;
            PdfArray? box = _document.Resolve(page.Get(PdfName.CropBox) ?? entry.Inherited.CropBox) as PdfArray;
            if (box is not { Count: >= 4 })
                box = _document.Resolve(page.Get(PdfName.MediaBox) ?? entry.Inherited.MediaBox) as PdfArray;
            if (box is not { Count: >= 4 })
                return null;
            double x1 = Number(box[0]), y1 = Number(box[1]), x2 = Number(box[2]), y2 = Number(box[3]);
            int rotation = _document.Resolve(page.Get(PdfName.Rotate) ?? entry.Inherited.Rotate) is PdfInteger r ? (int)(r.Value % 360) : 0;
            return new PageFrame(page, Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1),
                (rotation / 90 % 4 + 4) % 4);
        }
        return null;
    }

    /// <summary>A page's shown box in its own space, and its turn in quarters (0 to 3), folded as MarkupPlacement folds it.</summary>
    private sealed record PageFrame(PdfDictionary Page, double Left, double Bottom, double Width, double Height, int Quarters)
    {
        /// <summary>The page's size as shown: a quarter turn swaps width and height.</summary>
        public (double Width, double Height) Shown => Quarters % 2 == 0 ? (Width, Height) : (Height, Width);

        /// <summary>A point of the page's space as fractions of the shown page, as MarkupPlacement.OnScreen has it.</summary>
        public (double X, double Y) OnScreen(double x, double y)
        {
            x -= Left;
            y -= Bottom;
            (double across, double down) = Quarters switch
            {
                1 => (y, x),
                2 => (Width - x, y),
                3 => (Height - y, Width - x),
                _ => (x, Height - y),
            };
            return (across / Shown.Width, down / Shown.Height);
        }
    }

    private PdfDictionary? Catalog => _document.Resolve(_document.Root) as PdfDictionary;

    private double Number(PdfObject value) => _document.Resolve(value) is PdfNumber number ? number.AsDouble : 0;

    private static readonly PdfName Outlines = new("Outlines");
    private static readonly PdfName Title = new("Title");
    private static readonly PdfName Flags = new("F");
    private static readonly PdfName PageMode = new("PageMode");
    private static readonly PdfName Annots = new("Annots");
    private static readonly PdfName Rect = new("Rect");
    private static readonly PdfName Dest = new("Dest");
    private static readonly PdfName Dests = new("Dests");
    private static readonly PdfName Names = new("Names");
    private static readonly PdfName Limits = new("Limits");
    private static readonly PdfName Action = new("A");
    private static readonly PdfName ActionType = new("S");
    private static readonly PdfName D = new("D");
    private static readonly PdfName N = new("N");
    private static readonly PdfName Uri = new("URI");
}

/// <summary>An item of the document's outline (a bookmark) and the items under it.</summary>
/// <param name="ObjectNumber">The item's object number, which the bookmark edits name it by.</param>
/// <param name="Title">Its title as one line; empty when it has none.</param>
/// <param name="Target">Where it leads; <see langword="null"/> for a heading that leads nowhere.</param>
/// <param name="Bold">Whether the file asks for its title in bold.</param>
/// <param name="Italic">Whether the file asks for its title in italics.</param>
/// <param name="StartsOpen">Whether the file shows its children from the start.</param>
/// <param name="Children">The items under it, in order.</param>
public sealed record OutlineEntry(int ObjectNumber, string Title, LinkTarget? Target, bool Bold, bool Italic, bool StartsOpen, IReadOnlyList<OutlineEntry> Children);

/// <summary>A link on a page: its rectangle in fractions of the shown page, x from the left and y from the top.</summary>
public sealed record PageLink(double Left, double Top, double Right, double Bottom, LinkTarget Target)
{
    /// <summary>Whether a point of the shown page, in the same fractions, falls on the link.</summary>
    public bool Contains(double x, double y) => x >= Left && x <= Right && y >= Top && y <= Bottom;
}
