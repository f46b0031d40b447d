using System.Linq;
using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Filters;

/// <summary>Applies a stream's filter pipeline and predictors, subject to an amplification budget.</summary>
internal static class StreamDecoder
{
    /// <summary>Decodes fully when a single stream may keep its whole output.</summary>
    public static byte[] Decode(PdfStream stream, DecodeBudget budget) => Run(stream, budget, keep: true)!;

    /// <summary>Inflates a stream without retaining it, for validation that never reads the bytes.</summary>
    public static void Check(PdfStream stream, DecodeBudget budget) => Run(stream, budget, keep: false);

    /// <summary>
    /// Inflates every stage of a stream's Flate chain through a counting sink so its output is charged against
    /// the budget up front. Only the intermediates a later stage reads are kept, and only the last stage's
    /// output counts towards the object limit. A stream without filters is charged its raw length.
    /// </summary>
    public static void Measure(PdfStream stream, DecodeBudget budget)
    {
        byte[] data = stream.RawData;
        List<string> filters = ToNameList(stream.Get(PdfName.Filter));
        if (filters.Count == 0)
        {
            // With no filter the raw bytes are the stream's output, so their length is charged as
            // the object's own size.
            budget.Charge(data.Length, keep: true);
            return;
        }

        for (int i = 0; i < filters.Count; i++)
        {
            // Only Flate is accepted; any other name rejects the whole stream rather than charging
            // a partial chain.
            if (filters[i] is not ("FlateDecode" or "Fl"))
                throw new PdfFormatException($"Unsupported stream filter '{filters[i]}'");
            bool last = i == filters.Count - 1;
            // Intermediates are kept only so the next stage can inflate them; the last stage is
            // counted and then dropped.
            InflateSink sink = new(budget.StreamLimit(keep: true), budget, keep: !last, chargeAsKept: true,
                () => budget.StreamTooLarge(keep: true)) { CountsObjects = last };
            FlateFilter.Decode(data, sink);
            if (!last)
                data = sink.Kept();
        }
    }

    private static byte[]? Run(PdfStream stream, DecodeBudget budget, bool keep)
    {
        byte[] data = stream.RawData;
        List<string> filters = ToNameList(stream.Get(PdfName.Filter));
        if (filters.Count == 0)
            return data;

        // The abbreviated /DP key is read only when /DecodeParms is absent.
        var parameters = ToParmsList(stream.Get(new PdfName("DecodeParms")) ?? stream.Get(new PdfName("DP")),
            filters.Count);
        for (int i = 0; i < filters.Count; i++)
        {
            if (filters[i] is not ("FlateDecode" or "Fl"))
                throw new PdfFormatException($"Unsupported stream filter '{filters[i]}'");
            // Only the last filter's output is ever kept; every earlier permitted filter is an intermediate
            // that must still be measured against the per-document and total caps before its predictor runs,
            // so a later predictor cannot expand its input past a cap the model promised holds.
            bool last = i == filters.Count - 1;
            // A counting pass still keeps every intermediate, because the next Flate stage needs
            // those bytes as its input.
            bool forward = keep || !last;
            InflateSink sink = new(budget.StreamLimit(keep), budget, keep: forward, chargeAsKept: keep,
                () => budget.StreamTooLarge(keep));
            FlateFilter.Decode(data, sink);
            var (predictor, colors, bits, columns) = PredictorOf(parameters[i]);
            // In a counting pass the last predictor is only validated, so its output is never
            // allocated.
            if (!forward)
            {
                Predictor.Check(predictor, colors, bits, columns);
                return null;
            }

            data = Predictor.Apply(sink.Kept(), predictor, colors, bits, columns);
        }

        return data;
    }

    /// <summary>
    /// Reads a filter's /DecodeParms and names its predictor once, so the stages that honour a predictor (running
    /// it in a keeping pass, checking its parameters in a counting one) cannot each re-derive the defaults or reject
    /// a different range for a parameter the graph later admits.
    /// </summary>
    private static (int Predictor, int Colors, int Bits, int Columns) PredictorOf(PdfDictionary? parms)
    {
        // Predictor 1 means no prediction, so the other parameters are ignored and given their
        // defaults.
        int predictor = parms is null ? 1 : IntOrDefault(parms, "Predictor", 1);
        return predictor > 1 && parms is not null
            ? (predictor, IntOrDefault(parms, "Colors", 1), IntOrDefault(parms, "BitsPerComponent", 8), IntOrDefault(parms, "Columns", 1))
            : (predictor, 1, 8, 1);
    }

    private static int IntOrDefault(PdfDictionary dictionary, string key, int fallback)
    {
        PdfObject? value = dictionary.Get(new PdfName(key));
        // A non-integer entry falls back to the default, but an integer outside the Int32 range is
        // rejected rather than truncated.
        return value is not PdfInteger integer ? fallback
            : integer.Value is >= int.MinValue and <= int.MaxValue ? (int)integer.Value
            : throw new PdfFormatException($"/{key} {integer.Value} is out of range");
    }

    private static List<string> ToNameList(PdfObject? value) => value switch
    {
        PdfName name => [name.Value],
        PdfArray array => array.Items.OfType<PdfName>().Select(n => n.Value).ToList(),
        _ => []
    };

    private static List<PdfDictionary?> ToParmsList(PdfObject? value, int count)
    {
        var list = new List<PdfDictionary?>();
        if (value is PdfArray array)
            foreach (PdfObject item in array.Items)
                list.Add(item as PdfDictionary);
        else if (value is PdfDictionary dictionary)
            list.Add(dictionary);
        // Missing entries are padded with null so that parameters[i] exists for every filter;
        // extra entries are left unused.
        while (list.Count < count)
            list.Add(null);
        return list;
    }
}
