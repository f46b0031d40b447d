/*
 * Checks, without any window, the pure rules behind opening: tab indices after a close or a key,
 * which files a drop yields, the recent and pinned lists, remembered reading places, window
 * placement across screens and the plan for the last session. Each of these is a static call that
 * takes the current state and returns a new value. Most of the checks are exact worked numbers.
 * The rest check that a call hands back the same instance when nothing changes.
 */
using Avalonia;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Viewer;

namespace Keen.Tests;

/// <summary>The rules the ways of opening rest on: tab order, drops, recent files, places, window placement, the last session.</summary>
public sealed class OpeningRulesTests
{
    /// <summary>
    /// Step wraps at both ends: backward from index 0 of five gives 4, and forward from 4 gives 0.
    /// </summary>
    [Fact]
    public void Tab_order_after_a_close_by_step_by_number_and_for_the_strip()
    {
        Assert.Equal(-1, TabOrder.AfterClose(1, 0, 0));
        Assert.Equal(1, TabOrder.AfterClose(4, 2, 0));
        Assert.Equal(2, TabOrder.AfterClose(4, 2, 3));
        Assert.Equal(2, TabOrder.AfterClose(4, 2, 2));
        Assert.Equal(2, TabOrder.AfterClose(4, 3, 3));
        Assert.Equal(4, TabOrder.Step(5, 0, forward: false));
        Assert.Equal(0, TabOrder.Step(5, 4, forward: true));
        // ByNumber counts from one, so 3 of five is index 2. A 9 is answered with the last index
        // even past the count, while 3 of only two gives -1.
        Assert.Equal(2, TabOrder.ByNumber(5, 3));
        Assert.Equal(4, TabOrder.ByNumber(5, 9));
        Assert.Equal(-1, TabOrder.ByNumber(2, 3));
        // The expected offsets stay between 0 and 600, where 600 is 1000 − 400. When 300 already
        // fits within 400, the offset stays at 0.
        Assert.Equal(0, TabOrder.StripOffsetAfterWheel(30, 1000, 400, 1));
        Assert.Equal(600, TabOrder.StripOffsetAfterWheel(580, 1000, 400, -1));
        Assert.Equal(0, TabOrder.StripOffsetAfterWheel(0, 300, 400, -1));

        // The file must really exist, because the entry spelled through "sub/.." still matches it
        // at index 1. The null entry before it is passed over.
        var folder = Directory.CreateTempSubdirectory("keen-tabs-").FullName;
        var a = Path.Combine(folder, "a.pdf");
        File.WriteAllBytes(a, CommandPdfs.Pages(1));
        Assert.Equal(1, TabOrder.IndexOfFile([null, Path.Combine(folder, "sub", "..", "a.pdf")], a));
        Assert.Equal(-1, TabOrder.IndexOfFile([null], a));
    }

    private static Dropped.Item Item(bool isFolder, string? path) => new(isFolder, path);

    [Fact]
    public void A_drop_is_sorted_into_files_folders_and_things_elsewhere_and_says_why()
    {
        // The item with a null path is counted in Elsewhere and the folder in Folders. Only the
        // two real files reach Files, in their given order.
        var dropped = Dropped.Sort(new[] { Item(false, "/a.pdf"), Item(true, "/docs"), Item(false, null), Item(false, "/b.pdf") });
        Assert.Equal(["/a.pdf", "/b.pdf"], dropped.Files);
        Assert.Equal((1, 1), (dropped.Folders, dropped.Elsewhere));
        Assert.StartsWith("Folders and items", dropped.Why());
        Assert.Equal("Folders cannot be opened. Drop the PDFs in them instead.", Dropped.Sort(new[] { Item(true, "/x"), Item(true, "/y") }).Why());
        // A path of only a space is treated as not a file. A drop of one plain PDF gives no reason
        // at all (null).
        Assert.StartsWith("That is not a file", Dropped.Sort(new[] { Item(false, " ") }).Why());
        Assert.Null(Dropped.Sort(new[] { Item(false, "/a.pdf") }).Why());
    }

    [Fact]
    public void Recent_files_move_to_the_top_are_capped_and_pins_leave_the_list()
    {
        var state = RecentFilesState.Empty;
        // Thirty-two adds go past the cap, so the oldest fall off the end.
        foreach (var i in Enumerable.Range(0, 32)) state = RecentFiles.Add(state, $"/f{i}.pdf");
        // Adding "/F5.PDF" matches the earlier "/f5.pdf" regardless of case. It replaces that
        // entry at the top, so the list keeps its capped count.
        state = RecentFiles.Add(state, "/F5.PDF");
        Assert.Equal(RecentFiles.MaxRecent, state.Recent.Count);
        Assert.Equal(["/F5.PDF", "/f31.pdf"], state.Recent.Take(2));
        Assert.DoesNotContain("/f5.pdf", state.Recent);

        // Pinning moves the path out of Recent. After that, adding it again returns the very same
        // state object.
        state = RecentFiles.Pin(state, "/f31.pdf");
        Assert.Equal(["/f31.pdf"], state.Pinned);
        Assert.DoesNotContain("/f31.pdf", state.Recent);
        Assert.Same(state, RecentFiles.Add(state, "/f31.pdf"));
        state = RecentFiles.Unpin(state, "/f31.pdf");
        Assert.Empty(state.Pinned);
        Assert.Equal("/f31.pdf", state.Recent[0]);

        // The earlier unpin leaves no pins, so these fifteen reach the limit. CanPin then refuses
        // a sixteenth, and Pin returns the state unchanged.
        foreach (var i in Enumerable.Range(0, 15)) state = RecentFiles.Pin(state, $"/p{i}.pdf");
        Assert.False(RecentFiles.CanPin(state, "/more.pdf"));
        Assert.Same(state, RecentFiles.Pin(state, "/more.pdf"));
        // Clearing empties only Recent and keeps the fifteen pins. PruneMissing then keeps only
        // the pins the predicate reports as present.
        state = RecentFiles.ClearRecent(state);
        Assert.Equal((15, 0), (state.Pinned.Count, state.Recent.Count));
        Assert.Equal(["/p1.pdf"], RecentFiles.PruneMissing(state, path => path == "/p1.pdf").Pinned);
    }

