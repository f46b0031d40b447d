using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Tests;

public class LimitsTests
{
    [Fact]
    public void AFileThatUnpacksPastItsLimitIsRefusedAsTooLarge()
    {
        // A cross-reference stream of a few kilobytes that unpacks to more than any one part may.
        byte[] packed = FlateFilter.Encode(new byte[24 << 20]);
        string head = "%PDF-1.7\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n"
            + "2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n";
        string xref = $"3 0 obj\n<< /Type /XRef /Size 4 /W [1 4 2] /Root 1 0 R /Filter /FlateDecode /Length {packed.Length} >>\nstream\n";
        // Latin1 keeps one byte per char, so head.Length is the byte offset of object 3, where
        // startxref must point.
        byte[] pdf = [.. Latin1(head + xref), .. packed, .. Latin1($"\nendstream\nendobj\nstartxref\n{head.Length}\n%%EOF\n")];

        var result = PdfEditSession.Open(pdf);

        Assert.Null(result.Session);
        Assert.NotNull(result.TooLarge);
        Assert.Equal(TooLargeKind.Unpacked, result.TooLarge.Kind);
        // The decline reason is the same message that TooLarge carries.
        Assert.Equal(result.TooLarge.Message, result.DeclineReason);
    }

    private static byte[] Latin1(string text) => System.Text.Encoding.Latin1.GetBytes(text);
}
