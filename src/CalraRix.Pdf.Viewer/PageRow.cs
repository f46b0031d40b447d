namespace CalraRix.Pdf.Viewer;

/// <summary>
/// One row of the page list: its index and the run of pages it shows.
/// </summary>
public readonly record struct PageRow(int Index, int First, int Count)
{
    /// <summary>
    /// For a zero count, Last is First − 1 and Holds is false for every page.
    /// </summary>
    public int Last => First + Count - 1;

    public bool Holds(int page) => page >= First && page <= Last;
}
