using System.Text;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Pdf.Core.Tests;

public class OpenAndEditTests
{
    [Fact]
    public void OpensAPdfAndReadsItsPages()
    {
        var document = PdfDocument.Load(TestPdfs.Pages(3));

        Assert.Equal(3, document.PageCount);
        Assert.False(document.WasRecovered);
    }

    [Fact]
    public void RebuildsAWrongCrossReferenceTableByScanning()
    {
        var document = PdfDocument.Load(TestPdfs.Pages(2, breakXref: true));

        Assert.True(document.WasRecovered);
        Assert.Equal(2, document.PageCount);
    }

    [Fact]
    public void AHybridFileTakesWhatItsClassicTableCallsFreeFromItsCrossReferenceStream()
    {
        // The page tree, object 2, lives in object stream 6. The classic table calls it free, as a
        // hybrid file does for older readers; the stream that /XRefStm names says where it is.
        const string tree = "<< /Type /Pages /Kids [4 0 R] /Count 1 >>";
        const string text = "BT /F1 24 Tf 72 700 Td (Page 1) Tj ET";
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "null",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents 5 0 R >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            $"<< /Type /ObjStm /N 1 /First 4 /Length {4 + tree.Length} >>\nstream\n2 0 {tree}\nendstream",
            "<< /Type /XRef /Size 8 /W [1 1 1] /Index [2 1] /Length 3 >>\nstream\n\u0002\u0006\u0000\nendstream",
        };
        // The /XRefStm offset starts as ten zeros, so swapping in the real ten-digit offset leaves
        // every byte offset in the file unchanged.
        string pdf = Encoding.Latin1.GetString(TestPdfs.Write(objects, trailerExtra: "/XRefStm 0000000000 "));
        int two = pdf.IndexOf("2 0 obj", StringComparison.Ordinal);
        int stream = pdf.IndexOf("7 0 obj", StringComparison.Ordinal);
        // The replacement entry is also 20 bytes, so the table's other offsets stay valid.
        // Generation 1 and 'f' mark object 2 as free in the classic table.
        pdf = pdf.Replace($"{two:D10} 00000 n ", "0000000000 00001 f ")
            .Replace("/XRefStm 0000000000", $"/XRefStm {stream:D10}");

        var document = PdfDocument.Load(Encoding.Latin1.GetBytes(pdf));

        // Object 2 is found through the /XRefStm row (type 2, stream 6, index 0), not by
        // rescanning the file.
        Assert.False(document.WasRecovered);
        Assert.Equal(1, document.PageCount);
    }

    [Fact]
    public void RotatedAndRemovedPagesSurviveASaveAndReopen()
    {
        var session = PdfEditSession.Open(TestPdfs.Pages(3)).Session!;
        session.Rotate([0], 90);
        // Page indexes are zero-based, so 2 removes the third page.
        session.Remove([2]);

        var reopened = PdfEditSession.Open(session.CurrentBytes()).Session!;

        Assert.Equal(2, reopened.PageCount);
        Assert.Equal(90, reopened.Pages[0].Rotation);
        Assert.Equal(0, reopened.Pages[1].Rotation);
    }
}
