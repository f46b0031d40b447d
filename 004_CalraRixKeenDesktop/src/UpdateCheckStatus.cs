namespace CalraRix.Keen.Desktop;

/// <summary>
/// The outcome of one check against the published feed (|updates-6|, |updates-7|,
/// |updates-11|).
/// </summary>
internal enum UpdateCheckStatus
{
    /// <summary>
    /// No newer version than the one running (|updates-7|).
    /// </summary>
    UpToDate,

    /// <summary>
    /// A newer version exists. Nothing has been downloaded (|updates-13|), and nothing is
    /// installed silently (|updates-12|) — that takes the restart the person agrees to.
    /// </summary>
    UpdateAvailable,

    /// <summary>
    /// No network, a rejected signature, a file that the published one does not vouch for
    /// (|updates-14|) — or no update channel in this build at all (|updates-15|). Never asks
    /// again on its own (|updates-11|); the person may choose Check again.
    /// </summary>
    Failed,
}
