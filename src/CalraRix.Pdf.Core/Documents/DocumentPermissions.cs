namespace CalraRix.Pdf.Core.Documents;

/// <summary>The user access permissions of a protected file, from its <c>/P</c> entry (ISO 32000-1 7.6.3.2, table 22).</summary>
public sealed class DocumentPermissions(long bits)
{
    /// <summary>Whether the pages may be assembled: inserted, rotated, deleted, and bookmarks made (bit 11).</summary>
    public bool Assembly { get; } = (bits & (1 << 10)) != 0;
}
