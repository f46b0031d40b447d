namespace CalraRix.Pdf.Core.Writing;

/// <summary>
/// Cross-reference subsection layout: consecutive object numbers share one subsection.
/// ISO 32000-2:2020, 7.5.4.
/// </summary>
internal static class XrefSubsections
{
    /// <summary>The runs of consecutive numbers, in order, each led by its first number.</summary>
    public static IEnumerable<(int First, List<int> Run)> Runs(IEnumerable<int> numbers)
    {
        // Null until the first number, so an empty input yields no runs at all.
        List<int>? current = null;
        foreach (int number in numbers)
        {
            // Only an exact successor extends the run. A duplicate or a smaller number starts a
            // new run, so unsorted input gives many short runs. Example: 1,2,3,7,8 gives
            // (1,[1,2,3]) and (7,[7,8]).
            if (current is not null && number == current[^1] + 1)
            {
                current.Add(number);
                continue;
            }
            // The finished run is yielded before a new list replaces it, so each yielded list is
            // never modified afterwards.
            if (current is not null) yield return (current[0], current);
            current = [number];
        }
        // The last run has no following number to close it, so it is flushed here.
        if (current is not null) yield return (current[0], current);
    }
}
