namespace CalraRix.Pdf.Core.Forms;

/// <summary>A choice field's option.</summary>
/// <param name="Export">The name a save or a script sends for the choice.</param>
/// <param name="Display">What the reader shows for the option.</param>
public sealed record FormOption(string Export, string Display);
