using System;
using System.Collections.Generic;
using System.Linq;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// A place is stored flat so the list can be saved as plain records; Percent 0 and the defaults are
/// what an entry carries when nothing else was given.
/// </summary>
public sealed record RememberedPlace(
    string     Path,
    int        Page,
    double     Fraction,
    ZoomMode   Zoom = ZoomMode.FitWidth,
    double     Percent = 0,
    PageSpread Spread = PageSpread.One);

/// <summary>
/// The view handed to and from the remembered list: position, zoom mode, percentage and layout
/// together.
/// </summary>
public readonly record struct ReadingView(
    ReadingPosition Place,
    ZoomMode        Mode,
    double          Percent,
    PageSpread    Spread = PageSpread.One);

/// <summary>
/// Remembered places, keyed by path and kept most-recently-used first.
///
/// <para>
/// Most-recent-first is what lets the list bound itself without a second rule:
/// taking it from the end is taking the places nobody has needed, and the one
/// just reached is at the front by construction.
/// </para>
/// </summary>
public static class ReadingPositions
{
    /// <summary>
    /// Once a new place would push the list past this many, the least recently used entries at the
    /// end are the ones dropped.
    /// </summary>
    public const int Max = 200;

    // Case-insensitivity is what Windows paths mean; on a case-sensitive system
    // two files differing only in case are still treated as one, which is the
    // safe side to err toward for remembering a position.
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The same path is the same document wherever it is opened, so moving to a
    /// page is a change to its entry rather than a second one. Copies: the list
    /// this was given stays as it was.
    /// </summary>
    public static IReadOnlyList<RememberedPlace> Remember(
        IReadOnlyList<RememberedPlace> places, string path, ReadingView view)
    {
        ArgumentNullException.ThrowIfNull(places);
        if (string.IsNullOrEmpty(path))
        {
            // An empty or null path has nothing to key on, so the list comes back unchanged rather
            // than gaining an entry.
            return places;
        }

        // Dropping any entry for this path before inserting keeps one entry per path, so a revisit
        // moves it to the front instead of duplicating it.
        var updated = places.Where(place => !PathComparer.Equals(place.Path, path)).ToList();
        updated.Insert(0, new RememberedPlace(path, view.Place.Page, view.Place.Fraction, view.Mode, view.Percent, view.Spread));

        if (updated.Count > Max)
        {
            // With 201 entries this removes just the last one, the place used longest ago.
            updated.RemoveRange(Max, updated.Count - Max);
        }

        return updated;
    }

    public static ReadingView? For(IReadOnlyList<RememberedPlace> places, string path)
    {
        ArgumentNullException.ThrowIfNull(places);
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var remembered = places.FirstOrDefault(place => PathComparer.Equals(place.Path, path));

        return remembered is null
            ? null
            : new ReadingView(new ReadingPosition(remembered.Page, remembered.Fraction), remembered.Zoom, remembered.Percent, Enum.IsDefined(remembered.Spread) ? remembered.Spread : PageSpread.One);
    }

    /// <summary>
    /// The places whose file still exists, as <paramref name="exists"/> decides.
    /// </summary>
    public static IReadOnlyList<RememberedPlace> PruneMissing(
        IReadOnlyList<RememberedPlace> places, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(places);
        ArgumentNullException.ThrowIfNull(exists);

        // The check runs once per entry, so a slow file check costs one call for each remembered
        // place.
        return places.Where(place => exists(place.Path)).ToList();
    }
}
