using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Pdf.Core.Tests;

public class CombineTests
{
    [Fact]
    public void CombinesDocumentsInTheOrderGivenWithABookmarkPerPart()
    {
        var parts = new[] { ("c", 3), ("a", 1), ("b", 2) }
            .Select(p => new CombinePart(PdfDocument.Load(TestPdfs.Pages(p.Item2)), p.Item1)).ToList();

        using var output = new MemoryStream();
        new PdfWriter().Write(DocumentCombiner.Combine(parts), output);
        var combined = PdfDocument.Load(output.ToArray());

        var editor = combined.EditPages();
        var texts = Enumerable.Range(0, editor.Count).Select(i => Text(combined, editor.ContentObjectsAt(i)![0]));
        Assert.Equal(["Page 1", "Page 2", "Page 3", "Page 1", "Page 1", "Page 2"], texts);

        var bookmarks = new List<(string, int)>();
        var catalog = (PdfDictionary)combined.Resolve(combined.Root)!;
        var outlines = (PdfDictionary)combined.Resolve(catalog.Get(new PdfName("Outlines")))!;
        for (var item = combined.Resolve(outlines.Get(new PdfName("First"))) as PdfDictionary;
             item is not null;
             item = combined.Resolve(item.Get(new PdfName("Next"))) as PdfDictionary)
        {
            var title = Encoding.Latin1.GetString(((PdfString)item.Get(new PdfName("Title"))!).Bytes);
            var page = ((PdfReference)((PdfArray)item.Get(new PdfName("Dest"))!)[0]).ObjectNumber;
            bookmarks.Add((title, Enumerable.Range(0, editor.Count).First(i => editor.ObjectNumberAt(i) == page)));
        }

        Assert.Equal([("c", 0), ("a", 3), ("b", 4)], bookmarks);
    }

    private static string Text(PdfDocument document, int contentObject)
    {
        var content = Encoding.Latin1.GetString(((PdfStream)document.Objects[contentObject].Value).RawData);
        int open = content.IndexOf('(');
        return content[(open + 1)..content.IndexOf(')')];
    }
}
