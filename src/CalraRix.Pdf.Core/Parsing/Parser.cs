using System.Numerics;
using System.Runtime.CompilerServices;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Parsing;

/// <summary>Parses PDF objects from a <see cref="Lexer"/>.</summary>
/// <remarks>
/// <para>
/// Telling <c>1 0 R</c> (a reference) from two integers [PDF32000-1:2008 7.3] takes a
/// two-token lookahead; when the lookahead does not make a reference, the parser moves the
/// lexer back to where it was.
/// </para>
/// <para>
/// A stream whose end had to be found by searching while its <c>/Length</c> was an
/// indirect reference is recorded in <see cref="SearchedByReference"/>, so its length can
/// be resolved once more of the file is known.
/// </para>
/// </remarks>
internal sealed class Parser
{
    private readonly Lexer _lexer;
    private readonly List<SearchedStream> _searchedByReference = [];

    /// <summary>Streams found by searching whose <c>/Length</c> is a reference, oldest first.</summary>
    public List<SearchedStream> SearchedByReference => _searchedByReference;

    public Parser(Lexer lexer) => _lexer = lexer ?? throw new ArgumentNullException(nameof(lexer));

    /// <summary>A stream whose end was found by searching while its <c>/Length</c> was an indirect reference.</summary>
    /// <param name="Length">The reference that points at the stream's length.</param>
    /// <param name="Stream">The stream the search produced.</param>
    /// <param name="DataStart">Where the stream's data begins.</param>
    /// <param name="Kept">How many bytes the stream keeps: the search's result less any line end.</param>
    /// <param name="Endstream">Where the <c>endstream</c> keyword begins.</param>
    public readonly record struct SearchedStream(
        PdfReference? Length,
        PdfStream Stream,
        int DataStart,
        int Kept,
        int Endstream);

    /// <summary>The document's object limits, if any.</summary>
    public DecodeBudget? Budget { get; init; }

    /// <summary>Resolves an indirect reference to its value, if that value is known at the time of the call.</summary>
    /// <remarks>
    /// Used for <c>/Length</c> only. Returning <see langword="null"/> means the length is not
    /// yet known; the stream is then read by searching for <c>endstream</c>.
    /// </remarks>
    public Func<PdfReference, long?>? ResolveLength { get; init; }

    public Parser(byte[] data) : this(new Lexer(data))
    {
    }

    /// <summary>The lexer beneath this parser.</summary>
    public Lexer Lexer => _lexer;

    /// <summary>Reads one object value and leaves the lexer after it.</summary>
    /// <exception cref="PdfFormatException">The input is not a valid object.</exception>
    public PdfObject ParseValue() => ParseValueFromToken(_lexer.ReadToken());

    /// <summary>Reads one indirect object definition <c>N G obj ... endobj</c>.</summary>
    public PdfIndirectObject ParseIndirectObject()
    {
        var numberToken = _lexer.ReadToken();
        if (numberToken.Type != TokenType.Integer)
        {
            throw new PdfFormatException(
                $"Expected an object number but found {numberToken.Type}", numberToken.Offset);
        }

        var generationToken = _lexer.ReadToken();
        if (generationToken.Type != TokenType.Integer)
        {
            throw new PdfFormatException(
                $"Expected a generation number but found {generationToken.Type}", generationToken.Offset);
        }

        var objectToken = _lexer.ReadToken();
        if (objectToken.Type != TokenType.Keyword || objectToken.Text != "obj")
        {
            throw new PdfFormatException("Expected the 'obj' keyword", objectToken.Offset);
        }

        // The object number must fit an int before the definition is built; the generation number
        // is cast to int without this check.
        if (numberToken.IntegerValue is < int.MinValue or > int.MaxValue)
        {
            throw PdfDocument.ImpossibleObjectNumber(new BigInteger(numberToken.IntegerValue));
        }

        var value = ParseValue();

        // The position is saved so that a token other than endobj is put back and left for the
        // next read.
        var afterValue = _lexer.Position;
        var endToken = _lexer.ReadToken();
        if (endToken.Type != TokenType.Keyword || endToken.Text != "endobj")
        {
            // A missing endobj is tolerated.
            _lexer.Position = afterValue;
        }

        return new PdfIndirectObject((int)numberToken.IntegerValue, (int)generationToken.IntegerValue, value)
        {
            SourceOffset = numberToken.Offset,
        };
    }

