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
    public void RotatedAndRemovedPagesSurviveASaveAndReopen()
    {
        var session = PdfEditSession.Open(TestPdfs.Pages(3)).Session!;
        session.Rotate([0], 90);
        session.Remove([2]);

        var reopened = PdfEditSession.Open(session.CurrentBytes()).Session!;

        Assert.Equal(2, reopened.PageCount);
        Assert.Equal(90, reopened.Pages[0].Rotation);
        Assert.Equal(0, reopened.Pages[1].Rotation);
    }
}
