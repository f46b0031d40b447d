using System.Threading.Tasks;
using CalraRix.Pdf.Rendering;
using Avalonia.Styling;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Wires Settings and the ribbon View tab to concrete defaults and callbacks.
/// </summary>
internal sealed record SettingsHooks(
    PdfViewSettings View,
    Func<AppTheme> Theme,
    Action<AppTheme> SetTheme,
    Func<string?> SignaturesFolder,
    Func<Task<string?>> ChooseSignaturesFolder,
    bool OffersOpenGL,
    Func<bool> UseOpenGL,
    Action<bool> SetOpenGL,
    Func<bool> ContinueWhereLeftOff,
    Action<bool> SetContinueWhereLeftOff);
