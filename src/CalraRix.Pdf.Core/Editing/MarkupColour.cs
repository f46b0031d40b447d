namespace CalraRix.Pdf.Core.Editing;

/// <summary>A colour for a markup tool, with each component in the 0 to 1 range.</summary>
public readonly record struct MarkupColour(double R, double G, double B);
