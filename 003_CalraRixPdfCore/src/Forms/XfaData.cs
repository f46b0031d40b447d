using System.Xml.Linq;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;

namespace CalraRix.Pdf.Core.Forms;

internal sealed class XfaData
{
    public static XfaData? Read(PdfDocument document, DocumentForm form) => throw new NotImplementedException();
    public XElement? NodeFor(string fieldName) => throw new NotImplementedException();
    public static bool Write(XElement node, IReadOnlyList<string> values, bool list) => throw new NotImplementedException();
    public PdfIndirectObject Holder => throw new NotImplementedException();
    public PdfObject Written() => throw new NotImplementedException();
}
