using System.Text;
using System.Xml;
using System.Xml.Linq;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Forms;

/// <summary>
/// The data of an XFA form: the <c>datasets</c> packet of the AcroForm's <c>/XFA</c>, which an
/// XFA-aware reader shows in place of the fields' own values, so it must follow every fill.
/// </summary>
internal sealed class XfaData
{
    private static readonly PdfName Xfa = new("XFA");
    private static readonly PdfName DecodeParms = new("DecodeParms");
    private const string DataNamespace = "http://www.xfa.org/schema/xfa-data/1.0/";

    private readonly XDocument _xml;
    private readonly XElement? _data;

    private XfaData(PdfIndirectObject holder, XDocument xml)
    {
        Holder = holder;
        _xml = xml;
        // The form's data sits under xfa:datasets/xfa:data; the packet may also be the whole XDP.
        _data = xml.Descendants(XName.Get("data", DataNamespace)).FirstOrDefault();
    }

    /// <summary>The object holding the datasets stream, or the whole XDP stream.</summary>
    public PdfIndirectObject Holder { get; }

    /// <summary>The form's XFA data, or <c>null</c> when it has none or it cannot be read.</summary>
    public static XfaData? Read(PdfDocument document, DocumentForm form)
    {
        if (!form.HasXfa
            || document.Resolve(document.Root) is not PdfDictionary catalog
            || document.Resolve(catalog.Get(new PdfName("AcroForm"))) is not PdfDictionary acroForm)
        {
            return null;
        }

        // /XFA is either one stream holding the whole XDP, or pairs of packet name and stream.
        PdfObject? xfa = acroForm.Get(Xfa);
        PdfReference? holder = xfa as PdfReference;
        if (document.Resolve(xfa) is PdfArray packets)
        {
            holder = null;
            for (int i = 0; i + 1 < packets.Count; i += 2)
            {
                if (document.Resolve(packets[i]) is PdfString name && Encoding.Latin1.GetString(name.Bytes) == "datasets")
                {
                    holder = packets[i + 1] as PdfReference;
                    break;
                }
            }
        }

        if (holder is null || document.GetObject(holder.ObjectNumber) is not { Value: PdfStream stream } held)
        {
            return null;
        }

        try
        {
            byte[] bytes = StreamDecoder.Decode(stream, document.NewDecodeBudget());
            // No DTDs: a packet's entities must not reach outside it.
            XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using XmlReader reader = XmlReader.Create(new MemoryStream(bytes), settings);
            XfaData data = new(held, XDocument.Load(reader, LoadOptions.PreserveWhitespace));
            return data._data is null ? null : data;
        }
        catch (Exception e) when (e is XmlException or PdfFormatException or PdfTooLargeException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>The data node of an AcroForm field name such as <c>form1[0].#subform[0].Name[0]</c>.</summary>
    /// <remarks>
    /// <c>[n]</c> picks the n-th sibling of that name; segments starting with <c>#</c> are unnamed
    /// containers that leave no node in the data. The same node is always the same instance.
    /// </remarks>
    public XElement? NodeFor(string fieldName)
    {
        XElement? node = _data;
        foreach (string segment in fieldName.Split('.'))
        {
            if (node is null) return null;
            if (segment.StartsWith('#')) continue;

            string name = segment;
            int index = 0;
            int open = segment.IndexOf('[');
            if (open >= 0 && segment.EndsWith(']'))
            {
                name = segment[..open];
                if (!int.TryParse(segment[(open + 1)..^1], out index)) return null;
            }
            node = node.Elements().Where(e => e.Name.LocalName == name).ElementAtOrDefault(index);
        }
        // The walk never left xfa:data: there was no named segment.
        return node == _data ? null : node;
    }

    /// <summary>Sets a data node's value, or for a multi-select list one <c>value</c> child per value.</summary>
    /// <remarks>An empty array clears the node.</remarks>
    /// <returns>Whether the node changed.</returns>
    public static bool Write(XElement node, IReadOnlyList<string> values, bool list)
    {
        if (list)
        {
            XName value = node.Name.Namespace + "value";
            if (node.Nodes().All(n => n is XElement e && e.Name == value)
                && node.Elements().Select(e => e.Value).SequenceEqual(values))
            {
                return false;
            }
            node.ReplaceNodes(values.Select(v => new XElement(value, v)));
            return true;
        }

        string text = values.Count == 0 ? "" : values[0];
        if (!node.HasElements && node.Value == text) return false;
        if (text.Length == 0) node.RemoveNodes();
        else node.Value = text;
        return true;
    }

    /// <summary>A new stream holding the data as it now stands, with the holder's other keys.</summary>
    /// <remarks>The text is written unencoded, so the filter, its parameters and the old length are dropped.</remarks>
    public PdfObject Written()
    {
        MemoryStream bytes = new();
        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = _xml.Declaration is null,
        };
        using (XmlWriter writer = XmlWriter.Create(bytes, settings))
        {
            _xml.Save(writer);
        }

        PdfStream replacement = new(bytes.ToArray());
        PdfStream stream = (PdfStream)Holder.Value;
        foreach (PdfName key in stream.Keys)
        {
            if (key != PdfName.Filter && key != DecodeParms && key != PdfName.Length)
            {
                replacement.Set(key, stream.Get(key)!);
            }
        }
        return replacement;
    }
}
