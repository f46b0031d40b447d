namespace CalraRix.Keen.Desktop;

/// <summary>
/// What closing a page amounts to when its edits have not been saved.
/// The decision is asked of, never taken by the close function itself — that
/// function is told which one this is.
/// </summary>
public enum UnsavedChoice
{
    /// <summary>
    /// Save the file first, then close it. Keen itself writes the save, if the
    /// file can be saved.
    /// </summary>
    Save,

    /// <summary>
    /// Close the page without saving; the edits go with it.
    /// </summary>
    Discard,

    /// <summary>
    /// Do nothing — the page stays open exactly as it is, and no block is asked for any
    /// longer.
    /// </summary>
    Cancel,
}
