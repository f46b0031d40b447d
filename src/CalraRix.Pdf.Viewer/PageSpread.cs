namespace CalraRix.Pdf.Viewer;

public enum PageSpread
{
    /// <summary>One page at a time, the default.</summary>
    One,
    /// <summary>Two pages facing across the reading column.</summary>
    Two,
    /// <summary>Two pages, the first standing alone: how a printed book opens.</summary>
    TwoCoverAlone,
}
