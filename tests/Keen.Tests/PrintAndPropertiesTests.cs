/*
 * Exercises the helpers behind printing and the properties dialog. They turn a print choice into
 * lp's arguments and read lpstat's answers. They parse and format page ranges, fill property
 * sections from a PDF's info, and name documents made from some of its pages.
 */
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Rendering;

namespace Keen.Tests;

public sealed class PrintAndPropertiesTests
{
    [Fact]
    public void A_print_choice_becomes_the_lp_arguments()
    {
        // Pages are zero-based here; PageRange.Format turns [1, 2] into the one-based "2-3" passed
        // after -P.
        var chosen = new PrintRequest("KeenPDF", 2, [1, 2]);
        var lp = Cups.Lp(chosen.Printer, chosen.Copies, PageRange.Format(chosen.Pages!), "Q3 \"final\".pdf");
        Assert.Equal("lp", lp.FileName);
        Assert.True(lp.RedirectStandardInput);
        // Each argument stands alone in ArgumentList, so the title keeps its quotes and space
        // unescaped. The final "-" has lp read the document from standard input, which is why
        // input is redirected.
        Assert.Equal(["-d", "KeenPDF", "-n", "2", "-t", "Q3 \"final\".pdf", "-o", "fit-to-page", "-P", "2-3", "-"], lp.ArgumentList);

        // All pages: no -P at all.
        Assert.DoesNotContain("-P", Cups.Lp("KeenPDF", 1, null, "t").ArgumentList);
    }

    [Fact]
    public void Lpstat_answers_put_the_default_queue_first()
    {
        var def = Cups.ParseDefault("system default destination: Office\n");
        Assert.Equal("Office", def);
        Assert.Null(Cups.ParseDefault("no system default destination\n"));
        // The padded, repeated " Office " becomes one trimmed entry. The queue ParseDefault found
        // moves ahead of Home and is the only one marked true.
        Assert.Equal([new CupsPrinter("Office", true), new CupsPrinter("Home", false)],
            Cups.ParsePrinters("Home\nOffice\n Office \n", def));
    }

    [Theory]
    [InlineData("1-3, 7", 10, new[] { 0, 1, 2, 6 }, "1-3,7")]
    [InlineData("7,,2-3,1,2", 10, new[] { 0, 1, 2, 6 }, "1-3,7")]
    [InlineData(" 4 ", 4, new[] { 3 }, "4")]
    public void Page_ranges_read_in_order_without_repeats(string text, int count, int[] pages, string written)
    {
        // Parse skips empty items, drops repeats and sorts, returning zero-based indices. So
        // "7,,2-3,1,2" over 10 pages gives 0, 1, 2, 6, which Format writes back as "1-3,7".
        var read = PageRange.Parse(text, count, out var error);
        Assert.Null(error);
        Assert.Equal(pages, read);
        Assert.Equal(written, PageRange.Format(read!));
    }

    [Theory]
    [InlineData("")]
    [InlineData("3-")]
    [InlineData("two")]
    [InlineData("1-2-3")]
    [InlineData("5-2")]
    [InlineData("0")]
    [InlineData("2,11")]
    public void Page_ranges_that_are_not_pages_of_the_document_say_why(string text)
    {
        // Each case fails in its own way: empty text, an open range, a word, two dashes, a
        // reversed range, page 0, and page 11 of 10.
        Assert.Null(PageRange.Parse(text, 10, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void Properties_of_a_known_PDF_fill_their_sections()
    {
        var pdf = CommandPdfs.Pages(2, info: "/Title (Quarterly report) /Author (Ann Author) /CreationDate (D:20240102030405Z) /ModDate (yesterday)");
        var info = PdfDocumentInfo.Read(pdf, null);
        var sizes = PdfPageSizes.Read(pdf).Select(s => (s.WidthPoints, s.HeightPoints)).ToList();

        var sections = DocumentCommands.Sections(info, "/tmp/reports/q3.pdf", "q3.pdf", pdf.Length, sizes);

        PropertyRow Row(string section, string label) => sections.Single(s => s.Title == section).Rows.Single(r => r.Label == label);
        Assert.Equal(["Description", "File", "Dates", "Made with", "Security", "Signatures"], sections.Select(s => s.Title));
        Assert.Equal(new PropertyRow("Title", "Quarterly report"), Row("Description", "Title"));
        Assert.Equal(new PropertyRow("Author", "Ann Author"), Row("Description", "Author"));
        Assert.True(Row("Description", "Subject").Missing);
        Assert.Equal("/tmp/reports", Row("File", "Folder").Value);
        Assert.Equal("2", Row("File", "Pages").Value);
        Assert.StartsWith("A4, 210 × 297 mm", Row("File", "Page size").Value);
        Assert.Contains("2024", Row("Dates", "Created").Value);
        // ModDate is not a PDF date, yet its raw text is shown rather than dropped.
        Assert.Equal("yesterday", Row("Dates", "Modified").Value);
        Assert.Equal("None", Row("Security", "Password protection").Value);
        Assert.Equal("Allowed", Row("Security", "Printing").Value);
    }

    [Fact]
    public void Derived_documents_are_named_from_their_pages()
    {
        // Indices are sorted and shown one-based, with runs joined: 0, 1, 2 become 1-3.
        Assert.Equal("pages 1-3,7", DocumentNaming.DescribePages([6, 0, 2, 1]));
        Assert.Equal("page 4", DocumentNaming.DescribePages([3]));
        Assert.Equal("q3.pdf", DocumentNaming.SuggestFileName("/tmp/q3.pdf", "other"));
        Assert.Equal("q3 (pages 12).pdf", DocumentNaming.SuggestFileName(null, "q3 (pages 1/2)"));
        Assert.Equal("Untitled.pdf", DocumentNaming.SuggestFileName(null, " / "));
    }
}
