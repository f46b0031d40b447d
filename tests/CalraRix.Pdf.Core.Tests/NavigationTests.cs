using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Core.Tests;

public class NavigationTests
{
    /// <summary>
    /// Page 3 (cropped to 540 by 720 from 36, 36) carries a web link, a script link and a link by name; page 4 is
    /// turned a quarter and carries one link back. The outline: Intro (bold, open) over Detail (italic, a name-tree
    /// destination), then Chapter (a /GoTo to a /Dests name, closed) over a heading with no target.
    /// </summary>
    private static byte[] Linked() => TestPdfs.Write(
    [
        "<< /Type /Catalog /Pages 2 0 R /Outlines 6 0 R /PageMode /UseOutlines /Dests << /Chap [4 0 R /FitH 500] >> /Names << /Dests 11 0 R >> >>",
        "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /CropBox [36 36 576 756] /Contents 5 0 R /Annots [13 0 R 14 0 R 15 0 R] >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Rotate 90 /Contents 5 0 R /Annots [16 0 R] >>",
        "<< /Length 0 >>\nstream\n\nendstream",
        "<< /Type /Outlines /First 7 0 R /Last 9 0 R /Count 3 >>",
        "<< /Title (Intro) /Parent 6 0 R /Next 9 0 R /First 8 0 R /Last 8 0 R /Count 1 /F 2 /Dest [3 0 R /XYZ 36 700 0] >>",
        "<< /Title (Detail) /Parent 7 0 R /F 1 /Dest (sect) >>",
        "<< /Title (Chapter) /Parent 6 0 R /Prev 7 0 R /First 10 0 R /Last 10 0 R /Count -1 /A << /S /GoTo /D /Chap >> >>",
        "<< /Title <FEFF00480065006100640069006E0067> /Parent 9 0 R >>",
        "<< /Kids [12 0 R] >>",
        "<< /Limits [(a) (z)] /Names [(other) [3 0 R /Fit] (sect) << /D [4 0 R /XYZ 100 null 0] >>] >>",
        "<< /Type /Annot /Subtype /Link /Rect [72 600 272 620] /A << /S /URI /URI (https://example.org/) >> >>",
        "<< /Type /Annot /Subtype /Link /Rect [72 500 272 520] /A << /S /JavaScript /JS (app.alert\\(1\\)) >> >>",
        "<< /Type /Annot /Subtype /Link /Rect [72 400 272 420] /Dest /Chap >>",
        "<< /Type /Annot /Subtype /Link /Rect [100 200 150 300] /Dest [3 0 R /Fit] >>",
    ]);

    [Fact]
    public void ReadsTheNestedOutlineWithItsStylesAndDestinations()
    {
        var navigation = PdfEditSession.Open(Linked()).Session!.Navigation;

        var outline = navigation.Outline();

        Assert.True(navigation.AsksForOutline);
        Assert.Equal(["Intro", "Chapter"], outline.Select(e => e.Title));
        var (intro, detail) = (outline[0], outline[0].Children.Single());
        Assert.Equal((7, true, false, true), (intro.ObjectNumber, intro.Bold, intro.Italic, intro.StartsOpen));
        Assert.Equal(new PageTarget(3, 36, 700), intro.Target);
        Assert.Equal(("Detail", false, true), (detail.Title, detail.Bold, detail.Italic));
        Assert.Equal(new PageTarget(4, 100, null), detail.Target);
        var (chapter, heading) = (outline[1], outline[1].Children.Single());
        Assert.False(chapter.StartsOpen);
        Assert.Equal(new PageTarget(4, null, 500), chapter.Target);
        Assert.Equal("Heading", heading.Title);
        Assert.Null(heading.Target);
    }

    [Fact]
    public void ReadsLinksAsShownAndHitTestsThem()
    {
        var navigation = PdfEditSession.Open(Linked()).Session!.Navigation;
        LinkTarget? At(int page, double x, double y) => navigation.LinksOn(page).LastOrDefault(l => l.Contains(x, y))?.Target;

        // The crop box moves the page's origin to 36, 36: the web link spans x 36..236 of 540 and y 136..156 of 720.
        Assert.Equal(new WebTarget("https://example.org/"), At(3, 0.2, 0.2));
        Assert.IsType<UnfollowedTarget>(At(3, 0.2, 0.34));
        Assert.Null(At(3, 0.2, 0.27));
        Assert.Equal(new PageTarget(4, null, 500), At(3, 0.3, 0.48));
        // A quarter turn shows 792 by 612: the page's y runs across, its x runs down.
        Assert.Equal(new PageTarget(3, null, null), At(4, 250 / 792.0, 125 / 612.0));
        Assert.Null(At(4, 125 / 792.0, 250 / 612.0));
    }

    [Fact]
    public void PlacesOnATurnedPageGoBothWays()
    {
        var navigation = PdfEditSession.Open(Linked()).Session!.Navigation;

        // A quarter of the way down a page turned 90 degrees is x 153 of its 612-wide upright frame.
        var target = navigation.TargetAt(4, 0.25);

        Assert.Equal(new PageTarget(4, 153, 0), target);
        Assert.Equal(0.25, navigation.FromTop(target!)!.Value, 6);
        Assert.Equal(0.4, navigation.FromTop(navigation.TargetAt(3, 0.4)!)!.Value, 6);
        // The chapter's /FitH gives only a top, which does not run down a turned page.
        Assert.Null(navigation.FromTop(new PageTarget(4, null, 500)));
        Assert.Null(navigation.TargetAt(5, 0.5));
    }

    [Fact]
    public void ABookmarkAddedIsReadAtOnceAndAfterASave()
    {
        var session = PdfEditSession.Open(Linked()).Session!;
        var navigation = session.Navigation;
        navigation.Outline();

        int added = session.AddBookmark("Later", navigation.TargetAt(3, 0.5)!, null);

        Assert.Equal(added, navigation.Outline()[^1].ObjectNumber);
        var reopened = PdfEditSession.Open(session.CurrentBytes()).Session!;
        var last = reopened.Navigation.Outline()[^1];
        Assert.Equal("Later", last.Title);
        var target = Assert.IsType<PageTarget>(last.Target);
        Assert.Equal(reopened.Pages[0].ObjectNumber, target.PageObjectNumber);
        Assert.Equal(0.5, reopened.Navigation.FromTop(target)!.Value, 6);
    }
}
