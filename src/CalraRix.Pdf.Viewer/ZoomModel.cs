using System;
using System.Globalization;
using System.Linq;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// How the zoom is chosen: fitted to the view, or set by hand.
/// </summary>
public enum ZoomMode
{
    FitWidth,
    FitPage,
    Custom,
}

/// <summary>
/// Zoom as the reader thinks of it — a percentage of a PDF point's true size (1/72 inch) — rather than a bare
/// scale factor. Keeps a fit mode, so the page refits instead of staying where it was, and clamps
/// zoom-in/out rather than letting it grow without bound.
/// </summary>
public sealed class ZoomModel
{
    /// <summary>DIPs per point at 100%: a point is 1/72 inch and a DIP 1/96 inch.</summary>
    public const double DipsPerPointAt100 = 96.0 / 72.0;

    public const double MinimumPercent = 25;
    public const double MaximumPercent = 400;
    private const double Step = 1.25;

    public ZoomMode Mode { get; private set; } = ZoomMode.FitWidth;
    public double DipsPerPoint { get; private set; } = DipsPerPointAt100;
    public double Percent => DipsPerPoint / DipsPerPointAt100 * 100;
    /// <summary>
    /// Invariant culture keeps the shown number free of group separators whatever the system
    /// language.
    /// </summary>
    public string DisplayPercent => Math.Round(Percent).ToString(CultureInfo.InvariantCulture);

    public void SetMode(ZoomMode mode) => Mode = mode;

    public void SetPercent(double percent)
    {
        Mode = ZoomMode.Custom;
        // Setting a percentage always leaves fit mode, so a later resize does not override a zoom
        // chosen by hand.
        DipsPerPoint = Math.Clamp(percent, MinimumPercent, MaximumPercent) / 100 * DipsPerPointAt100;
    }

    /// <summary>
    /// Stepping multiplies rather than adds, so in and out retrace each other: 100 goes to 125 and
    /// back to 100, short of the clamps.
    /// </summary>
    public void StepIn() => SetPercent(Percent * Step);

    public void StepOut() => SetPercent(Percent / Step);

    /// <summary>
    /// Refits the fit modes to the view's available area; a custom zoom is left untouched.
    /// <paramref name="widestPoints"/>/<paramref name="tallestPoints"/> are the widest and tallest shown page, in points.
    /// </summary>
    public void FitTo(double availableWidth, double availableHeight, double widestPoints, double tallestPoints)
    {
        if (Mode == ZoomMode.Custom || widestPoints <= 0 || tallestPoints <= 0)
        {
            return;
        }

        // A view squeezed below 50 DIPs is treated as 50, so the scale never reaches zero or goes
        // negative.
        var w = Math.Max(50, availableWidth);
        var h = Math.Max(50, availableHeight);

        // Fit zooms bypass the 25 to 400 clamp, so Percent can lie outside that range while
        // fitting.
        DipsPerPoint = Mode switch
        {
            ZoomMode.FitWidth => w / widestPoints,
            _ => Math.Min(w / widestPoints, h / tallestPoints),
        };
    }

    /// <summary>Reads a typed zoom field — "150" or "150%" — clamping is left to <see cref="SetPercent"/>.</summary>
    public static bool TryReadPercent(string? text, out double percent)
        => double.TryParse(new string((text ?? string.Empty).Where(c => char.IsDigit(c) || c == '.').ToArray()),
                           NumberStyles.Any, CultureInfo.InvariantCulture, out percent)
           && percent > 0;
}
