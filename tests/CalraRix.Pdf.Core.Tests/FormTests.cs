using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Filters;
using CalraRix.Pdf.Core.Forms;

namespace CalraRix.Pdf.Core.Tests;

public class FormTests
{
    /// <summary>
    /// An AcroForm under one parent field <c>form1[0]</c>: a text field, a check box, a radio group of
    /// two, a multi-select list, a combo box, and a password field whose /DA font is not in /DR;
    /// with <paramref name="xfa"/> also an XFA datasets packet.
    /// </summary>
    private static byte[] Form(bool xfa = false)
    {
        const string widget = "/Type /Annot /Subtype /Widget /P 3 0 R /Parent 5 0 R";
        const string data = "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1>"
                            + "<Name>old</Name><Agree/><Colour/><Fruits/><Size/></form1></xfa:data></xfa:datasets>";
        // Objects are numbered from 1 in list order: catalog 1, page tree 2, page 3, AcroForm 4,
        // parent field 5, and so on. /Ff uses the standard field flags: 49152 sets Radio (1 << 15)
        // and NoToggleToOff (1 << 14), 2097152 is MultiSelect (1 << 21), 131072 is Combo (1 << 17)
        // and 8192 is Password (1 << 13).
        return TestPdfs.Write(
        [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm 4 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [6 0 R 7 0 R 9 0 R 10 0 R 11 0 R 12 0 R 16 0 R] >>",
            "<< /Fields [5 0 R] /DR << /Font << /Helv 13 0 R >> >> /DA (/Helv 0 Tf 0 g)" + (xfa ? " /XFA [(datasets) 15 0 R]" : "") + " >>",
            "<< /T (form1[0]) /Kids [6 0 R 7 0 R 8 0 R 11 0 R 12 0 R 16 0 R] >>",
            $"<< {widget} /FT /Tx /T (Name[0]) /Rect [50 700 250 720] /MK << /BC [0] /BG [1 1 0.8] >> >>",
            $"<< {widget} /FT /Btn /T (Agree[0]) /Rect [50 670 64 684] /AS /Off /AP << /N << /Yes 14 0 R /Off 14 0 R >> >> >>",
            "<< /FT /Btn /Ff 49152 /T (Colour[0]) /Parent 5 0 R /Kids [9 0 R 10 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /P 3 0 R /Parent 8 0 R /Rect [50 640 64 654] /AS /Off /AP << /N << /Red 14 0 R /Off 14 0 R >> >> >>",
            "<< /Type /Annot /Subtype /Widget /P 3 0 R /Parent 8 0 R /Rect [70 640 84 654] /AS /Off /AP << /N << /Blue 14 0 R /Off 14 0 R >> >> >>",
            $"<< {widget} /FT /Ch /Ff 2097152 /T (Fruits[0]) /Opt [(Apple) (Pear) (Plum)] /Rect [50 560 200 620] /DA (/Helv 10 Tf 0 g) >>",
            $"<< {widget} /FT /Ch /Ff 131072 /T (Size[0]) /Opt [[(s) (Small)] [(l) (Large)]] /Rect [50 530 200 550] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /XObject /Subtype /Form /BBox [0 0 14 14] /Length 0 >>\nstream\n\nendstream",
            $"<< /Length {data.Length} >>\nstream\n{data}\nendstream",
            $"<< {widget} /FT /Tx /Ff 8192 /T (Pin[0]) /Rect [50 500 200 520] /DA (/Zz 0 Tf 0 g) >>",
        ]);
    }

    /// <summary>
    /// The full name joins the parent's /T and the widget's /T with a dot, as in
    /// "form1[0].Name[0]".
    /// </summary>
    private static FormField Field(PdfEditSession session, string name)
        => session.Form().Fields.Single(f => f.Name == "form1[0]." + name + "[0]");

    private static int Number(PdfEditSession session, string name) => Field(session, name).ObjectNumber;

    /// <summary>The decoded normal appearance of a widget in saved bytes, with the font dictionary it names.</summary>
    private static (string Drawing, PdfDictionary Font) Appearance(byte[] pdf, int widget)
    {
        PdfDocument document = PdfDocument.Load(pdf);
        // Every object Form writes has generation 0, so the widget's object number alone finds it.
        PdfDictionary annotation = (PdfDictionary)document.Resolve(new PdfReference(widget, 0))!;
        PdfStream stream = (PdfStream)document.Resolve(((PdfDictionary)document.Resolve(annotation.Get(new PdfName("AP")))!).Get(new PdfName("N")))!;
        PdfDictionary fonts = (PdfDictionary)document.Resolve(((PdfDictionary)document.Resolve(stream.Get(PdfName.Resources))!).Get(new PdfName("Font")))!;
        // The appearance's resources must name exactly one font; Single throws if there are none
        // or several.
        return (Encoding.Latin1.GetString(StreamDecoder.Decode(stream, document.NewDecodeBudget())),
                (PdfDictionary)document.Resolve(fonts.Get(fonts.Keys.Single()))!);
    }

