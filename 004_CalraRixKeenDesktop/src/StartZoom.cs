namespace CalraRix.Keen.Desktop;

/// <summary>
/// What a fresh opening of a document fits itself to.
/// </summary>
public enum StartZoom
{
    /// <summary>
    /// The whole width (|zoom-3|). What |layout-17| keeps on unless the person has changed it.
    /// </summary>
    PageWidth,

    /// <summary>
    /// The whole page, width and height (|zoom-6|).
    /// </summary>
    WholePage,

    /// <summary>
    /// 100% (|zoom-7|).
    /// </summary>
    ActualSize,
}
