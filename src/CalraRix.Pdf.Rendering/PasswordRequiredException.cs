namespace CalraRix.Pdf.Rendering;

/// <summary>
/// A document that is encrypted and will not open without a password —
/// either at all, or with a password that does not match.
/// </summary>
public sealed class PasswordRequiredException(string message) : InvalidOperationException(message);
