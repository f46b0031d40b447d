using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>One document to put into a combined one, and the name its bookmark there takes.</summary>
public sealed record CombinePart(PdfDocument Document, string Name);

/// <summary>Puts several documents together into a new one.</summary>
public static class DocumentCombiner
{
    /// <summary>
    /// A new document holding copies of every page of each part, in the order the parts are given, with a
    /// bookmark per part that goes to its first page. The parts are only read.
    /// </summary>
    public static PdfDocument Combine(IReadOnlyList<CombinePart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        var combined = PdfDocument.CreateEmpty();
        var editor = combined.EditPages();
        foreach (var part in parts)
        {
            int at = editor.Count;
            editor.InsertFrom(part.Document, Enumerable.Range(0, part.Document.PageCount).ToList(), at);
            // A part without pages adds nothing, so there is no page for its bookmark to go to.
            if (editor.Count > at)
            {
                editor.AddBookmark(part.Name, new PageTarget(editor.ObjectNumberAt(at), null, null));
            }
        }

        return combined;
    }
}