    [Fact]
    public void Reading_places_are_kept_one_per_file_latest_first_and_bounded()
    {
        var view = new ReadingView(new ReadingPosition(3, 0.25), ZoomMode.Custom, 150, PageSpread.TwoCoverAlone);
        IReadOnlyList<RememberedPlace> places = [];
        // One place past Max pushes out the oldest, "/f0.pdf", because the latest is kept first.
        foreach (var i in Enumerable.Range(0, ReadingPositions.Max + 1))
            places = ReadingPositions.Remember(places, $"/f{i}.pdf", view with { Place = new ReadingPosition(i, 0) });
        Assert.Equal(ReadingPositions.Max, places.Count);
        Assert.Null(ReadingPositions.For(places, "/f0.pdf"));

        // "/F7.pdf" matches "/f7.pdf" regardless of case. It replaces that entry with the new view
        // and new spelling at the front, so the count stays at Max.
        places = ReadingPositions.Remember(places, "/F7.pdf", view);
        Assert.Equal(ReadingPositions.Max, places.Count);
        Assert.Equal(view, ReadingPositions.For(places, "/f7.pdf"));
        Assert.Equal("/F7.pdf", places[0].Path);
        // An empty path is not remembered, and the list comes back as the same instance.
        Assert.Same(places, ReadingPositions.Remember(places, "", view));
        // A spread this build does not know reads as one page.
        Assert.Equal(PageSpread.One, ReadingPositions.For([new RememberedPlace("/x.pdf", 0, 0, Spread: (PageSpread)42)], "/x.pdf")!.Value.Spread);
    }

    [Fact]
    public void A_window_is_kept_on_the_screen_it_overlaps_most()
    {
        // The right screen spans x 1920 to 3200. A 1000-wide window at x 3000 is moved to 3200 −
        // 1000 = 2200.
        PixelRect left = new(0, 0, 1920, 1080), right = new(1920, 0, 1280, 1024);
        // Past the right edge of the right screen: pulled back in.
        Assert.Equal(new PixelPoint(2200, 100), WindowPlacement.ClampToVisible(new(3000, 100), new(1000, 700), [left, right]));
        // Mostly on the left screen: kept there, inside it.
        Assert.Equal(new PixelPoint(920, 0), WindowPlacement.ClampToVisible(new(1300, -50), new(1000, 700), [left, right]));
        // On no screen: the first one.
        Assert.Equal(new PixelPoint(0, 380), WindowPlacement.ClampToVisible(new(-5000, 900), new(1000, 700), [left, right]));
        // Larger than the screen: its top-left corner stays visible.
        Assert.Equal(new PixelPoint(0, 0), WindowPlacement.ClampToVisible(new(100, 100), new(2500, 1200), [left]));
        // A 1200 × 700 request on a 1024 × 768 screen is expected to become 976 × 700. A screen of
        // 20 × 20 still yields at least 1 × 1.
        Assert.Equal(new Size(976, 700), WindowPlacement.FittedSize(1200, 700, 1024, 768));
        Assert.Equal(new Size(1, 1), WindowPlacement.FittedSize(800, 600, 20, 20));
    }

    [Fact]
    public void The_last_session_reopens_what_is_still_there_in_its_order()
    {
        // The remembered list repeats "/a.pdf" and holds one file that no longer exists.
        var remembered = new LastSession.Remembered(["/a.pdf", "/gone.pdf", "/b.pdf", "/a.pdf"], "/b.pdf");
        // The plan drops the repeat and the missing file but keeps the remembered order. The
        // missing file is reported separately in Missing.
        var plan = LastSession.For(remembered, [], path => path != "/gone.pdf");
        Assert.Equal(["/a.pdf", "/b.pdf"], plan.Open);
        Assert.Equal("/b.pdf", plan.Front);
        Assert.Equal(["/gone.pdf"], plan.Missing);

        // Files given at the start follow, and the last of them is in front.
        plan = LastSession.For(remembered, ["/c.pdf", "/b.pdf"], path => path != "/gone.pdf");
        // "/c.pdf" is appended and "/b.pdf" is not added twice. Front is the last file given at
        // start, "/b.pdf".
        Assert.Equal(["/a.pdf", "/b.pdf", "/c.pdf"], plan.Open);
        Assert.Equal("/b.pdf", plan.Front);

        // The front gone: the last one still there.
        Assert.Equal("/a.pdf", LastSession.For(new(["/a.pdf", "/b.pdf"], "/b.pdf"), [], path => path == "/a.pdf").Front);
        // With nothing remembered and no files given, the plan has no front.
        Assert.Null(LastSession.For(null, [], _ => true).Front);
    }
}