    private PdfObject ParseValueFromToken(Token token)
    {
        // Every value counts against the budget, nested ones included, so a large array or
        // dictionary costs one charge per element.
        Budget?.ChargeObjects();

        switch (token.Type)
        {
            case TokenType.Integer:
                return ParsePossibleReference(token);

            case TokenType.Real:
                return new PdfReal(token.RealValue);

            case TokenType.LiteralString:
            case TokenType.HexString:
                return new PdfString(token.Bytes, token.StringForm);

            case TokenType.Name:
                return new PdfName(token.Text);

            case TokenType.ArrayOpen:
                return Nested(token, ParseArray);

            case TokenType.DictOpen:
                return Nested(token, ParseDictionaryOrStream);

            case TokenType.Keyword:
                return token.Text switch
                {
                    "true" => PdfBoolean.True,
                    "false" => PdfBoolean.False,
                    "null" => PdfNull.Instance,
                    _ => throw new PdfFormatException($"Unexpected keyword '{token.Text}'", token.Offset),
                };

            case TokenType.EndOfInput:
                throw new PdfFormatException("Unexpected end of input while parsing a value", token.Offset);

            default:
                throw new PdfFormatException($"Unexpected token {token.Type} while parsing a value", token.Offset);
        }
    }

    /// <summary>The deepest nesting of arrays and dictionaries the parser accepts before reporting an error.</summary>
    internal const int MaxNesting = 500;

    private int _depth;

    private T Nested<T>(Token open, Func<T> parse)
    {
        // The depth cap makes deeply nested input fail with a format error before recursion can
        // exhaust the stack.
        if (_depth >= MaxNesting)
        {
            throw new PdfFormatException(
                $"Arrays and dictionaries nested more than {MaxNesting} deep", open.Offset);
        }

        _depth++;
        try
        {
            return parse();
        }
        finally
        {
            // The finally block restores the depth even when parsing throws, so a parser whose
            // parse failed keeps a correct count.
            _depth--;
        }
    }

    private PdfObject ParsePossibleReference(Token first)
    {
        // If the next two tokens are not an integer and R, the lexer returns here and the first
        // token stands alone as an integer.
        var saved = _lexer.Position;
        var second = _lexer.ReadToken();

        if (second.Type == TokenType.Integer)
        {
            var third = _lexer.ReadToken();
            if (third.Type == TokenType.Keyword && third.Text == "R")
            {
                // An object number outside the int range turns the reference into null instead of
                // an error.
                return first.IntegerValue is < int.MinValue or > int.MaxValue
                    ? PdfNull.Instance
                    : new PdfReference((int)first.IntegerValue, (int)second.IntegerValue);
            }
        }

        _lexer.Position = saved;
        return new PdfInteger(first.IntegerValue);
    }

    private PdfArray ParseArray()
    {
        var array = new PdfArray();
        while (true)
        {
            var token = _lexer.ReadToken();
            switch (token.Type)
            {
                case TokenType.ArrayClose:
                    return array;

                case TokenType.EndOfInput:
                    throw new PdfFormatException("Unterminated array", token.Offset);

                default:
                    array.Add(ParseValueFromToken(token));
                    break;
            }
        }
    }

