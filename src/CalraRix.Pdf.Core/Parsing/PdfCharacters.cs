namespace CalraRix.Pdf.Core.Parsing;

/// <summary>Character classification for PDF syntax [PDF32000-1:2008 7.2.2, 7.2.3].</summary>
internal static class PdfCharacters
{
    public const byte Nul = 0x00;
    public const byte Tab = 0x09;
    public const byte LineFeed = 0x0A;
    public const byte FormFeed = 0x0C;
    public const byte CarriageReturn = 0x0D;
    public const byte Space = 0x20;
    public const byte Backspace = 0x08;
    public const byte CommentStart = (byte)'%';
    public const byte LiteralStringEscape = (byte)'\\';

    /// <summary>Whitespace: NUL, HT, LF, FF, CR, SP [PDF32000-1:2008 7.2.2, Table 1].</summary>
    public static bool IsWhitespace(byte b) => b is Nul or Tab or LineFeed or FormFeed or CarriageReturn or Space;

    /// <summary>Delimiters: ( ) &lt; &gt; [ ] { } / % [PDF32000-1:2008 7.2.2, Table 2].</summary>
    public static bool IsDelimiter(byte b) => b is
        (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or
        (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or
        (byte)'/' or (byte)'%';

    /// <summary>Regular characters continue a keyword, name, or number.</summary>
    public static bool IsRegular(byte b) => !IsWhitespace(b) && !IsDelimiter(b);

    /// <summary>
    /// Only ASCII digits count; no other numeral forms are accepted.
    /// </summary>
    public static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

    public static bool IsOctalDigit(byte b) => b is >= (byte)'0' and <= (byte)'7';

    /// <summary>Hexadecimal value of a hex digit, or -1.</summary>
    public static int HexValue(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - (byte)'0',
        >= (byte)'A' and <= (byte)'F' => b - (byte)'A' + 10,
        >= (byte)'a' and <= (byte)'f' => b - (byte)'a' + 10,
        _ => -1,
    };
}
