using System.Threading;

namespace CalraRix.Pdf.Core.Filters;

/// <summary>What one decode is allowed to cost, and who is counting it.</summary>
/// <remarks>
/// <para>
/// Two kinds of object go through here, and they cost differently:
/// </para>
/// <list type="bullet">
/// <item><b>The ones kept</b>: streams and font files. What comes out of these is held for the whole edit.</item>
/// <item><b>The ones only looked at</b>: object and cross-reference streams. Read once, kept only as far as they say.</item>
/// </list>
/// <para>
/// The running total is what counts: two decodes of the same stream are two copies in memory, because nothing
/// remembers the first one.
/// </para>
/// </remarks>
internal sealed class DecodeBudget
{
    /// <summary>How much a kept stream may unpack to.</summary>
    internal const long KeptStreamLimit = 64L << 20;

    /// <summary>The least a computer may ever be allowed to unpack into: 256 MB.</summary>
    internal const long NormalMemoryFloor = 256L << 20;

    /// <summary>What unpacking is allowed to balloon to: 100x the file's size.</summary>
    internal const long NormalMemoryScale = 100;
    /// <summary>What one object found in an unpacked stream is counted as costing.</summary>
    internal const long ObjectCost = 112;
    const long StreamFloor = 21_474_836;
    const long DocumentFloor = 107_374_182;
    const long StreamScale = 100;
    const long DocumentScale = 500;
    const int XrefEntriesPerMegabyte = 500_000;

    /// <summary>
    /// These are only changed through Interlocked, so one budget can be charged from several
    /// threads at once.
    /// </summary>
    long _unpacked, _kept, _objects, _searched;

    /// <summary>What it costs to hold what came out of it.</summary>
    internal const long KeptCost = 2;

    /// <summary>
    /// What unpacking may take: 100 times the file, at least 256 MB, and no more than half of this
    /// computer's memory (though never less than the kept-stream limit).
    /// </summary>
    public static long NormalMemory(long fileSize)
    {
        // Scaled saturates instead of overflowing. A 10 MB file gives 1000 MB, which is above the
        // 256 MB floor.
        var limit = Math.Max(NormalMemoryFloor, Scaled(Math.Max(0, fileSize), NormalMemoryScale));
        // The machine's share is never taken below KeptStreamLimit, so one kept stream can always
        // fit.
        return Math.Min(limit, Math.Max(KeptStreamLimit, DecodeBudget.HalfOfThisComputer()));
    }

    private DecodeBudget(long fileSize, long perStream, long perDocument, long keptStream,
        long memory, int xrefEntries, bool heavy)
    {
        FileSize = Math.Max(0, fileSize);
        PerStream = perStream;
        PerDocument = perDocument;
        KeptStream = keptStream;
        MemoryLimit = memory;
        MaxXrefEntries = xrefEntries;
        IsHeavy = heavy;
    }

    /// For a file someone chose: what it is willing to unpack, and what the unpacking may cost.
    public static DecodeBudget ForFile(long fileSize)
    {
        var size = Math.Max(0, fileSize);
        return new DecodeBudget(size,
            perStream: Math.Clamp(Scaled(size, StreamScale), StreamFloor, 2_147_483_600L),
            perDocument: Math.Clamp(Scaled(size, DocumentScale), DocumentFloor, 53_687_091_000L),
            keptStream: KeptStreamLimit,
            memory: NormalMemory(size),
            xrefEntries: (int)Math.Clamp((size + (1 << 20) - 1) >> 20, 1, 100) * XrefEntriesPerMegabyte, false);
    }

    /// <summary>For a file we edited ourselves: what it contains is the only bound there needs to be.</summary>
    public static DecodeBudget Heavy(long fileSize, long ceiling) =>
        new(fileSize, long.MaxValue, long.MaxValue,
            keptStream: Math.Min(ceiling, LongestArray),
            memory: ceiling, int.MaxValue, true);

    /// <summary>What reading our own file back is allowed to cost: 256 MB, or half of this computer's memory.</summary>
    public static DecodeBudget ForReadBack(long fileSize) =>
        Heavy(fileSize, Math.Max(NormalMemory(fileSize), HalfOfThisComputer()));

    /// <summary>A ceiling no file the framework can hold will reach.</summary>
    /// <remarks>For saving, which has already said what it intends to produce and must not fail afterwards.</remarks>
    public static DecodeBudget Unlimited() =>
        new(0, long.MaxValue, long.MaxValue, KeptStreamLimit, long.MaxValue, int.MaxValue, true);

    /// <summary>
    /// What is free to spend: half of the memory the computer has, less what the process holds now.
    /// </summary>
    public static long HalfOfThisComputer()
    {
        var free = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Kept at zero or above, even when the working set is already over half.
        return Math.Max(0, free / 2 - Environment.WorkingSet);
    }

    /// <summary>The file this is defending against, as given.</summary>
    public long FileSize { get; }

    /// <summary>What one stream may unpack to.</summary>
    public long PerStream { get; }

    /// <summary>The whole document: everything unpacked from it, counted together.</summary>
    public long PerDocument { get; }

