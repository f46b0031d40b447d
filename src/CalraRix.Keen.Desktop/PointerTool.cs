namespace CalraRix.Keen.Desktop;

/// <summary>
/// Which tool the pointer is, when it is over the page.
/// </summary>
public enum PointerTool
{
    /// <summary>
    /// The normal arrow. A single tap selects; a rubber band selects the text it covers.
    /// </summary>
    Select,

    /// <summary>
    /// The hand. A drag scrolls the page.
    /// </summary>
    Hand,
}
