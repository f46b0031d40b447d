namespace CalraRix.Keen.Desktop;

/// <summary>
/// How one of the search pill's three amounts is reached. Every
/// amount's title bar state stays readable at every width: the other portions give way, a fill
/// portion shrinks first, a fixed amount stays at size and the title bar scrolls to it instead.
/// A single small screen can show barely more than one amount at a time.
/// </summary>
public enum SearchPillPlace
{
    /// <summary>
    /// Drawn at size always — never made smaller to fit. The title bar
    /// scrolls to it rather than shrinking it or displacing anything else by it: of the
    /// document list, the opening strip and this, it is the one that keeps its size at
    /// every place.
    /// </summary>
    Fixed,

    /// <summary>
    /// Takes part in proportional sharing, between the document list and the opening strip
    /// — and is the only amount there that does. Every other easily resised amount
    /// may give way first at a narrow width, but this
    /// is never the one that makes the title bar scroll: once those others are at their floor
    /// and nothing more has been shared out, this portion keeps the rest of it rather than
    /// blanking. Three equal proportions while all three share; no more reserved floor of its
    /// own.
    /// </summary>
    Fill,

    /// <summary>
    /// Takes only what the other two leave over — with every
    /// outer margin already fitted, this is the portion that runs out of room first, so the
    /// bar scrolls to the currently focused result rather than making any other one smaller.
    /// Shares with nothing.
    /// </summary>
    GivesWay,
}
