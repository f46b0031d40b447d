namespace CalraRix.Pdf.Core.Editing;

/// <summary>
/// A loaded page's identity once edited — the objects an editor reads back and names again, rather than re-finding the
/// page by its number.
/// </summary>
/// <param name="ObjectNumber">The page's indirect object.</param>
/// <param name="Rotation">Its current <c>/Rotate</c>.</param>
/// <param name="Content">The page's content stream.</param>
/// <param name="Drawing">The annotations stream.</param>
public readonly record struct EditedPage(int ObjectNumber, int Rotation, int Content, int Drawing);
