namespace CalraRix.Keen.Desktop;

/// <summary>
/// What the person did when Keen asked about a file changed on disk.
/// </summary>
public enum ChangedFileAnswer
{
    /// <summary>
    /// Nothing was written. The file stays as it is on disk, and Keen's copy stays as the
    /// person left it.
    /// </summary>
    Cancel,

    /// <summary>
    /// Write the file, overwriting what is there.
    /// </summary>
    Replace,

    /// <summary>
    /// Write the file under a new name, leaving the one on disk alone.
    /// </summary>
    SaveCopy,
}
