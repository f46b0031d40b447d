using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;

namespace CalraRix.Pdf.Core.Fonts;

internal abstract class FormFont
{
    public abstract bool CanDraw(string text);
}

internal sealed class EmbeddedFont : FormFont
{
    public static EmbeddedFont Matching(string name) => throw new NotImplementedException();
    public TrueTypeFont Font => throw new NotImplementedException();
    public string PostScriptName => throw new NotImplementedException();
    public override bool CanDraw(string text) => throw new NotImplementedException();
}

internal sealed class DocumentFont : FormFont
{
    public DocumentFont(PdfDocument document, PdfDictionary font) { }
    public override bool CanDraw(string text) => throw new NotImplementedException();
}
