namespace CalraRix.Keen.Desktop;

/// <summary>
/// The two formats a page can be turned into.
/// </summary>
public enum PageImageFormat
{
    /// <summary>
    /// Portable Network Graphics. Lossless.
    /// </summary>
    Png,

    /// <summary>
    /// Joint Photographic Experts Group. Smaller, and lossy.
    /// </summary>
    Jpeg,
}
