/*
 * Drives the out-of-process PDF helper end to end. Each test builds a small PDF, opens a
 * RemoteSession on the shared PdfHelper with a scale and an optional password, and awaits page
 * renders, searches, text and word reads, document info and page sizes. Every wait is bounded by
 * Patience, so a stalled child fails the test instead of hanging it. Calls without a session go
 * straight to PdfHelper.Shared with the bytes and password. The protected cases check that a
 * missing or wrong password raises PasswordRequiredException, and the last test kills the child
 * mid-render to check that the request fails, the worker gets a new child and the page being drawn
 * is refused afterwards.
 */
using System.Diagnostics;
using CalraRix.Pdf.Core.Tests;
using CalraRix.Pdf.Rendering.Helper;

namespace CalraRix.Pdf.Rendering.Tests;

/// <summary>
/// The helper child as the program uses it: through <see cref="PdfHelper.Shared"/> and
/// <see cref="RemoteSession"/>, each request answered by the child process.
/// </summary>
public sealed class HelperTests
{
    /// <summary>A4-ish first page with a line of text, and a smaller second page.</summary>
    private static byte[] TwoPages() => TestPdfs.Write(
    [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [4 0 R 6 0 R] /Count 2 >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents 5 0 R >>",
        Stream("BT /F1 24 Tf 72 700 Td (Keen draws this page) Tj ET"),
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /Resources << /Font << /F1 3 0 R >> >> /Contents 7 0 R >>",
        Stream("BT /F1 18 Tf 20 300 Td (Second page) Tj ET"),
        "<< /Title (Helper test) /Author (CalraRix) >>",
    ], trailerExtra: "/Info 8 0 R ");

    /// <summary>
    /// The Length is the char count, which equals the byte count once Latin1 writes the ASCII text;
    /// SearchAndSelectionTests builds its pages with it too.
    /// </summary>
    internal static string Stream(string text) => $"<< /Length {text.Length} >>\nstream\n{text}\nendstream";

