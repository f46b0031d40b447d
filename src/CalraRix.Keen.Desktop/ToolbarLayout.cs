namespace CalraRix.Keen.Desktop;

/// <summary>
/// What the toolbar keeps inline at this window width. A group goes behind
/// the ⋯ menu when the window is narrower than the group needs.
/// </summary>
public readonly record struct ToolbarLayout(bool ShowPageOperations, bool ShowDocumentOperations)
{
    /// <summary>Below this, page operations move into the ⋯ menu.</summary>
    public const double PageOperationsNeed = 777;

    /// <summary>Below this, document operations move into the ⋯ menu.</summary>
    public const double DocumentOperationsNeed = 912;

    /// <summary>
    /// The layout for <paramref name="windowWidth"/>: each group shows inline
    /// once the window is at least as wide as it needs.
    /// </summary>
    public static ToolbarLayout For(double windowWidth) =>
        new(windowWidth >= PageOperationsNeed, windowWidth >= DocumentOperationsNeed);
}
