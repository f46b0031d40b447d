using CalraRix.Pdf.Core.Tests;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Pdf.Rendering.Tests;

/// <summary>
/// Search, text selection and word suggestions as the viewer asks for them: through
/// <see cref="PageRenderer"/>'s text session, each answer found by the helper child.
/// </summary>
public sealed class SearchAndSelectionTests
{
    /// <summary>Four pages; "river" in several cases and inside longer words on pages 1, 2 and 4.</summary>
    private static readonly string[] PageTexts =
    [
        "(The river runs past the mill.) Tj T* (A River of words; the river bends.) Tj",
        "(Rivers and riverbank, river.) Tj",
        "(Mills and mills.) Tj",
        "(RIVER again) Tj",
    ];

    private static PageRenderer Opened()
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", PageTexts.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {PageTexts.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        foreach (var text in PageTexts)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add(HelperTests.Stream($"BT /F1 18 Tf 24 TL 72 720 Td {text} ET"));
        }
        var renderer = new PageRenderer();
        renderer.Open(TestPdfs.Write(objects), null, 612, PageTexts.Length);
        return renderer;
    }

    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    private static async Task<IReadOnlyList<SearchHit>> Search(PageRenderer renderer, string query, SearchOptions options = default) =>
        (await renderer.SearchAsync(query, TestContext.Current.CancellationToken, options: options).WaitAsync(Patience, TestContext.Current.CancellationToken))!;

    [Fact]
    public async Task SearchFindsEveryPageInOrderAndTheOptionsNarrowIt()
    {
        using var renderer = Opened();

        static (int, string)[] Found(IReadOnlyList<SearchHit> hits) => hits.Select(hit => (hit.PageIndex, hit.Snippet.Match)).ToArray();

        Assert.Equal([(0, "rive"), (0, "Rive"), (0, "rive"), (1, "Rive"), (1, "rive"), (1, "rive"), (3, "RIVE")],
            Found(await Search(renderer, "rive")));
        Assert.Equal([(0, "river"), (0, "river"), (1, "river"), (1, "river")],
            Found(await Search(renderer, "river", new SearchOptions(MatchCase: true))));
        Assert.Equal([(0, "river"), (0, "River"), (0, "river"), (1, "river"), (3, "RIVER")],
            Found(await Search(renderer, "river", new SearchOptions(WholeWord: true))));
        Assert.Equal([(0, "river"), (0, "river"), (1, "river")],
            Found(await Search(renderer, "river", new SearchOptions(MatchCase: true, WholeWord: true))));

        // Stepping goes on from the page being read, and round past the last hit to the first.
        var results = SearchResults.For("rive", await Search(renderer, "rive"), fromPage: 2);
        Assert.Equal("7 of 7", results.Summary);
        Assert.True(results.MoveNext());
        Assert.Equal(0, results.CurrentHit!.Value.PageIndex);
    }

    [Fact]
    public async Task AWordAndADragAcrossPagesReadAndCoverTheirText()
    {
        using var renderer = Opened();
        var runs = Assert.Single(await Search(renderer, "runs"));
        var and = (await Search(renderer, "and"))[0];
        using var patient = renderer.BePatient();

        // A double click in the middle of "runs" takes the word.
        var word = Assert.Single(runs.Rects);
        double middle = word.Y + word.Height / 2;
        var (start, length) = renderer.WordAt(0, renderer.CaretAt(0, word.X + word.Width / 2, middle));
        Assert.Equal((runs.Start, runs.Length), (start, length));
        Assert.Equal("runs", renderer.TextIn(0, start, length));

        // Dragged from the front of "runs" to the front of "and" on the next page.
        var onNext = and.Rects[0];
        var selection = new TextSelection(
            new TextPoint(0, renderer.CaretAt(0, word.X + 0.001, middle)),
            new TextPoint(1, renderer.CaretAt(1, onNext.X + 0.001, onNext.Y + onNext.Height / 2)));
        var ranges = selection.Ranges(renderer.CharacterCount).ToList();
        Assert.Equal([0, 1], ranges.Select(range => range.Page));
        Assert.Equal(
            $"runs past the mill.{Environment.NewLine}A River of words; the river bends.{Environment.NewLine}Rivers ",
            string.Join(Environment.NewLine, ranges.Select(range => renderer.TextIn(range.Page, range.Start, range.Length))));

        // One rectangle per line: the first starts at "runs", the second is the next line down,
        // from the margin; on the next page one short one ends where "and" begins.
        var first = renderer.SelectionRects(0, ranges[0].Start, ranges[0].Length);
        Assert.Equal(2, first.Count);
        Assert.Equal(word.X, first[0].X, 3);
        Assert.True(first[1].X < first[0].X && first[1].Y > first[0].Y + first[0].Height / 2);
        var second = Assert.Single(renderer.SelectionRects(1, ranges[1].Start, ranges[1].Length));
        Assert.InRange(second.X + second.Width, onNext.X - 0.01, onNext.X + 0.001);
    }

    [Fact]
    public async Task SuggestionsPutTheWordAsTypedFirstThenTheCommonestThenNearMisses()
    {
        using var renderer = Opened();

        async Task<string[]> Suggested(string typed) =>
            (await renderer.SuggestAsync(typed).WaitAsync(Patience, TestContext.Current.CancellationToken))!
                .Select(each => $"{each.Word} {each.Count}").ToArray();

        // All four pages are read first; each word is shown as first written, counted in any case.
        Assert.Equal(["river 5", "Rivers 1", "riverbank 1"], await Suggested("riv"));
        Assert.Equal(["mill 1", "Mills 2"], await Suggested("mill"));
        Assert.Equal(["Mills 2", "mill 1"], await Suggested("mills"));
    }
}