    /// <summary>Made with qpdf: one page, user password "keen", AES-256.</summary>
    private static byte[] Protected() =>
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "protected.pdf"));

    /// <summary>
    /// This is the upper bound on every awaited request; the kill test also spins against it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task RendersAPageToItsSizeWithInk()
    {
        using var session = new RemoteSession(PdfHelper.Shared, TwoPages(), 1.5, null);

        var page = await session.RenderPageAsync(1, HelperPriority.Visible).WaitAsync(Patience, TestContext.Current.CancellationToken);

        // Index 1 is the 300 × 400 page, so at scale 1.5 the bitmap is 450 × 600 pixels.
        Assert.Equal((450, 600), (page.Width, page.Height));
        // There are four bytes per pixel: 450 × 600 × 4 = 1,080,000.
        Assert.Equal(page.Width * page.Height * 4, page.Bgra.Length);
        // A byte below 128 shows the text drew something, rather than the page staying uniformly
        // light.
        Assert.Contains(page.Bgra, b => b < 128);
    }

    [Fact]
    public async Task FindsAWordWithItsRectanglesAndReadsText()
    {
        using var session = new RemoteSession(PdfHelper.Shared, TwoPages(), 1, null);

        var hits = await session.SearchPageAsync(0, "draws").WaitAsync(Patience, TestContext.Current.CancellationToken);
        var text = await session.PageTextAsync(0).WaitAsync(Patience, TestContext.Current.CancellationToken);

        var hit = Assert.Single(hits);
        Assert.Equal("draws", hit.Snippet.Match);
        // Hit offsets index the same page text that PageTextAsync returns.
        Assert.Equal(text.IndexOf("draws", StringComparison.Ordinal), hit.Start);
        var rect = Assert.Single(hit.Rects);
        // "draws" sits near the top-left of the page, one line of 24-point text high.
        Assert.InRange(rect.X, 0.1, 0.5);
        // Y counts from the top: the line at 700 of 792 points lies at (792 − 700) / 792 ≈ 0.12.
        Assert.InRange(rect.Y, 0.05, 0.15);
        // 24 points over 792 is about 0.03 of the page height.
        Assert.InRange(rect.Height, 0.01, 0.05);
        // Reading back the hit's start and length gives the matched word, tying search offsets to
        // text offsets.
        Assert.Equal("draws", await session.TextInAsync(0, hit.Start, hit.Length).WaitAsync(Patience, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task SuggestsWordsOfThePagesReadOnce()
    {
        using var session = new RemoteSession(PdfHelper.Shared, TwoPages(), 1, null);

        // Both pages are read before asking, so the suggestion can count the word on each.
        await session.ReadWordsOfAsync(0).WaitAsync(Patience, TestContext.Current.CancellationToken);
        await session.ReadWordsOfAsync(1).WaitAsync(Patience, TestContext.Current.CancellationToken);
        var suggestions = await session.SuggestAsync("pag", 5).WaitAsync(Patience, TestContext.Current.CancellationToken);

        // "page" is on each page once: the pages read are counted once, not read again.
        var page = Assert.Single(suggestions, each => each.Word == "page");
        Assert.Equal(2, page.Count);
    }

    [Fact]
    public async Task ReadsPageCountSizesAndDocumentInfo()
    {
        var pdf = TwoPages();
        using var session = new RemoteSession(PdfHelper.Shared, pdf, 1, null);

        var (pages, allowsCopying) = await session.InfoAsync().WaitAsync(Patience, TestContext.Current.CancellationToken);
        var info = await PdfHelper.Shared.InfoAsync(pdf, null).WaitAsync(Patience, TestContext.Current.CancellationToken);
        var sizes = await PdfHelper.Shared.MeasureAsync(pdf, null).WaitAsync(Patience, TestContext.Current.CancellationToken);
        var stats = await PdfHelper.Shared.FileStatsAsync(pdf, null).WaitAsync(Patience, TestContext.Current.CancellationToken);

        Assert.Equal(2, pages);
        Assert.True(allowsCopying);
        Assert.Equal("Helper test", info.Title);
        Assert.Equal("CalraRix", info.Author);
        // The version is taken from the %PDF-1.7 header that TestPdfs.Write emits.
        Assert.Equal("1.7", info.Version);
        Assert.False(info.IsProtected);
        // There is one size per page, read from each MediaBox, in page order.
        Assert.Equal([new PdfPageSize(612, 792), new PdfPageSize(300, 400)], sizes);
        // The stats are the file's byte length and its page count.
        Assert.Equal(new FileStats(pdf.Length, 2), stats);
    }

    [Fact]
    public async Task AProtectedDocumentNeedsItsPassword()
    {
        var pdf = Protected();

        await Assert.ThrowsAsync<PasswordRequiredException>(() => PdfHelper.Shared.InfoAsync(pdf, null));
        await Assert.ThrowsAsync<PasswordRequiredException>(() => PdfHelper.Shared.MeasureAsync(pdf, "wrong"));
        // File stats come back null for a locked file without its password, instead of throwing.
        Assert.Null(await PdfHelper.Shared.FileStatsAsync(pdf, null));
        using (var without = new RemoteSession(PdfHelper.Shared, pdf, 1, null))
            await Assert.ThrowsAsync<PasswordRequiredException>(() => without.RenderPageAsync(0, HelperPriority.Visible));

        var info = await PdfHelper.Shared.InfoAsync(pdf, "keen").WaitAsync(Patience, TestContext.Current.CancellationToken);
        // Revision 6 is the security handler revision used by AES-256 encryption.
        Assert.Equal(6, info.SecurityRevision);
        using var with = new RemoteSession(PdfHelper.Shared, pdf, 1, "keen");
        Assert.Equal(1, (await with.InfoAsync().WaitAsync(Patience, TestContext.Current.CancellationToken)).Pages);
        Assert.Equal("Secret page", await with.PageTextAsync(0).WaitAsync(Patience, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task AHelperKilledMidRequestIsStartedAgain()
    {
        var pdf = TwoPages();
        // Scale 5 turns the first 612 × 792 page into 3060 × 3960 pixels, a long render.
        using var session = new RemoteSession(PdfHelper.Shared, pdf, 5, null);
        await session.InfoAsync().WaitAsync(Patience, TestContext.Current.CancellationToken);

        // A page drawn large enough that the child is still on it when it is killed.
        var drawing = session.RenderPageAsync(0, HelperPriority.Visible);
        var stopwatch = Stopwatch.StartNew();
        // The loop below spins until the render is placed on a worker; the assertion inside ends
        // it with a failure once Patience has passed.
        PdfHelper.Worker? worker;
        while ((worker = session.Document.RunningOn) is null) Assert.True(stopwatch.Elapsed < Patience);
        // The child id is kept so it can be compared after the restart.
        var killed = worker.ChildId;
        Process.GetProcessById(killed).Kill();

        var gaveUp = await Assert.ThrowsAsync<HelperGaveUpException>(() => drawing.WaitAsync(Patience, TestContext.Current.CancellationToken));
        // Index 0 is named as page 1.
        Assert.StartsWith("Page 1 could not be drawn: the PDF helper stopped", gaveUp.Message);

        var next = await session.RenderPageAsync(1, HelperPriority.Visible).WaitAsync(Patience, TestContext.Current.CancellationToken);
        // This is the second page at scale 5: 300 × 400 becomes 1500 × 2000.
        Assert.Equal((1500, 2000), (next.Width, next.Height));
        // It is the same Worker object, now on a new child process.
        Assert.NotEqual(killed, worker.ChildId);
        // The page it stopped on is not asked for again.
        await Assert.ThrowsAsync<HelperGaveUpException>(() => session.RenderPageAsync(0, HelperPriority.Visible));
    }
}
