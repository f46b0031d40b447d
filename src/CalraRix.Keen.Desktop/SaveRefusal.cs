namespace CalraRix.Keen.Desktop;

/// <summary>
/// Why a save did not happen.
/// </summary>
public enum SaveRefusal
{
    /// <summary>
    /// Nothing was refused. The file was written.
    /// </summary>
    None,

    /// <summary>
    /// The file is inside the place it was opened from, which is not writable.
    /// </summary>
    Elsewhere,

    /// <summary>
    /// The file is read-only on disk.
    /// </summary>
    ReadOnly,

    /// <summary>
    /// The file's permissions cannot be kept exactly. A stricter kind of read-only — the
    /// person has to ask to be allowed past this, name by name.
    /// </summary>
    PermissionsNotKept,

    /// <summary>
    /// Known open somewhere else.
    /// </summary>
    OpenElsewhere,

    /// <summary>
    /// The file's size or timestamp no longer matches what Keen wrote. Only
    /// confirming finds this out in full — the person's own actions are checked first.
    /// The file is never written, and never quietly taken over, while anything else has the
    /// right to it.
    /// </summary>
    ChangedOnDisk,

    /// <summary>
    /// There is nothing at the path any more. Whether deleting is permitted is a
    /// capability anyway, so no named way past is offered here — the saved and open state is
    /// left exactly as it was. Only confirming finds this out in full.
    /// </summary>
    MissingOnDisk,
}
