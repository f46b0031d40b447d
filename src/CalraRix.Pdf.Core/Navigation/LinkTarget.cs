namespace CalraRix.Pdf.Core.Navigation;

/// <summary>Where an activation takes the reader [PDF32000-1:2008 12.6.4.8.2]</summary>
public abstract record LinkTarget;

/// <summary>A page of the same document, shown at its top edge, or where a destination says</summary>
/// <param name="PageObjectNumber">The page's object number.</param>
/// <param name="Left">Where the view's left edge is put, in the page's user space; <see langword="null"/> keeps the view as it is.</param>
/// <param name="Top">Where the view's top edge is put, in the page's user space; <see langword="null"/> keeps the view as it is.</param>
public sealed record PageTarget(
    int PageObjectNumber,
    double? Left,
    double? Top) : LinkTarget;

/// <summary>An address for the viewer to open</summary>
/// <param name="Uri">The address, exactly as the file wrote it.</param>
public sealed record WebTarget(string Uri) : LinkTarget;

/// <summary>A step through the viewer's history</summary>
/// <param name="Step">The step to take.</param>
public sealed record StepTarget(PageStep Step) : LinkTarget;

/// <summary>A link Keen does not follow, such as a script or another file</summary>
/// <param name="Reason">Why it is not followed, in words for the reader.</param>
public sealed record UnfollowedTarget(string Reason) : LinkTarget;
