#pragma warning disable SA1204
namespace CalraRix.Keen.Desktop;

/// <summary>What to export as page images: which pages, in what format, at what resolution.</summary>
internal sealed record ExportRequest(
    ExportScope Scope,
    PageImageFormat Format,
    int Dpi);
