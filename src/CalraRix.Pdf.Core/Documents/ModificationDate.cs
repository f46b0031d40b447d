using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Filters;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// Marks a document as modified by bringing its modification dates up to the save time.
///
/// <para>The dates are the <c>/ModDate</c> of the document information dictionary, which is created
/// when the trailer has none, and <c>xmp:ModifyDate</c> and <c>xmp:MetadataDate</c> in the
/// catalogue's <c>/Metadata</c> stream. A metadata stream that will not decode is rewritten only
/// when its raw bytes are plainly XMP; otherwise it is left as it stands.</para>
/// </summary>
internal static class ModificationDate
{
    private static readonly PdfName Info = new("Info");
    private static readonly PdfName ModDate = new("ModDate");
    private static readonly PdfName Metadata = new("Metadata");
    private static readonly PdfName DecodeParms = new("DecodeParms");

    /// <summary>Sets the date of the document information dictionary and, when present, those of the catalogue metadata stream.</summary>
    public static void Mark(PdfDocument document, DateTimeOffset when)
    {
        MarkInfo(document, when);
        MarkXmp(document, when);
    }

    /// <summary>A date in PDF form: <c>D:YYYYMMDDHHmmSSooʼmmʼ</c>, with <c>Z</c> at UTC (PDF 32000-1 7.9.4).</summary>
    public static string PdfDate(DateTimeOffset when)
    {
        TimeSpan offset = when.Offset;
        // Hours and minutes are taken as absolute values so an offset of -05:30 gives "-05'30'"
        // rather than a sign on each part.
        string zone = offset == TimeSpan.Zero
            ? "Z"
            : string.Create(CultureInfo.InvariantCulture, $"{(offset < TimeSpan.Zero ? '-' : '+')}{Math.Abs(offset.Hours):00}'{Math.Abs(offset.Minutes):00}'");
        // The date is written in the value's own offset, not converted to UTC; e.g. 2:00 at +02:00
        // stays 02 with "+02'00'".
        return "D:" + when.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + zone;
    }

    /// <summary>An XMP date per the XMP Specification part 1 appendix 8: ISO 8601 with an explicit zone.</summary>
    public static string XmpDate(DateTimeOffset when) =>
        when.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    private static void MarkInfo(PdfDocument document, DateTimeOffset when)
    {
        var text = new PdfString(Encoding.ASCII.GetBytes(PdfDate(when)), PdfStringForm.Literal);
        if (document.Resolve(document.Trailer.Get(Info)) is PdfDictionary info)
        {
            info.Set(ModDate, text);
            return;
        }

        var dictionary = new PdfDictionary();
        dictionary.Set(ModDate, text);
        // The new information dictionary takes a fresh object number at generation 0, and the
        // trailer is pointed at it.
        var installed = new PdfIndirectObject(document.AllocateObjectNumber(), 0, dictionary);
        document.PutObject(installed);
        document.Trailer.Set(Info, installed.Reference);
    }

    private static void MarkXmp(PdfDocument document, DateTimeOffset when)
    {
        if (document.Root is not { } root
            || document.Resolve(root) is not PdfDictionary catalogue
            || catalogue.Get(Metadata) is not PdfReference reference
            || document.GetObject(reference.ObjectNumber) is not { Value: PdfStream stream } installed)
        {
            return;
        }

        string xml;
        try
        {
            xml = Encoding.UTF8.GetString(
                StreamDecoder.Decode(stream, document.NewDecodeBudget()));
        }
        catch
        {
            // A metadata stream that will not decode is read as it stands only when its raw bytes
            // are plainly XMP; anything else is left untouched.
            if (!IsPlainXmp(stream.RawData))
            {
                return;
            }

            xml = Encoding.UTF8.GetString(stream.RawData);
        }

        // Metadata without xmp:ModifyDate is left alone; no date property is added.
        if (!xml.Contains("xmp:ModifyDate", StringComparison.Ordinal))
        {
            return;
        }

        string updated = SetDate(SetDate(xml, "xmp:ModifyDate", XmpDate(when)), "xmp:MetadataDate", XmpDate(when));
        // When the replacement changes nothing, the original stream, with its filters, is kept as
        // is.
        if (updated == xml)
        {
            return;
        }

        // The new stream holds unencoded UTF-8, which is why the filter, its parameters and the
        // old length are dropped.
        var replacement = new PdfStream(Encoding.UTF8.GetBytes(updated));
        foreach (PdfName key in stream.Keys)
        {
            // Everything but the filter, its parameters and the length is carried over.
            if (key != PdfName.Filter && key != DecodeParms && key != PdfName.Length)
            {
                replacement.Set(key, stream.Get(key));
            }
        }

        installed.Value = replacement;
    }

    /// <summary>
    /// Whether raw bytes begin as an <c>xpacket</c> wrapper, an <c>x:xmpmeta</c> element or an XML
    /// declaration. Only such streams may be rewritten when they will not decode.
    /// </summary>
    private static bool IsPlainXmp(byte[] data)
    {
        // Only the first 64 bytes are inspected; a leading byte-order mark and whitespace are
        // ignored.
        string head = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 64)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return head.StartsWith("<?xpacket", StringComparison.Ordinal)
            || head.StartsWith("<x:xmpmeta", StringComparison.Ordinal)
            || head.StartsWith("<?xml", StringComparison.Ordinal);
    }

    /// <summary>Replaces a date held either as an element or as an attribute in single or double quotes.</summary>
    private static string SetDate(string xml, string property, string value)
    {
        string name = Regex.Escape(property);
        // Element form: text between the opening and closing tags is replaced; a tag with
        // attributes does not match.
        string asElement = Regex.Replace(xml, $"(<{name}>)[^<]*(</{name}>)", match => match.Groups[1].Value + value + match.Groups[2].Value);
        // Attribute form: the captured quote must also close the value, so the original quote
        // style is kept.
        return Regex.Replace(asElement, "(" + name + "\\s*=\\s*)([\"'])[^\"']*\\2", match => match.Groups[1].Value + match.Groups[2].Value + value + match.Groups[2].Value);
    }
}
