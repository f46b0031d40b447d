/*
 * Turns parsed PDF objects back into PDF syntax on a stream, one byte per character. WriteObject
 * picks the form by object type and recurses through arrays, dictionaries and stream dictionaries.
 * Position is the output stream's current offset, so a caller can read it just before writing an
 * object to learn where that object starts.
 */
using System.Globalization;
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Parsing;

namespace CalraRix.Pdf.Core.Writing;

internal sealed class PdfSerializer(Stream output)
{
    public long Position => output.Position;

    public void WriteAscii(string text)
    {
        // Latin-1 maps each character up to U+00FF to the byte of the same value, so a string
        // built here becomes exactly those bytes.
        byte[] bytes = Encoding.Latin1.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
    }

    public void WriteRaw(byte[] bytes) => output.Write(bytes, 0, bytes.Length);

    private void WriteByte(byte b) => output.WriteByte(b);

    public void WriteObject(PdfObject obj)
    {
        switch (obj)
        {
            case PdfNull:
                WriteAscii("null");
                break;
            case PdfBoolean b:
                WriteAscii(b.Value ? "true" : "false");
                break;
            case PdfInteger i:
                WriteAscii(i.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfReal r:
                WriteAscii(FormatReal(r.Value));
                break;
            case PdfName n:
                WriteName(n);
                break;
            case PdfString s:
                WriteString(s);
                break;
            case PdfReference r:
                WriteAscii($"{r.ObjectNumber} {r.Generation} R");
                break;
            case PdfStream s:
                WriteStream(s);
                break;
            case PdfArray a:
                WriteArray(a);
                break;
            case PdfDictionary d:
                WriteDictionary(d);
                break;
            default:
                throw new InvalidOperationException($"Cannot serialize object of type {obj.GetType().Name}");
        }
    }

    private static string FormatReal(double value)
    {
        // PDF has no form for NaN or infinity, so both are written as 0.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return "0";
        }
        // No exponent and at most eight decimals, with trailing zeros dropped: 1.5 gives "1.5" and
        // 2.0 gives "2".
        string text = value.ToString("0.########", CultureInfo.InvariantCulture);
        return text.Length == 0 ? "0" : text;
    }

    private void WriteName(PdfName name)
    {
        var sb = new StringBuilder("/");
        foreach (char c in name.Value)
        {
            // Each character of a name is treated as a single byte.
            byte b = (byte)c;
            if (b < 0x21 || b > 0x7E || IsDelimiterOrHash(b))
            {
                // Bytes outside printable ASCII, delimiters and '#' itself are escaped as '#' and
                // two hex digits: a space becomes "#20" and '#' becomes "#23".
                sb.Append('#').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append((char)b);
            }
        }
        WriteAscii(sb.ToString());
    }

    private static bool IsDelimiterOrHash(byte c) =>
        c is (byte)'#' or (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

    private void WriteString(PdfString s)
    {
        if (s.Form == PdfStringForm.Hexadecimal)
        {
            // Two uppercase hex digits per byte, so bytes 0x0A 0xFF give "<0AFF>".
            var sb = new StringBuilder("<");
            foreach (byte b in s.Bytes)
            {
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            sb.Append('>');
            WriteAscii(sb.ToString());
            return;
        }

        // Escaping every backslash and parenthesis means unbalanced parentheses in the data cannot
        // end the string early. A bare carriage return is written as \r, because a reader turns an
        // end-of-line inside a literal string into a line feed.
        WriteByte((byte)'(');
        foreach (byte b in s.Bytes)
        {
            switch (b)
            {
                case (byte)'\\':
                    WriteAscii("\\\\");
                    break;
                case (byte)'(':
                    WriteAscii("\\(");
                    break;
                case (byte)')':
                    WriteAscii("\\)");
                    break;
                case PdfCharacters.CarriageReturn:
                    WriteAscii("\\r");
                    break;
                default:
                    WriteByte(b);
                    break;
            }
        }
        WriteByte((byte)')');
    }

    private void WriteArray(PdfArray array)
    {
        WriteByte((byte)'[');
        // Elements are separated by single spaces, with none before the first or after the last.
        for (int i = 0; i < array.Count; i++)
        {
            if (i > 0)
            {
                WriteByte((byte)' ');
            }
            WriteObject(array[i]);
        }
        WriteByte((byte)']');
    }

    private void WriteDictionary(PdfDictionary dictionary)
    {
        WriteAscii("<<");
        // Keys are written in the dictionary's own order. The spaces around each key and before
        // ">>" keep tokens apart, so an empty dictionary gives "<< >>".
        foreach (PdfName key in dictionary.Keys)
        {
            WriteByte((byte)' ');
            WriteName(key);
            WriteByte((byte)' ');
            WriteObject(dictionary.Get(key)!);
        }
        WriteAscii(" >>");
    }

    private void WriteStream(PdfStream stream)
    {
        // Length is always recomputed from the raw bytes actually being written.
        var dictionary = new PdfDictionary();
        // Building a new dictionary keeps the stream's own entries untouched and keeps Length at
        // its original position in the key order.
        foreach (PdfName key in stream.Keys)
        {
            if (key.Value == "Length")
            {
                dictionary.Set(key, new PdfInteger(stream.RawData.Length));
            }
            else
            {
                dictionary.Set(key, stream.Get(key)!);
            }
        }
        // A stream without a Length entry gets one, added after its other keys.
        if (!dictionary.ContainsKey(PdfName.Length))
        {
            dictionary.Set(PdfName.Length, new PdfInteger(stream.RawData.Length));
        }

        WriteDictionary(dictionary);
        // Length counts RawData only, not the line feeds written around it.
        WriteAscii("\nstream\n");
        WriteRaw(stream.RawData);
        WriteAscii("\nendstream");
    }
}
