namespace CalraRix.Pdf.Core.Filters;

internal static class Predictor
{
    public static void Check(int predictor, int colors, int bits, int columns) => throw new NotImplementedException();
    public static byte[] Apply(byte[] data, int predictor, int colors, int bits, int columns) => throw new NotImplementedException();
}