    /// <summary>What a kept stream may unpack to.</summary>
    public long KeptStream { get; }

    /// <summary>The most Keen will hold for one job, what is kept and what is being read.</summary>
    public long MemoryLimit { get; }

    /// <summary>How many entries a cross-reference stream may list.</summary>
    public int MaxXrefEntries { get; }

    /// <summary>The computer's memory is the bound, not the file's size.</summary>
    public bool IsHeavy { get; }

    /// <summary>The single number to compare against the limit.</summary>
    public long EstimatedMemory =>
        FileSize + Interlocked.Read(in _kept) * KeptCost + Interlocked.Read(in _searched) + Interlocked.Read(in _objects) * ObjectCost;

    /// <param name="keep">Whether what this unpacks to is being held.</param>
    public long StreamLimit(bool keep) => keep ? Math.Min(PerStream, KeptStream) : PerStream;

    /// <summary>Counts what one decode has unpacked into; throws when it has taken too much.</summary>
    public void Charge(long bytes, bool keep)
    {
        // Every decode is counted here, kept or not, and the bytes stay counted even when this
        // throws.
        if (Interlocked.Add(ref _unpacked, bytes) > PerDocument)
            throw new PdfTooLargeException(TooLargeKind.Unpacked, PerDocument, FileSize,
                "it unpacks to more than " + Size(PerDocument) + " in all, the most Keen will unpack from a file of "
                + Size(FileSize));

        if (!keep) return;
        Interlocked.Add(ref _kept, bytes);
        CheckMemory();
    }

    /// <summary>Counts what the read-back searched into PDF it did not write.</summary>
    public void ChargeSearched(long bytes)
    {
        Interlocked.Add(ref _searched, bytes);
        CheckMemory();
    }

    /// <summary>
    /// Counts the objects found while looking at what was unpacked.
    /// <para>
    /// Each one turns into a list of tokens, so it is priced per object; the memory is checked once
    /// every 4096 of them.
    /// </para>
    /// </summary>
    public void ChargeObjects(long count = 1)
    {
        // The masked total is below count only when this add crossed a multiple of 4096. For
        // example, 4090 plus 10 gives 4100, and 4100 & 4095 = 4, which is below 10.
        if ((Interlocked.Add(ref _objects, count) & 4095) < count) CheckMemory();
    }

    void CheckMemory()
    {
        if (EstimatedMemory <= MemoryLimit) return;
        throw IsHeavy
            ? new PdfTooLargeException(TooLargeKind.Computer, MemoryLimit, FileSize,
                "editing it would take more than " + Size(MemoryLimit)
                + " of memory, which, with what Keen already uses, is over half of this computer's")
            : new PdfTooLargeException(TooLargeKind.Memory, MemoryLimit, FileSize,
                "editing it would take more than " + Size(MemoryLimit)
                + " of memory, from a file of " + Size(FileSize));
    }

    /// <summary>The error for one stream that unpacks past its limit.</summary>
    public PdfTooLargeException StreamTooLarge(bool keep)
    {
        // A kept part that runs into the kept-stream limit is told as such.
        if (keep && KeptStream < PerStream)
        {
            return IsHeavy
                ? new PdfTooLargeException(TooLargeKind.Computer, KeptStream, FileSize,
                    "a part of its structure unpacks to more than " + Size(KeptStream)
                    + ", which, with what Keen already uses, is over half of this computer's memory")
                : new PdfTooLargeException(TooLargeKind.Part, KeptStream, FileSize,
                    "a part of its structure unpacks to more than " + Size(KeptStream)
                    + ", the most Keen will hold for one part");
        }

        var limit = StreamLimit(keep);
        return new PdfTooLargeException(TooLargeKind.Unpacked, limit, FileSize,
            "a compressed part of it unpacks to more than " + Size(limit)
            + ", the most Keen will unpack from a file of " + Size(FileSize));
    }

    /// <summary>The error for a cross-reference index that lists too many objects.</summary>
    public PdfTooLargeException TooManyXrefEntries() => new(TooLargeKind.Index, MaxXrefEntries, FileSize,
        FormattableString.Invariant($"its index lists more than {MaxXrefEntries:N0} objects, the most Keen will read from a file of {Size(FileSize)}"));

    /// <summary>
    /// size is never negative here, so the division test is enough to catch an overflow.
    /// </summary>
    static long Scaled(long size, long scale) => size <= long.MaxValue / scale ? size * scale : long.MaxValue;

    /// <summary>How big a size is, the way a person would say it.</summary>
    public static string Size(long bytes) =>
        bytes >= 1L << 30 ? FormattableString.Invariant($"{bytes / (double)(1L << 30):0.#} GB")
        : bytes >= 1L << 20 ? FormattableString.Invariant($"{bytes >> 20} MB")
        : bytes >= 1L << 10 ? FormattableString.Invariant($"{bytes >> 10} KB")
        : FormattableString.Invariant($"{bytes} bytes");

    static readonly long LongestArray = Array.MaxLength;
}
