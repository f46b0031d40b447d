using CalraRix.Pdf.Core.Documents;

namespace CalraRix.Pdf.Core.Navigation;

public sealed class DocumentNavigation
{
    internal DocumentNavigation(PdfDocument document) { }
    public IReadOnlyList<OutlineEntry> Outline() => throw new NotImplementedException();
    public bool AsksForOutline => throw new NotImplementedException();
    public PageTarget? TargetAt(int pageObjectNumber, double fromTop) => throw new NotImplementedException();
    public double? FromTop(PageTarget target) => throw new NotImplementedException();
    public IReadOnlyList<PageLink> LinksOn(int pageObjectNumber) => throw new NotImplementedException();
}

public sealed record OutlineEntry(int ObjectNumber, string Title, LinkTarget? Target, bool Bold, bool Italic, bool StartsOpen, IReadOnlyList<OutlineEntry> Children);

public sealed record PageLink(double Left, double Top, double Right, double Bottom, LinkTarget Target)
{
    public bool Contains(double x, double y) => throw new NotImplementedException();
}
