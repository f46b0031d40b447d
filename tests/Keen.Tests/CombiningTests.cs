using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Rendering;

namespace Keen.Tests;

public sealed class CombiningTests
{
    /// <summary>Opened the way the dialog opens an added file.</summary>
    private static CombineEntry Added(byte[] pdf, string name, string? password = null)
    {
        Assert.Equal(CombineOpen.Added, Combining.TryOpen(pdf, name, password, reportProtected: false, out var entry, out var message));
        Assert.Null(message);
        return entry!;
    }

    [Fact]
    public void Files_combine_in_the_order_chosen_with_every_page()
    {
        var small = Added(CommandPdfs.Pages(2, 200, 200), "small");
        var square = Added(CommandPdfs.Pages(3, 300, 300), "square");
        // The locked file is asked for its password until the right one is given.
        var locked = CommandPdfs.Locked();
        Assert.Equal(CombineOpen.NeedsPassword, Combining.TryOpen(locked, "locked", null, false, out _, out _));
        Assert.Equal(CombineOpen.NeedsPassword, Combining.TryOpen(locked, "locked", "wrong", false, out _, out _));
        var unlocked = Added(locked, "locked", "secret");
        Assert.True(unlocked.OpenedWithPassword);
        Assert.True(unlocked.IsProtected);

        var combined = Combining.Combine([square, unlocked, small]);

        Assert.False(PdfDocument.Load(combined).IsEncrypted);
        Assert.Equal(
            [(300d, 300d), (300, 300), (300, 300), (300, 400), (200, 200), (200, 200)],
            PdfPageSizes.Read(combined).Select(s => (s.WidthPoints, s.HeightPoints)));
        // A bookmark for each part, as the dialog promises.
        var session = PdfEditSession.TryOpen(combined, out _)!;
        Assert.Equal(["square", "locked", "small"], session.Navigation.Outline().Select(e => e.Title));
    }

    [Fact]
    public void Files_that_cannot_be_combined_are_refused_with_the_reason()
    {
        Assert.Equal(CombineOpen.Refused, Combining.TryOpen("not a PDF at all"u8.ToArray(), "notes", null, false, out var entry, out var why));
        Assert.Null(entry);
        Assert.False(string.IsNullOrEmpty(why));

        // The open document, protected against assembly, is refused; the same file added in the dialog is taken.
        Assert.Equal(CombineOpen.Refused, Combining.TryOpen(CommandPdfs.Locked(), "locked", "secret", reportProtected: true, out _, out why));
        Assert.Contains("cannot be put into another document", why);
    }
}
