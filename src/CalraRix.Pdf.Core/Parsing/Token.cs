using System.Numerics;
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Parsing;

/// <summary>One lexical token of a PDF file [PDF32000-1:2008 7.2].</summary>
internal readonly struct Token
{
    /// <summary>
    /// A default Token has the enum's default Type, and its reference members Bytes and Text are
    /// null.
    /// </summary>
    public TokenType Type { get; init; }

    /// <summary>Byte offset of the first byte of the token.</summary>
    public int Offset { get; init; }

    /// <summary>Set when <see cref="Type"/> is <see cref="TokenType.Integer"/>.</summary>
    public long IntegerValue { get; init; }

    /// <summary>Set when <see cref="Type"/> is <see cref="TokenType.Real"/>.</summary>
    public double RealValue { get; init; }

    /// <summary>Decoded bytes, for strings.</summary>
    public byte[] Bytes { get; init; }

    /// <summary>Delimiter form, for strings.</summary>
    public PdfStringForm StringForm { get; init; }

    /// <summary>Decoded name value (without the slash) or keyword text.</summary>
    public string Text { get; init; }

    public override string ToString() => Type switch
    {
        TokenType.Integer => $"Integer({IntegerValue})",
        TokenType.Real => $"Real({RealValue})",
        TokenType.LiteralString => $"LiteralString({Bytes.Length} bytes)",
        TokenType.HexString => $"HexString({Bytes.Length} bytes)",
        TokenType.Name => $"Name(/{Text})",
        TokenType.Keyword => $"Keyword({Text})",
        _ => Type.ToString(),
    };
}
