namespace CalraRix.Pdf.Viewer;

/// <summary>
/// A place in the document: <b>which page</b> and <b>how far down that page</b>,
/// as a fraction.
/// </summary>
public readonly record struct ReadingPosition(int Page, double Fraction);
