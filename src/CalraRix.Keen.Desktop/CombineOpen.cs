namespace CalraRix.Keen.Desktop;

/// <summary>
/// What came of one file asked to join the combine queue.
/// </summary>
public enum CombineOpen
{
    /// <summary>
    /// Opened and read. It may still be listed as damaged — that is for repairing to
    /// carry on with, not a reason to refuse the file.
    /// </summary>
    Added,

    /// <summary>
    /// Locked, and not one of the passwords tried for it. It was kept so the person need not
    /// name it a second time once they have the password.
    /// </summary>
    PasswordRequired,

    /// <summary>
    /// Not added at all — a PDFNET package to take apart first, already the limit of files to
    /// combine, or only one file was chosen for combining.
    /// </summary>
    Refused,
}
