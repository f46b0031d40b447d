using CalraRix.Pdf.Core.Documents;

namespace CalraRix.Pdf.Core.Writing;

internal static class AppendWriter
{
    public static void Write(PdfDocument document, Stream output) => throw new NotImplementedException();
}
