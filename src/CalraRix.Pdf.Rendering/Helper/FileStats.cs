namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>How heavy a file is: its size in bytes and how many pages it has.</summary>
public sealed record FileStats(long FileSize, int PageCount);
