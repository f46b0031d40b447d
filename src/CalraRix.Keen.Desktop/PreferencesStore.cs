using System.IO;
using System.Text.Json;
using CalraRix.Pdf.Core.Writing;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The preferences Keen keeps in preferences.json in the settings folder. The same record feeds
/// the Preferences window, the saved image options and the zoom toolbar, which had three
/// readers doing this work their own way.
///
/// The read is forgiving, since an absent or damaged file is simply no preferences. The update
/// reads what is there before changing one, so the theme and the signature folder survive each
/// other.
/// </summary>
internal static class PreferencesStore
{
    /// <summary>The preferences file, or null without a settings folder.</summary>
    private static string? FilePath => SettingsFolder.File("preferences.json");

    /// <summary>The tool to start with. Select is what the file holds for none.</summary>
    public static PointerTool LoadTool() => PointerTools.Parse(Load(FilePath).Tool);

    /// <summary>
    /// Stores the enum's own name, which PointerTools.Parse reads back in LoadTool.
    /// </summary>
    public static void SaveTool(PointerTool tool) =>
        Update(FilePath, p => p with { Tool = tool.ToString() });

    /// <summary>The look of the window.</summary>
    public static AppTheme LoadTheme() => AppThemes.Parse(Load(FilePath).Theme);

    /// <summary>
    /// Goes through AppThemes.Format so that the text written is what AppThemes.Parse accepts.
    /// </summary>
    public static void SaveTheme(AppTheme theme) =>
        Update(FilePath, p => p with { Theme = AppThemes.Format(theme) });

    /// <summary>The folder the Signatures entry reads its favourites from; "" is the default one.</summary>
    public static string LoadSignaturesFolder() => Load(FilePath).SignaturesFolder;

    public static void SaveSignaturesFolder(string folder) =>
        Update(FilePath, p => p with { SignaturesFolder = folder });

    /// <summary>
    /// What Save page as image... last used, or the default format at 150 dpi when a file Keen
    /// has not written says otherwise.
    /// </summary>
    public static (PageImageFormat Format, int Dpi) LoadImageExport()
    {
        // The file is read once, so the format and the resolution come from the same snapshot.
        var p = Load(FilePath);
        // A name that parses but is no defined member, such as a bare number, falls back to the
        // default format as well.
        var format = p.ImageFormat is not null
            && Enum.TryParse<PageImageFormat>(p.ImageFormat, out var kind)
            && Enum.IsDefined(kind)
            ? kind
            : default;
        // Only a resolution the export offers is taken back, so a hand-edited 151 becomes 150.
        var dpi = p.ImageResolution is { } v && PageImages.Resolutions.Contains(v)
            ? v
            : PageImages.DefaultResolution;
        return (format, dpi);
    }

    /// <summary>
    /// The format and the resolution are written in one update, so the pair never gets split across
    /// two reads of the file.
    /// </summary>
    public static void SaveImageExport(PageImageFormat format, int dpi) =>
        Update(FilePath, p => p with { ImageFormat = format.ToString(), ImageResolution = dpi });

    /// <summary>
    /// The palettes the two groups of pop-ups pick from, unless Preferences has replaced one.
    /// Each group has its own, since the marks they cover are different.
    /// </summary>
    public static (MarkColour Highlight, MarkColour Line) LoadMarkColours()
    {
        // Each colour is parsed against its own group's palette, so a name that belongs only to
        // the other group is not taken.
        var p = Load(FilePath);
        return (MarkColours.Parse(p.HighlightColour, MarkColours.Highlights),
                MarkColours.Parse(p.LineColour, MarkColours.Lines));
    }

    public static void SaveHighlightColour(MarkColour colour) =>
        Update(FilePath, p => p with { HighlightColour = colour.Name });

    public static void SaveLineColour(MarkColour colour) =>
        Update(FilePath, p => p with { LineColour = colour.Name });

    /// <summary>The name the tools stamp into what they add, or nothing until one is set.</summary>
    public static string LoadNoteAuthor() => Load(FilePath).NoteAuthor?.Trim() ?? "";

    /// <summary>
    /// Blank or whitespace-only input clears the field rather than storing spaces, and
    /// LoadNoteAuthor then gives "".
    /// </summary>
    public static void SaveNoteAuthor(string name) =>
        Update(FilePath, p => p with { NoteAuthor = string.IsNullOrWhiteSpace(name) ? null : name.Trim() });

    /// <summary>Whether the pages show their links, buttons and form fields as boxes: off on the first run.</summary>
    public static bool LoadHighlightFields() => Load(FilePath).HighlightFields ?? false;

    public static void SaveHighlightFields(bool on) =>
        Update(FilePath, p => p with { HighlightFields = on });

    public static bool LoadUseOpenGL() => Load(FilePath).UseOpenGL ?? false;

