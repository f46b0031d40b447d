using System;
using System.Linq;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Core.Forms;

using Generic = System.Collections.Generic;

/// <summary>
/// Reads the document's interactive form — the <c>AcroForm</c> a filler needs. The fields are
/// the tree in the form's <c>Fields</c>, a field's type and flags coming from itself or the
/// nearest ancestor that carries them (section 12.7.3.1), and widgets carrying the visual. A
/// widget whose page cannot be found is left out.
/// </summary>
public static class FormReader
{
    // Depth at which the tree is abandoned, against a cycle the dictionary shapes allow.
    private const int MaxDepth = 32;

    // Field flags (section 12.7.4.2, 12.7.4.4) and annotation flags (section 12.5.3).
    private const int RadioFlag = 1 << 15;
    private const int PushbuttonFlag = 1 << 16;
    private const int ComboFlag = 1 << 17;
    private const int HiddenOrNoView = 0x22;

    private static readonly PdfName AcroForm = new("AcroForm");
    private static readonly PdfName Fields = new("Fields");
    private static readonly PdfName Kids = new("Kids");
    private static readonly PdfName T = new("T");
    private static readonly PdfName FT = new("FT");
    private static readonly PdfName Ff = new("Ff");
    private static readonly PdfName V = new("V");
    private static readonly PdfName DA = new("DA");
    private static readonly PdfName Q = new("Q");
    private static readonly PdfName Opt = new("Opt");
    private static readonly PdfName MaxLen = new("MaxLen");
    private static readonly PdfName TU = new("TU");
    private static readonly PdfName P = new("P");
    private static readonly PdfName Rect = new("Rect");
    private static readonly PdfName AP = new("AP");
    private static readonly PdfName N = new("N");
    private static readonly PdfName AS = new("AS");
    private static readonly PdfName F = new("F");
    private static readonly PdfName Annots = new("Annots");
    private static readonly PdfName Widget = new("Widget");
    private static readonly PdfName Xfa = new("XFA");
    private static readonly PdfName NeedsRendering = new("NeedsRendering");
    private static readonly PdfName NeedAppearancesKey = new("NeedAppearances");

    /// <summary>What a field carries from itself and its ancestors as the walk descends.</summary>
    private sealed record Inherited(string Name, PdfName? Type, int Flags, PdfObject? Value,
        string? Appearance, int Alignment, int? MaxLength);

    private sealed class Reader
    {
        private readonly PdfDocument document;
        private readonly Documents.PageTreeView tree;

        // An object number onto the page it sits on; and a widget with no P onto the page whose
        // Annots name it.
        private readonly Generic.Dictionary<int, int> pageIndex;
        private readonly Generic.Dictionary<int, int> widgetPage;
        private readonly System.Collections.Generic.HashSet<int> _seen = new();

        public Reader(PdfDocument document, Documents.PageTreeView tree,
            Generic.Dictionary<int, int> pageIndex, Generic.Dictionary<int, int> widgetPage)
        {
            this.document = document;
            this.tree = tree;
            this.pageIndex = pageIndex;
            this.widgetPage = widgetPage;
            Found = new Generic.List<FormField>();
        }

        public Generic.List<FormField> Found { get; }

        public void Walk(PdfObject node, Inherited parent, int depth)
        {
            // The visited set spans the whole walk, so an object reached twice, by a cycle or by
            // two parents naming it, is read only once, at its first place.
            if (depth > MaxDepth
                || node is not PdfReference reference || !_seen.Add(reference.ObjectNumber)
                || document.Resolve(reference) is not PdfDictionary dict)
            {
                return;
            }

            var name = Text(document, dict.Get(T));
            // A field without T adds no name part and takes its parent's; a top-level name stands
            // alone, and a child of "a" named "b" becomes "a.b".
            var qualified = name is null ? parent.Name : parent.Name.Length == 0 ? name : parent.Name + "." + name;
            var type = document.Resolve(dict.Get(FT)) as PdfName ?? parent.Type;
            var flags = Integer(document, dict.Get(Ff)) ?? parent.Flags;
            // V is kept unresolved here, so ValueOf resolves it once at the end against whatever
            // object it names.
            var value = dict.Get(V) ?? parent.Value;
            var appearance = Text(document, dict.Get(DA)) ?? parent.Appearance;
            var alignment = Integer(document, dict.Get(Q)) ?? parent.Alignment;
            var maxLength = Integer(document, dict.Get(MaxLen)) ?? parent.MaxLength;
            var inherited = new Inherited(qualified, type, flags, value, appearance, alignment, maxLength);

            // Only indirect kids are followed; a direct dictionary in Kids is neither a field nor
            // a widget here.
            var kids = (document.Resolve(dict.Get(Kids)) as PdfArray)?.Items.OfType<PdfReference>().ToList()
                       ?? new Generic.List<PdfReference>();
            var fieldKids = kids.Where(c => document.Resolve(c) is PdfDictionary d && d.ContainsKey(T)).ToList();
            // Except is set difference, so a reference listed twice in Kids appears once among the
            // widgets.
            var widgetKids = kids.Except(fieldKids).ToList();

            // A kid that carries a T is a field of its own (section 12.7.3.1); a kid without one
            // is one of this field's widgets, and a field with no kids at all is its own widget,
            // field and annotation merged in the one dictionary.
            if (kids.Count == 0)
            {
                // Added after the split, so a kid list that is present but empty still makes the
                // field its own widget.
                widgetKids.Add(reference);
            }
            foreach (var child in fieldKids)
            {
                // Child fields are added before their parent, so Found lists descendants ahead of
                // the field that holds them.
                Walk(child, inherited, depth + 1);
            }

            // A field whose kids are all fields is only a name prefix and is not reported; nor is
            // one with no FT anywhere up its chain.
            if (widgetKids.Count == 0 || inherited.Type is null)
            {
                return;
            }

            Found.Add(Field(dict, reference, inherited, widgetKids));
        }

