using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>The encryption algorithms a Standard security handler may designate for a kind of data.</summary>
internal enum CryptMethod
{
    /// <summary>Data is left untouched.</summary>
    Identity,

    /// <summary>RC4. PDF 32000-1:2008 7.6.2.</summary>
    Rc4,

    /// <summary>AES-128 in CBC mode. PDF 32000-1:2008 7.6.2.</summary>
    AesV2,

    /// <summary>AES-256 in CBC mode with an upper-layer (SHA-2) key mix. PDF 32000-1:2008 7.6.3.</summary>
    AesV3
}
