using System.Globalization;

namespace CalraRix.Keen.Desktop;

/// <summary>
///   Says what size a page is in the terms people use: the paper size (A4, Letter),
///   with "landscape" after it for a page wider than it is high, and the
///   measurements.
/// </summary>
public static class PageSizeNames
{
  /// <summary>Points in a millimetre.</summary>
  private const double PointsPerMillimetre = 72.0 / 25.4;

  /// <summary>
  ///   The width and height of these sizes, portrait, and what to call one: the
  ///   ISO A-series and B-series, and the US and North American sheets that are
  ///   quoted in inches.
  /// </summary>
  private static readonly Paper[] Papers =
  [
    new("A3", 297, 420, false),
    new("A4", 210, 297, false),
    new("A5", 148, 210, false),
    new("A6", 105, 148, false),
    new("B4", 250, 353, false),
    new("B5", 176, 250, false),
    new("Letter", 8.5, 11, true),
    new("Legal", 8.5, 14, true),
    new("Tabloid", 11, 17, true)
  ];

  /// <summary>The paper size a width and height name, else the measurements in millimetres.</summary>
  public static string Describe(double width, double height)
  {
    // Half a point of slack keeps a square page, or one that is almost square, portrait.
    var landscape = width > height + 0.5;
    var shortEdge = Math.Min(width, height);
    var longEdge = Math.Max(width, height);
    foreach (var paper in Papers)
    {
      var unit = paper.Inches ? 72d : PointsPerMillimetre;
      // Each edge may differ by up to a millimetre, so A4 at 595 × 842 points still matches 210 ×
      // 297 mm.
      if (Math.Abs(shortEdge - paper.Width * unit) <= PointsPerMillimetre &&
          Math.Abs(longEdge - paper.Height * unit) <= PointsPerMillimetre)
      {
        var unitName = paper.Inches ? "in" : "mm";
        // Papers are listed portrait, so a landscape page shows them the other way round.
        var (shownWidth, shownHeight) = landscape ? (paper.Height, paper.Width) : (paper.Width, paper.Height);
        return $"{paper.Name}{(landscape ? " landscape" : string.Empty)}, {Number(shownWidth)} × {Number(shownHeight)} {unitName}";
      }
    }

    // A size that matches none of the papers is shown in whole millimetres, width first as given.
    return Number(Math.Round(width / PointsPerMillimetre)) + " × " + Number(Math.Round(height / PointsPerMillimetre)) + " mm";
  }

  /// <summary>Whether two widths and heights name the same paper size, within a millimetre.</summary>
  public static bool SameSize(double width1, double height1, double width2, double height2) =>
    Math.Abs(width1 - width2) <= PointsPerMillimetre && Math.Abs(height1 - height2) <= PointsPerMillimetre;

  /// <summary>
  /// At most one decimal place, in the user's culture, so 8.5 stays 8.5 and 210 shows as 210.
  /// </summary>
  private static string Number(double value) => value.ToString("0.#", CultureInfo.CurrentCulture);

  private sealed record Paper(string Name, double Width, double Height, bool Inches);
}
