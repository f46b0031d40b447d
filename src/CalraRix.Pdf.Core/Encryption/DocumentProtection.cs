using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>
/// The standard security handler's <c>/Encrypt</c> dictionary, its authorised handler, and its metadata flag — the
/// three always travel together, and a document only ever has one or none of them.
/// </summary>
internal sealed record DocumentProtection(PdfDictionary Dictionary, StandardSecurityHandler Handler, bool EncryptMetadata);
