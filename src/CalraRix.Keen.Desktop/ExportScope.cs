namespace CalraRix.Keen.Desktop;

/// <summary>
/// Which pages an export takes.
/// </summary>
internal enum ExportScope
{
    /// <summary>
    /// Only the page being shown.
    /// </summary>
    CurrentPage,

    /// <summary>
    /// The pages the person has selected.
    /// </summary>
    SelectedPages,

    /// <summary>
    /// Every page of the document.
    /// </summary>
    AllPages,
}