        private FormField Field(PdfDictionary field, PdfReference reference, Inherited inherited, Generic.List<PdfReference> widgetReferences)
        {
            var kind = KindOf(inherited.Type!, inherited.Flags);
            var (text, selected) = ValueOf(inherited.Value);
            var widgets = widgetReferences.Select(WidgetOf).OfType<FormWidget>().ToList();
            return new FormField(inherited.Name, kind, reference.ObjectNumber, inherited.Flags, text, selected, Options(field),
                inherited.MaxLength, inherited.Alignment, inherited.Appearance, Text(document, field.Get(TU)), widgets);
        }

        /// <summary>A widget annotation's place — the page it sits on and its corners there (13.3.7).</summary>
        private FormWidget? WidgetOf(PdfReference reference)
        {
            if (document.Resolve(reference) is not PdfDictionary widget
                || document.Resolve(widget.Get(Rect)) is not PdfArray rect || rect.Count < 4)
            {
                return null;
            }

            int page;
            // A P that names a page is preferred; the Annots scan is the fallback when P is absent
            // or names no listed page.
            if (!(widget.Get(P) is PdfReference pageReference
                  && pageIndex.TryGetValue(pageReference.ObjectNumber, out page))
                && !widgetPage.TryGetValue(reference.ObjectNumber, out page))
            {
                return null;
            }

            // Rect is in page space, so subtracting the crop or media corner gives a position
            // measured from the visible page's lower-left.
            var origin = Corner(tree.Pages[page]);
            double x1 = Number(document, rect[0]), y1 = Number(document, rect[1]);
            double x2 = Number(document, rect[2]), y2 = Number(document, rect[3]);

            // The state shown: the first one other than Off that the normal appearance draws,
            // and the one named in AS (section 12.7.5.2).
            string? shown = null;
            if (document.Resolve(document.Resolve(widget.Get(AP)) is PdfDictionary ap ? ap.Get(N) : null) is PdfDictionary states)
            {
                // Only the key set of the normal appearance is read, so a checkbox with keys Off
                // and Yes reports Yes whatever AS holds.
                shown = states.Keys.Select(k => k.Value).FirstOrDefault(k => k != "Off");
            }

            return new FormWidget(reference.ObjectNumber, page,
                Math.Min(x1, x2) - origin.X, Math.Min(y1, y2) - origin.Y,
                Math.Max(x1, x2) - origin.X, Math.Max(y1, y2) - origin.Y,
                shown, (document.Resolve(widget.Get(AS)) as PdfName)?.Value,
                widget.Get(F) is { } flags && (Number(document, flags) is var n && ((int)n & HiddenOrNoView) != 0));
        }

        // The origin a page's geometry is drawn from — its CropBox, else its MediaBox
        // (section 14.11.2), not zero.
        private (double X, double Y) Corner(PageTreeEntry entry)
        {
            PdfDictionary? page = document.Resolve(entry.Reference) as PdfDictionary;
            // A CropBox on the page wins over an inherited one, and any CropBox wins over any
            // MediaBox.
            var box = document.Resolve(page?.Get(PdfName.CropBox) ?? entry.Inherited.CropBox) as PdfArray
                      ?? document.Resolve(page?.Get(PdfName.MediaBox) ?? entry.Inherited.MediaBox) as PdfArray;
            // Min of each pair lets a box written with swapped corners, such as [612 792 0 0],
            // still give the origin (0, 0).
            return box is PdfArray b && b.Count >= 4
                ? (Math.Min(Number(document, b[0]), Number(document, b[2])),
                    Math.Min(Number(document, b[1]), Number(document, b[3])))
                : (0, 0);
        }

        // A chosen value is a string or, for a list, the strings of the chosen options.
        private (string? Text, Generic.IReadOnlyList<string> Selected) ValueOf(PdfObject? value)
        {
            PdfObject? v = document.Resolve(value);
            return v switch
            {
                PdfString s => TextStrings.Decode(s) is { Length: > 0 } text
                    ? (text, new Generic.List<string> { text })
                    : ("", new Generic.List<string>()),
                PdfName n => (n.Value, new Generic.List<string> { n.Value }),
                PdfArray array => (array.Items.Select(i => Single(i)).FirstOrDefault(t => t is not null),
                                   array.Items.Select(i => Single(i)).OfType<string>().ToList()),
                _ => (null, new Generic.List<string>()),
            };
        }

