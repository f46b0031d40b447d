namespace CalraRix.Keen.Desktop;

/// <summary>
/// What a fresh opening of a document fits itself to.
/// </summary>
public enum StartZoom
{
    /// <summary>
    /// The whole width. What Keen keeps on unless the person has changed it.
    /// </summary>
    PageWidth,

    /// <summary>
    /// The whole page, width and height.
    /// </summary>
    WholePage,

    /// <summary>
    /// 100%.
    /// </summary>
    ActualSize,
}
