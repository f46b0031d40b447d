/*
 * Splits a PDF byte buffer into tokens one call at a time. ReadToken skips whitespace and %
 * comments, then picks a path from the first byte: single-byte delimiters, << and >>, or ReadName,
 * ReadLiteralString, ReadHexString, ReadNumber and ReadKeyword. Each reader advances the shared
 * Position past what it consumed and returns a Token stamped with the start offset. Position is
 * the only mutable state, and callers may reassign it to re-read from an earlier offset. Bad input
 * either raises PdfFormatException with the offending offset or is absorbed by a specific
 * recovery, such as reading "-." as zero.
 */
using System.Globalization;
using System.Text;
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Parsing;

/// <summary>
/// Tokenizer over an in-memory byte array. Reads forward; the caller rewinds via
/// <see cref="Position"/> when lookahead is needed (e.g. to detect obj/R forms).
/// </summary>
internal sealed class Lexer
{
    private readonly byte[] _data;

    public Lexer(byte[] data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public byte[] Data => _data;
    public int Length => _data.Length;

    /// <summary>
    /// Not range-checked: any value at or beyond Length simply reads as end of input.
    /// </summary>
    public int Position { get; set; }

    private bool AtEnd => Position >= _data.Length;

    private byte Current => _data[Position];

    private byte PeekAt(int offset)
    {
        int i = Position + offset;
        // Reading past the end gives 0 instead of throwing, so checks for a second '<', '>' or a
        // hex digit near the buffer end just fail to match.
        return i < _data.Length ? _data[i] : (byte)0;
    }

    public Token ReadToken()
    {
        SkipWhitespaceAndComments();
        // Position does not move here, so every later call also returns EndOfInput at the same
        // offset.
        if (AtEnd)
        {
            return new Token { Type = TokenType.EndOfInput, Offset = Position };
        }

        int startOffset = Position;
        byte b = Current;

        switch (b)
        {
            case (byte)'[':
                Position++;
                return new Token { Type = TokenType.ArrayOpen, Offset = startOffset };

            case (byte)']':
                Position++;
                return new Token { Type = TokenType.ArrayClose, Offset = startOffset };

            case (byte)'{':
                Position++;
                return new Token { Type = TokenType.ProcOpen, Offset = startOffset };

            case (byte)'}':
                Position++;
                return new Token { Type = TokenType.ProcClose, Offset = startOffset };

            case (byte)'/':
                return ReadName(startOffset);

            case (byte)'(':
                return ReadLiteralString(startOffset);

            case (byte)'<':
                if (PeekAt(1) == (byte)'<')
                {
                    Position += 2;
                    return new Token { Type = TokenType.DictOpen, Offset = startOffset };
                }
                return ReadHexString(startOffset);

            case (byte)'>':
                if (PeekAt(1) == (byte)'>')
                {
                    Position += 2;
                    return new Token { Type = TokenType.DictClose, Offset = startOffset };
                }
                throw new PdfFormatException("Unexpected '>' (expected '>>')", startOffset);

            case (byte)')':
                throw new PdfFormatException("Unexpected ')'", startOffset);
        }

        // A sign or a dot alone also lands here: "+" yields Real 0 through the TryParseReal
        // fallback rather than a keyword.
        if (PdfCharacters.IsDigit(b) || b == (byte)'+' || b == (byte)'-' || b == (byte)'.')
        {
            return ReadNumber(startOffset);
        }

        // Anything else: parse as keyword (identifier or operator)
        return ReadKeyword(startOffset);
    }

    private void SkipWhitespaceAndComments()
    {
        while (!AtEnd)
        {
            byte b = Current;
            if (PdfCharacters.IsWhitespace(b))
            {
                Position++;
                continue;
            }
            if (b == PdfCharacters.CommentStart)
            {
                // Stops before the CR or LF, leaving the line end for the whitespace branch on the
                // next pass.
                while (!AtEnd && Current != PdfCharacters.LineFeed && Current != PdfCharacters.CarriageReturn)
                {
                    Position++;
                }
                continue;
            }
            break;
        }
    }

    private Token ReadNumber(int start)
    {
        int p = Position;
        // Only one sign is taken: for "--5" the text is "-", read as Real -0, and the next token
        // begins at "-5".
        if (!AtEnd && (Current == (byte)'+' || Current == (byte)'-')) Position++;

        bool isReal = false;
        while (!AtEnd)
        {
            byte b = Current;
            if (PdfCharacters.IsDigit(b)) { Position++; continue; }
            // Every dot is accepted, so "1.2.3" is collected whole, fails both parses and throws.
            if (b == (byte)'.') { isReal = true; Position++; continue; }
            break;
        }

        string text = Latin1(p, Position - p);

        // Malformed numbers like "-." or "." are tolerated by accepting and producing 0.
        if (!isReal && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long i))
        {
            return new Token { Type = TokenType.Integer, Offset = start, IntegerValue = i };
        }
        // Digit strings too large for long also come here, so an oversized integer becomes a Real
        // instead of an error.
        if (TryParseReal(text, out double d))
        {
            return new Token { Type = TokenType.Real, Offset = start, RealValue = d };
        }
        throw new PdfFormatException($"Malformed number '{text}'", start);
    }

