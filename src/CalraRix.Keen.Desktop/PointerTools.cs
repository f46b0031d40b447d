namespace CalraRix.Keen.Desktop;

/// <summary>Reads a <see cref="PointerTool"/> back from the preferences file.</summary>
public static class PointerTools
{
    /// <summary>
    /// The tool named by its enum name, as <see cref="PreferencesStore.SaveTool"/> writes it;
    /// none or an unknown name is <see cref="PointerTool.Select"/>.
    /// </summary>
    public static PointerTool Parse(string? stored) =>
        Enum.TryParse<PointerTool>(stored, out var tool) && Enum.IsDefined(tool) ? tool : PointerTool.Select;
}