    private PdfObject ParseDictionaryOrStream()
    {
        var dictionary = new PdfDictionary();

        while (true)
        {
            var token = _lexer.ReadToken();
            if (token.Type == TokenType.DictClose)
            {
                break;
            }

            if (token.Type == TokenType.EndOfInput)
            {
                throw new PdfFormatException("Unterminated dictionary", token.Offset);
            }

            if (token.Type != TokenType.Name)
            {
                throw new PdfFormatException(
                    $"Expected a name key in a dictionary but found {token.Type}", token.Offset);
            }

            // Keys are charged too, so a dictionary costs two charges per entry.
            Budget?.ChargeObjects();

            var key = new PdfName(token.Text);
            var valueToken = _lexer.ReadToken();
            // A dictionary closing straight after a key is rejected rather than storing the key
            // with no value.
            if (valueToken.Type == TokenType.DictClose)
            {
                throw new PdfFormatException($"Dictionary key /{key.Value} has no value", valueToken.Offset);
            }

            dictionary.Set(key, ParseValueFromToken(valueToken));
        }

        // Only the stream keyword turns the dictionary into a stream; any other token is put back
        // for the caller.
        var afterDictionary = _lexer.Position;
        var next = _lexer.ReadToken();
        if (next.Type == TokenType.Keyword && next.Text == "stream")
        {
            return ReadStream(dictionary);
        }

        _lexer.Position = afterDictionary;
        return dictionary;
    }

    private PdfStream ReadStream(PdfDictionary dictionary)
    {
        var data = _lexer.Data;
        // A lone CR or a lone LF is also skipped, so dataStart may follow either, or CRLF.
        var position = _lexer.Position;

        // The keyword is followed by CRLF or LF before the data [PDF32000-1:2008 7.3.8.1].
        if (position < data.Length && data[position] == PdfCharacters.CarriageReturn)
        {
            position++;
        }

        if (position < data.Length && data[position] == PdfCharacters.LineFeed)
        {
            position++;
        }

        var dataStart = position;

        // A /Length of any type other than integer or reference counts as unknown and forces the
        // search.
        var resolvedLength = dictionary.Get(PdfName.Length) switch
        {
            PdfInteger literal => (long?)literal.Value,
            PdfReference reference => ResolveLength?.Invoke(reference),
            _ => null,
        };

        // This bound also keeps dataStart + length within int range, which the casts below depend
        // on.
        var reliableLength = resolvedLength is >= 0L && resolvedLength <= data.Length - dataStart;
        var endstreamStart = -1;
        int dataEnd;
        // A stated length is trusted only if endstream follows it after whitespace; a wrong length
        // falls back to searching.
        if (reliableLength && EndstreamFollows(dataStart + (int)resolvedLength!.Value))
        {
            dataEnd = dataStart + (int)resolvedLength!.Value;
        }
        else
        {
            dataEnd = ScanForEndstream(dataStart, out endstreamStart);
            // Only searched streams charge their byte count to the budget.
            Budget?.ChargeSearched(dataEnd - dataStart);
        }

        var streamData = new byte[dataEnd - dataStart];
        Array.Copy(data, dataStart, streamData, 0, streamData.Length);

        // The lexer resumes at the data's end, so endstream must be the next token or
        // ConsumeEndstream throws.
        _lexer.Position = dataEnd;
        ConsumeEndstream();

        var stream = new PdfStream(dictionary, streamData);

        // A stream found by searching whose length is a reference is recorded so the
        // length can be resolved later.
        if (endstreamStart >= 0 && dictionary.Get(PdfName.Length) is PdfReference lengthReference)
        {
            _searchedByReference.Add(new SearchedStream(
                lengthReference, stream, dataStart, streamData.Length, endstreamStart));
        }

        return stream;
    }

    /// <summary>Whether <c>endstream</c> immediately follows the end of a length-defined data run.</summary>
    /// <remarks>Only whitespace [PDF32000-1:2008 7.2.2] may separate the two.</remarks>
    private bool EndstreamFollows(int offset)
    {
        var data = _lexer.Data;
        var position = offset;
        while (position < data.Length && PdfCharacters.IsWhitespace(data[position]))
        {
            position++;
        }

        return HasKeywordAt(position, "endstream");
    }

    /// <summary>Where <c>endstream</c> begins when it immediately follows the end of a length-defined data run, and otherwise <c>-1</c>.</summary>
    /// <remarks>Only whitespace [PDF32000-1:2008 7.2.2] may separate the two.</remarks>
    internal static int EndstreamFrom(byte[] data, int dataStart, long length)
    {
        // This range check comes before the cast, so a huge or negative length returns -1 instead
        // of overflowing.
        if (length < 0 || length > data.Length - dataStart)
        {
            return -1;
        }

        var position = dataStart + (int)length;
        while (position < data.Length && PdfCharacters.IsWhitespace(data[position]))
        {
            position++;
        }

        return data.AsSpan(position).StartsWith("endstream"u8) ? position : -1;
    }

