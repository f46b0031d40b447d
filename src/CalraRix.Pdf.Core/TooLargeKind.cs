namespace CalraRix.Pdf.Core;

/// <summary>What a size limit that was exceeded applied to.</summary>
public enum TooLargeKind
{
    /// <summary>
    /// The enum value names which kind of limit a too-large error reports.
    /// </summary>
    Part,
    Unpacked,
    Index,
    Memory,
    Computer
}
