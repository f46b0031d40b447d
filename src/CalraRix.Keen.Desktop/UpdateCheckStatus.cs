namespace CalraRix.Keen.Desktop;

/// <summary>
/// The outcome of one check against the published feed.
/// </summary>
internal enum UpdateCheckStatus
{
    /// <summary>
    /// No newer version than the one running.
    /// </summary>
    UpToDate,

    /// <summary>
    /// A newer version exists. Nothing has been downloaded, and nothing is
    /// installed silently — that takes the restart the person agrees to.
    /// </summary>
    UpdateAvailable,

    /// <summary>
    /// No network, a rejected signature, a file that the published one does not vouch for
    /// — or no update channel in this build at all. Never asks
    /// again on its own; the person may choose Check again.
    /// </summary>
    Failed,
}
