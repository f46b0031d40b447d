namespace CalraRix.Pdf.Core.Parsing;

/// <summary>Kinds of lexical token defined by PDF 32000-1:2008 7.2.</summary>
internal enum TokenType
{
    Integer,
    Real,
    LiteralString,
    HexString,
    Name,
    ArrayOpen,
    ArrayClose,
    DictOpen,
    DictClose,
    ProcOpen,
    ProcClose,
    Keyword,
    /// <summary>
    /// Returned once the lexer has no more input.
    /// </summary>
    EndOfInput
}
