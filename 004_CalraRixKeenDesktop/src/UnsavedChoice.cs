namespace CalraRix.Keen.Desktop;

/// <summary>
/// What closing a page amounts to when its edits have not been saved (|close-18| to
/// |close-22|). The decision is asked of, never taken by the close function itself — that
/// function is told which one this is.
/// </summary>
public enum UnsavedChoice
{
    /// <summary>
    /// Save the file first, then close it. Keen itself writes the save (|close-22|), if the
    /// file can be saved (|save| section).
    /// </summary>
    Save,

    /// <summary>
    /// Close the page without saving; the edits go with it.
    /// </summary>
    Discard,

    /// <summary>
    /// Do nothing — the page stays open exactly as it is, and no block is asked for any
    /// longer (|close-21|).
    /// </summary>
    Cancel,
}