    /// <summary>The offsets of every <c>endstream</c> keyword in each file read, ascending.</summary>
    private static readonly ConditionalWeakTable<byte[], int[]> Endstreams = [];

    /// <summary>Finds the <c>endstream</c> keyword when the stated length does not point at it.</summary>
    /// <remarks>
    /// The keyword's offsets are found once per file; each stream then binary-searches them
    /// from its own data start.
    /// </remarks>
    private int ScanForEndstream(int dataStart, out int endstream)
    {
        var data = _lexer.Data;
        // The table is keyed by the array's identity. Parsers sharing the same byte array share
        // one scan, and the entry lives only as long as that array.
        var occurrences = Endstreams.GetValue(data, static file => FindAll(file, "endstream"u8));
        // A missing exact match gives the complement of the insertion point, which is the first
        // keyword at or after dataStart.
        var index = Array.BinarySearch(occurrences, dataStart);
        if (index < 0)
        {
            index = ~index;
        }

        if (index < occurrences.Length)
        {
            var position = occurrences[index];
            endstream = position;

            // The ending is uncertain when no object boundaries are known, when the keyword
            // lies at or past the next boundary, or when another endstream comes before it.
            if (Boundaries is { } boundaries)
            {
                var at = Array.BinarySearch(boundaries, dataStart);
                // An exact match means dataStart is itself a boundary, so the next entry is taken;
                // the bound must lie past dataStart. Past the last boundary, the end of the file
                // is the bound.
                at = at < 0 ? ~at : at + 1;
                var bound = at < boundaries.Length ? boundaries[at] : data.Length;
                // Example: with boundaries [100, 500] and dataStart 120, the bound is 500. An
                // endstream at 510, or keywords at both 300 and 400, make the ending uncertain.
                if (position >= bound || index + 1 < occurrences.Length && occurrences[index + 1] < bound)
                {
                    UncertainEnds++;
                }
            }
            else
            {
                UncertainEnds++;
            }

            // The end-of-line marker that precedes endstream is not part of the data.
            if (position > dataStart && data[position - 1] == PdfCharacters.LineFeed)
            {
                position--;
                if (position > dataStart && data[position - 1] == PdfCharacters.CarriageReturn)
                {
                    position--;
                }
            }
            else if (position > dataStart && data[position - 1] == PdfCharacters.CarriageReturn)
            {
                position--;
            }

            return position;
        }

        // No endstream at or after dataStart anywhere in the file is fatal for this stream.
        throw new PdfFormatException("Stream is missing its 'endstream' keyword", dataStart);
    }

    /// <summary>The byte offset where each object definition begins, ascending; bounds the scan for <c>endstream</c>. Left unset, every ending the scan finds counts as uncertain.</summary>
    public int[]? Boundaries { get; init; }

    /// <summary>Streams whose end the scan found without being sure it belongs to them.</summary>
    public int UncertainEnds { get; private set; }

    private static int[] FindAll(byte[] data, ReadOnlySpan<byte> keyword)
    {
        var found = new List<int>();
        var position = 0;
        // Matches do not overlap: the search resumes just past each keyword found.
        while (position <= data.Length - keyword.Length)
        {
            var at = data.AsSpan(position).IndexOf(keyword);
            if (at < 0)
            {
                break;
            }

            found.Add(position + at);
            position += at + keyword.Length;
        }

        return found.ToArray();
    }

    private void ConsumeEndstream()
    {
        var token = _lexer.ReadToken();
        if (token.Type != TokenType.Keyword || token.Text != "endstream")
        {
            throw new PdfFormatException("Expected 'endstream'", token.Offset);
        }
    }

    private bool HasKeywordAt(int offset, string keyword)
    {
        var data = _lexer.Data;
        if (offset + keyword.Length > data.Length)
        {
            return false;
        }

        for (var i = 0; i < keyword.Length; i++)
        {
            if (data[offset + i] != (byte)keyword[i])
            {
                return false;
            }
        }

        return true;
    }
}
