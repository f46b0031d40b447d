using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Encryption;

internal sealed class StandardSecurityHandler
{
    public static StandardSecurityHandler? TryOpen(PdfDictionary encrypt, PdfObject? id, string password) => throw new NotImplementedException();
    public CryptMethod Streams { get; }
    public CryptMethod Strings { get; }
    public byte[] Decrypt(byte[] data, int objectNumber, int generation, CryptMethod method) => throw new NotImplementedException();
    public byte[] Encrypt(byte[] data, int objectNumber, int generation, CryptMethod method) => throw new NotImplementedException();
}
