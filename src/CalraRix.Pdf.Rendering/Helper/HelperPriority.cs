namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>
/// How soon a request to the helper is wanted. Requests are answered most urgent first, and in
/// the order they were asked within one priority.
/// </summary>
public enum HelperPriority
{
    /// <summary>A reader is waiting on it: the window is blocked or the reader is typing.</summary>
    Now,

    /// <summary>A page on screen.</summary>
    Visible,

    /// <summary>A whole page for a job the reader started and waits for, such as an export.</summary>
    FullPage,

    /// <summary>One step of a scan through the pages, such as a search.</summary>
    Pages,

    /// <summary>Work nobody waits for: thumbnails, words read ahead, the saved-copy check.</summary>
    Background,
}