        private string? Single(PdfObject item) => document.Resolve(item) switch
        {
            PdfString s => TextStrings.Decode(s),
            PdfName n => n.Value,
            _ => null,
        };

        private Generic.IReadOnlyList<FormOption> Options(PdfDictionary field)
        {
            if (document.Resolve(field.Get(Opt)) is not PdfArray array)
            {
                // No Opt, or one that is not an array, gives an empty list rather than null.
                return Array.Empty<FormOption>();
            }

            var options = new Generic.List<FormOption>(array.Count);
            foreach (var item in array.Items)
            {
                // A two-entry array gives both strings of an option; a bare string stands for both.
                if (document.Resolve(item) is PdfArray pair && pair.Count >= 2
                    && Single(pair[0]) is { } export && Single(pair[1]) is { } display)
                {
                    options.Add(new FormOption(export, display));
                }
                else if (Single(item) is { } label)
                {
                    options.Add(new FormOption(label, label));
                }
            }
            return options;
        }
    }

    /// <summary>
    /// The form named by the catalog's <c>AcroForm</c>, or <see cref="DocumentForm.None"/> when
    /// the document has none.
    /// </summary>
    public static DocumentForm Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (document.Resolve(document.Root) is not PdfDictionary catalog
            || document.Resolve(catalog.Get(AcroForm)) is not PdfDictionary acroform)
        {
            return DocumentForm.None;
        }

        var hasXfa = acroform.ContainsKey(Xfa);
        // NeedsRendering is read from the catalog, not the form, and counts only when the form
        // also has an XFA entry.
        var xfaNeedsRendering = hasXfa && document.Resolve(catalog.Get(NeedsRendering)) is PdfBoolean xfa && xfa.Value;
        var needAppearances = document.Resolve(acroform.Get(NeedAppearancesKey)) is PdfBoolean na && na.Value;

        // Placement needs the pages in reading order and a widget back to the one it sits on.
        var tree = Documents.PageTreeNormalizer.Read(document);
        var pageIndex = new Generic.Dictionary<int, int>();
        var widgetPage = new Generic.Dictionary<int, int>();
        for (var i = 0; i < tree.Pages.Count; i++)
        {
            pageIndex[tree.Pages[i].Reference.ObjectNumber] = i;
            if (document.Resolve(tree.Pages[i].Reference) is PdfDictionary page
                && document.Resolve(page.Get(Annots)) is PdfArray annots)
            {
                foreach (var annot in annots.Items)
                {
                    if (annot is PdfReference widget)
                    {
                        // TryAdd keeps the first page whose Annots lists a widget, so a widget
                        // shared by two pages maps to the earlier one.
                        widgetPage.TryAdd(widget.ObjectNumber, i);
                    }
                }
            }
        }

        var reader = new Reader(document, tree, pageIndex, widgetPage);
        // The root passes the form's default DA and Q down, so a field without its own inherits
        // them; flags start at 0.
        Inherited root = new Inherited("", null, 0, null,
            Text(document, acroform.Get(DA)), Integer(document, acroform.Get(Q)) ?? 0, null);
        if (document.Resolve(acroform.Get(Fields)) is PdfArray fields)
        {
            foreach (var field in fields.Items)
            {
                // Every top-level field starts at depth 0 but shares the one visited set with the
                // others.
                reader.Walk(field, root, 0);
            }
        }

        return new DocumentForm(reader.Found, hasXfa, xfaNeedsRendering, needAppearances);
    }

    // A field is the kind its type and flags say — the button one of them by the bits that name
    // it — falling to Unknown for any other type (section 12.7.3.1, 12.7.4.2, 12.7.4.4, 12.7.4.5).
    private static FieldKind KindOf(PdfName type, int flags) => type.Value switch
    {
        "Tx" => FieldKind.Text,
        "Btn" => (flags & PushbuttonFlag) != 0 ? FieldKind.PushButton
            : (flags & RadioFlag) != 0 ? FieldKind.RadioButton : FieldKind.CheckBox,
        "Ch" => (flags & ComboFlag) != 0 ? FieldKind.ComboBox : FieldKind.ListBox,
        "Sig" => FieldKind.Signature,
        _ => FieldKind.Unknown,
    };

    // A string decoded as a text string, or null for what is not one.
    private static string? Text(PdfDocument document, PdfObject? value) =>
        document.Resolve(value) is PdfString s ? TextStrings.Decode(s) : null;

    private static int? Integer(PdfDocument document, PdfObject? value) =>
        document.Resolve(value) is PdfInteger i ? (int)i.Value : null;

    private static double Number(PdfDocument document, PdfObject value) =>
        document.Resolve(value) is PdfNumber n ? n.AsDouble : 0;
}
