using CalraRix.Pdf.Core.Fonts;

namespace CalraRix.Pdf.Core.Editing;

internal sealed record FieldLook(double Width, double Height, string Font, double Size, string Colour, int Alignment, int Rotation, double[]? Background, double[]? Border, double BorderWidth);

internal static class FieldAppearance
{
    public static string Text(FieldLook look, string text, FormFont font, string resource, bool multiline, bool comb, int? maxLength, bool password) => throw new NotImplementedException();
    public static string List(FieldLook look, IReadOnlyList<string> options, IReadOnlySet<int> selected, FormFont font, string resource) => throw new NotImplementedException();
    public static (double Width, double Height) LayoutSize(FieldLook look) => throw new NotImplementedException();
    public static double[] Matrix(FieldLook look) => throw new NotImplementedException();
}
