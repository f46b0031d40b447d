namespace CalraRix.Pdf.Core.Fonts;

/// <summary>
/// A font a form field's appearance is drawn in: the document's own (<see cref="DocumentFont"/>) or
/// one this library embeds (<see cref="EmbeddedFont"/>). Widths and heights are in thousandths of
/// the font size, as PDF's <c>/Widths</c> are.
/// </summary>
internal abstract class FormFont
{
    /// <summary>Whether every character of the text, line breaks aside, can be drawn in this font.</summary>
    /// <remarks>Line breaks are skipped because the drawing splits lines on them and never shows them.</remarks>
    public virtual bool CanDraw(string text)
        => text.EnumerateRunes().All(r => r.Value is '\r' or '\n' || Has(r.Value));

    /// <summary>Whether this font has a code for the character.</summary>
    protected abstract bool Has(int codePoint);

    /// <summary>The advance of one line of text, in thousandths of the font size.</summary>
    public abstract double Width(string text);

    /// <summary>One line of text as the string operand of <c>Tj</c>; each char of it stands for one byte of the content stream.</summary>
    public abstract string Show(string text);

    /// <summary>How far the font reaches above the baseline.</summary>
    public abstract double Ascent { get; }

    /// <summary>How far the font reaches below the baseline; negative.</summary>
    public abstract double Descent { get; }
}