    [Fact]
    public void EachFieldKindFilledSurvivesASaveWithItsValueAndDrawnAppearance()
    {
        PdfEditSession session = PdfEditSession.Open(Form()).Session!;
        session.SetText(Number(session, "Name"), "Jane (Doe)");
        session.SetButton(Number(session, "Agree"), "Yes");
        session.SetButton(Number(session, "Colour"), "Blue");
        session.SetChoice(Number(session, "Fruits"), ["Plum", "Apple"]);
        session.SetChoice(Number(session, "Size"), ["l"]);

        byte[] saved = session.CurrentBytes();
        PdfEditSession reopened = PdfEditSession.Open(saved).Session!;

        Assert.Equal("Jane (Doe)", Field(reopened, "Name").Value);
        Assert.Equal("Yes", Field(reopened, "Agree").Value);
        // The chosen state lands only on the widget whose /AP holds it; the other radio widget
        // stays Off.
        Assert.Equal(["Off", "Blue"], Field(reopened, "Colour").Widgets.Select(w => w.State));
        Assert.Equal(["Plum", "Apple"], Field(reopened, "Fruits").Values);
        Assert.Equal("l", Field(reopened, "Size").Value);

        (string text, PdfDictionary helv) = Appearance(saved, Number(reopened, "Name"));
        // The form's /DA asks for size 0, meaning auto size; the drawn appearance settles on 12.
        Assert.Contains("/Helv 12 Tf", text);
        // The parentheses in the value are escaped with backslashes inside the PDF string literal.
        Assert.Contains("(Jane \\(Doe\\)) Tj", text);
        // The /MK /BG colour is painted as the background.
        Assert.Contains("1 1 0.8 rg", text);
        Assert.Equal("Helvetica", ((PdfName)helv.Get(new PdfName("BaseFont"))!).Value);
        // The combo box shows the display text of its export value.
        Assert.Contains("(Large) Tj", Appearance(saved, Number(reopened, "Size")).Drawing);
        string list = Appearance(saved, Number(reopened, "Fruits")).Drawing;
        // Split gives one more piece than there are matches, so this counts the highlight fills:
        // one for each of the two selected rows.
        Assert.Equal(2, list.Split("0.600006 0.756866 0.854904 rg").Length - 1);
        // The unselected option is still drawn as a row of the list.
        Assert.Contains("(Pear) Tj", list);
    }

    [Fact]
    public void TextTheFormFontCannotDrawEmbedsKeenSansWithTheGlyphsDrawn()
    {
        PdfEditSession session = PdfEditSession.Open(Form()).Session!;
        // Cyrillic is outside Helvetica's WinAnsi encoding, so the field falls back to an embedded
        // font.
        session.SetText(Number(session, "Name"), "Привет");
        // Pin's /DA names /Zz, which /DR does not hold, so even plain letters need the embedded
        // font.
        session.SetText(Number(session, "Pin"), "ab");
        byte[] saved = session.CurrentBytes();
        PdfDocument document = PdfDocument.Load(saved);
        PdfEditSession reopened = PdfEditSession.Open(saved).Session!;

        (string text, PdfDictionary font) = Appearance(saved, Number(reopened, "Name"));
        Assert.Contains("/KeenSans", text);
        Assert.Equal("Type0", ((PdfName)font.Get(PdfName.Subtype)!).Value);
        // A subset font's name carries a tag prefix that ends in '+'.
        Assert.EndsWith("+DejaVuSans", ((PdfName)font.Get(new PdfName("BaseFont"))!).Value);
        // U+041F is the first letter of the entered text, so it must appear in the subset's
        // ToUnicode map.
        Assert.Contains("<041F>", ToUnicode(document, font));

        // A password field draws bullets, so the bullet is what its subset holds, not the letters.
        (string pin, PdfDictionary pinFont) = Appearance(saved, Number(reopened, "Pin"));
        Assert.Equal("ab", Field(reopened, "Pin").Value);
        Assert.Contains("<2022>", ToUnicode(document, pinFont));
        Assert.DoesNotContain("<0061>", ToUnicode(document, pinFont));
        // The backreference requires the second four-digit code to equal the first: two identical
        // bullet glyphs for two letters.
        Assert.Matches("<([0-9A-F]{4})\\1> Tj", pin);
    }

    private static string ToUnicode(PdfDocument document, PdfDictionary font)
        => Encoding.ASCII.GetString(StreamDecoder.Decode((PdfStream)document.Resolve(font.Get(new PdfName("ToUnicode")))!, document.NewDecodeBudget()));

    [Fact]
    public void XfaDataFollowsFilledFieldsAndClearFormEmptiesBoth()
    {
        PdfEditSession session = PdfEditSession.Open(Form(xfa: true)).Session!;
        session.SetText(Number(session, "Name"), "Jane");
        session.SetButton(Number(session, "Colour"), "Red");
        session.SetChoice(Number(session, "Fruits"), ["Pear", "Plum"]);

        byte[] saved = session.CurrentBytes();
        string packet = Packet(saved);
        Assert.Contains("<Name>Jane</Name>", packet);
        Assert.Contains("<Colour>Red</Colour>", packet);
        Assert.Contains("<Fruits><value>Pear</value><value>Plum</value></Fruits>", packet);

        PdfEditSession reopened = PdfEditSession.Open(saved).Session!;
        // Three fields hold values after the fill above, and ClearForm reports 3.
        Assert.Equal(3, reopened.ClearForm());
        byte[] cleared = reopened.CurrentBytes();
        PdfEditSession after = PdfEditSession.Open(cleared).Session!;
        Assert.Equal("", Field(after, "Name").Value);
        Assert.Equal("Off", Field(after, "Colour").Value);
        Assert.Empty(Field(after, "Fruits").Values!);
        // Cleared XFA elements are written back as empty, self-closing elements.
        Assert.Contains("<form1><Name /><Agree /><Colour /><Fruits /><Size /></form1>", Packet(cleared));
    }

    private static string Packet(byte[] pdf)
    {
        PdfDocument document = PdfDocument.Load(pdf);
        DocumentForm form = FormReader.Read(document);
        // Read yields null when the form has no XFA datasets; Packet is only used on forms built
        // with xfa: true.
        XfaData data = XfaData.Read(document, form)!;
        return Encoding.UTF8.GetString(StreamDecoder.Decode((PdfStream)data.Holder.Value, document.NewDecodeBudget()));
    }
}