    private static bool TryParseReal(string text, out double value)
    {
        // Handle "-.", "+.", "." as 0 to accommodate some producers.
        int sign = text.Length > 0 && (text[0] == '+' || text[0] == '-') ? 1 : 0;
        string sp = text.Substring(0, sign);
        string rest = text.Substring(sign);
        // Traces: ".5" becomes "0.5", "5." becomes "5.0", and "-." becomes "-0.0", which parses to
        // negative zero.
        if (rest.StartsWith('.')) rest = "0" + rest;
        if (rest.EndsWith('.')) rest += "0";
        if (rest.Length == 0) rest = "0";
        return double.TryParse(sp + rest, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    private Token ReadKeyword(int start)
    {
        int p = Position;
        while (!AtEnd && PdfCharacters.IsRegular(Current))
        {
            Position++;
        }
        // Reached when the first byte is neither regular nor handled by the switch; throwing stops
        // ReadToken from returning an empty keyword at the same Position forever.
        if (Position == p)
        {
            throw new PdfFormatException($"Unexpected byte 0x{Current:X2}", start);
        }
        return new Token { Type = TokenType.Keyword, Offset = start, Text = Latin1(p, Position - p) };
    }

    private Token ReadName(int start)
    {
        Position++; // skip '/'
        var sb = new StringBuilder();
        while (!AtEnd)
        {
            byte b = Current;
            if (!PdfCharacters.IsRegular(b)) break;
            if (b == (byte)'#')
            {
                // Two hex digits must follow: "#41" becomes 'A'. A '#' near the end sees 0 from
                // PeekAt and falls through to the literal branch.
                int hi = PdfCharacters.HexValue(PeekAt(1));
                int lo = PdfCharacters.HexValue(PeekAt(2));
                if (hi >= 0 && lo >= 0)
                {
                    sb.Append((char)((hi << 4) | lo));
                    Position += 3;
                    continue;
                }
                // Malformed escape: keep the '#' literally.
                sb.Append('#');
                Position++;
                continue;
            }
            // Each byte maps to the char with the same code, matching the Latin-1 view used for
            // keywords and numbers.
            sb.Append((char)b);
            Position++;
        }
        return new Token { Type = TokenType.Name, Offset = start, Text = sb.ToString() };
    }

    private Token ReadLiteralString(int start)
    {
        Position++; // skip '('
        var bytes = new List<byte>();
        // Counts unescaped parentheses, so balanced inner pairs stay in the content: "(a(b)c)"
        // yields "a(b)c".
        int depth = 1;

        while (!AtEnd)
        {
            // The byte is consumed before it is examined, so AppendEscape starts on the byte after
            // the backslash.
            byte b = _data[Position++];

            if (b == PdfCharacters.LiteralStringEscape)
            {
                // A backslash as the last byte ends the loop and is reported as an unterminated
                // string.
                if (AtEnd) break;
                AppendEscape(bytes);
                continue;
            }

            if (b == (byte)'(')
            {
                depth++;
                bytes.Add(b);
                continue;
            }

            if (b == (byte)')')
            {
                depth--;
                if (depth == 0)
                {
                    return new Token
                    {
                        Type = TokenType.LiteralString,
                        Offset = start,
                        Bytes = bytes.ToArray(),
                        StringForm = PdfStringForm.Literal,
                    };
                }
                bytes.Add(b);
                continue;
            }

            // Both CR and CRLF collapse to a single LF, so the stored bytes never depend on which
            // line ending was used.
            if (b == (byte)'\r')
            {
                // EOL inside a literal string normalizes to LF.
                if (!AtEnd && Current == (byte)'\n') Position++;
                bytes.Add(PdfCharacters.LineFeed);
                continue;
            }

            bytes.Add(b);
        }

        throw new PdfFormatException("Unterminated literal string", start);
    }

    private void AppendEscape(List<byte> bytes)
    {
        // The caller has already checked that this byte exists.
        byte e = _data[Position++];
        switch (e)
        {
            case (byte)'n': bytes.Add(PdfCharacters.LineFeed); return;
            case (byte)'r': bytes.Add(PdfCharacters.CarriageReturn); return;
            case (byte)'t': bytes.Add(PdfCharacters.Tab); return;
            case (byte)'b': bytes.Add(PdfCharacters.Backspace); return;
            case (byte)'f': bytes.Add(PdfCharacters.FormFeed); return;
            case (byte)'(': bytes.Add((byte)'('); return;
            case (byte)')': bytes.Add((byte)')'); return;
            case (byte)'\\': bytes.Add((byte)'\\'); return;
            case (byte)'\r':
                // Line continuation; \CR or \CRLF -> nothing.
                if (!AtEnd && Current == PdfCharacters.LineFeed) Position++;
                return;
            case (byte)'\n':
                // Line continuation.
                return;
        }
        if (PdfCharacters.IsOctalDigit(e))
        {
            int v = e - (byte)'0';
            // At most three octal digits in total: "\101" gives 65, while "\1012" gives 65
            // followed by a literal '2'.
            for (int i = 0; i < 2 && !AtEnd && PdfCharacters.IsOctalDigit(Current); i++)
            {
                v = (v << 3) | (_data[Position++] - (byte)'0');
            }
            // Masking keeps values above one byte in range: "\777" is 511 and is stored as 255.
            bytes.Add((byte)(v & 0xFF));
            return;
        }
        // Unknown escape: drop the backslash and use the character as-is.
        bytes.Add(e);
    }

    private Token ReadHexString(int start)
    {
        Position++; // skip '<'
        var bytes = new List<byte>();
        // Holds the high nibble until its partner arrives; -1 means no nibble is waiting.
        int pending = -1;

        while (!AtEnd)
        {
            byte b = _data[Position++];
            if (b == (byte)'>')
            {
                // An odd digit count pads the last nibble with zero: "<ABC>" gives bytes 0xAB and
                // 0xC0.
                if (pending >= 0) bytes.Add((byte)(pending << 4));
                return new Token
                {
                    Type = TokenType.HexString,
                    Offset = start,
                    Bytes = bytes.ToArray(),
                    StringForm = PdfStringForm.Hexadecimal,
                };
            }
            // Whitespace between digits is ignored, so "<A B>" pairs across the space into 0xAB.
            if (PdfCharacters.IsWhitespace(b))
            {
                continue;
            }
            int v = PdfCharacters.HexValue(b);
            if (v < 0)
            {
                // Position has already moved past the bad byte, so the reported offset steps back
                // one.
                throw new PdfFormatException($"Invalid hex digit 0x{b:X2} in hexadecimal string", Position - 1);
            }
            if (pending < 0)
            {
                pending = v;
            }
            else
            {
                bytes.Add((byte)((pending << 4) | v));
                pending = -1;
            }
        }

        throw new PdfFormatException("Unterminated hexadecimal string", start);
    }

    private string Latin1(int offset, int count)
    {
        // Latin-1 maps each byte to exactly one char, so text length always equals the byte count.
        return Encoding.Latin1.GetString(_data, offset, count);
    }
}