    public static void SaveUseOpenGL(bool on) =>
        Update(FilePath, p => p with { UseOpenGL = on });

    /// <summary>
    /// Whether Save offers to make amends to each page Keen changes in turn, or once only, so
    /// that a few minutes of quick edits is as few questions. Keen asks.
    /// </summary>
    public static bool LoadCheckSavesPageByPage() => Load(FilePath).CheckSavesPageByPage ?? true;

    /// <summary>
    /// Stores the answer either way, since the load treats absent as true and a stored false has to
    /// stay false.
    /// </summary>
    public static void SaveCheckSavesPageByPage(bool on) =>
        Update(FilePath, p => p with { CheckSavesPageByPage = on });

    /// <summary>
    /// The zoom a newly opened window starts at. Page width is what the file holds for none,
    /// and for one it has never heard of.
    /// </summary>
    public static StartZoom LoadStartZoom() =>
        Enum.TryParse<StartZoom>(Load(FilePath).StartZoom, out var zoom) && Enum.IsDefined(zoom)
            ? zoom
            : StartZoom.PageWidth;

    public static void SaveStartZoom(StartZoom zoom) =>
        Update(FilePath, p => p with { StartZoom = zoom.ToString() });

    /// <summary>The spread a newly opened window starts at, the default one for none.</summary>
    public static PageSpread LoadStartSpread() =>
        Enum.TryParse<PageSpread>(Load(FilePath).StartSpread, out var spread) && Enum.IsDefined(spread)
            ? spread
            : default;

    public static void SaveStartSpread(PageSpread spread) =>
        Update(FilePath, p => p with { StartSpread = spread.ToString() });

    /// <summary>Whether a document is reopened where it was left, yes for none.</summary>
    public static bool LoadContinueWhereLeftOff() => Load(FilePath).ContinueWhereLeftOff ?? true;

    public static void SaveContinueWhereLeftOff(bool on) =>
        Update(FilePath, p => p with { ContinueWhereLeftOff = on });

    /// <summary>How absent or damaged is nothing there: every field falls back to its default.</summary>
    internal static Preferences Load(string? path)
    {
        try
        {
            // No settings folder and no file both give every default, never an exception.
            if (path is null || !File.Exists(path)) return new Preferences();
            // A file holding the JSON literal null deserializes to null and is treated as empty
            // too.
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path)) ?? new Preferences();
        }
        catch
        {
            // Any read or parse failure, including bad JSON or a type mismatch, lands here.
            return new Preferences();   // a damaged file is simply no preferences
        }
    }

    /// <summary>Changes one field of the file as it is, writing it out.</summary>
    internal static void Update(string? path, Func<Preferences, Preferences> change)
    {
        // Without a settings folder nothing is written, which matches Load returning defaults for
        // a null path.
        if (path is null) return;
        try
        {
            // The folder may not exist yet on a first run, and writing would otherwise throw.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Reads the current file first, so the change touches one field and keeps the rest; a
            // damaged file is replaced by defaults plus this field.
            SafeFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(change(Load(path))));
        }
        catch
        {
            // preferences that could not be kept cost nothing but a guess next time
        }
    }

    /// <param name="Tool">The starting pointer tool, named the way PointerTool prints.</param>
    /// <param name="Theme">The look of the window, as AppThemes formats it.</param>
    /// <param name="SignaturesFolder">The folder the Signatures entry reads from; absent is the default one.</param>
    /// <param name="ImageFormat">The image format last used, by name.</param>
    /// <param name="ImageResolution">The last resolution, in dpi.</param>
    /// <param name="HighlightColour">What the highlight pop-up last picked, by name.</param>
    /// <param name="LineColour">What the line pop-up last picked, by name.</param>
    /// <param name="NoteAuthor">The name stamped into what is added, so a reviewer's work stands alone.</param>
    /// <param name="HighlightFields">Show the page's links, buttons and form fields as boxes.</param>
    /// <param name="UseOpenGL">Draw the pages with the graphics card on Linux.</param>
    /// <param name="CheckSavesPageByPage">Offer to make amends to each page Keen changes in turn.</param>
    /// <param name="StartZoom">The zoom a newly opened window starts at, by name.</param>
    /// <param name="ContinueWhereLeftOff">Reopen a document where it was left.</param>
    /// <param name="StartSpread">The spread a newly opened window starts at, by name.</param>
    public sealed record Preferences(string? Tool = null, string? Theme = null,
                                     string? SignaturesFolder = null, string? ImageFormat = null,
                                     int? ImageResolution = null, string? HighlightColour = null,
                                     string? LineColour = null, string? NoteAuthor = null,
                                     bool? HighlightFields = null, bool? UseOpenGL = null,
                                     bool? CheckSavesPageByPage = null, string? StartZoom = null,
                                     bool? ContinueWhereLeftOff = null, string? StartSpread = null);
}
