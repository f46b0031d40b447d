using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>
/// Memory hygiene for key material, shared by the password-derivation and stream-decryption paths. Strings in
/// C# are immutable and intern, so anything cleared here came from a byte buffer created explicitly for it.
/// </summary>
internal static class SecretBytes
{
    /// <summary>
    /// A buffer allocated on the pinned heap, so the GC never relocates it and leaves no moved copy behind.
    /// </summary>
    public static byte[] New(int length) => GC.AllocateArray<byte>(length, pinned: true);

    /// <summary>
    /// A pinned buffer holding the given text's bytes under the given encoding.
    /// </summary>
    public static byte[] Of(string text, Encoding encoding)
    {
        // The buffer is sized exactly to the encoded length, so no unused tail of key material is
        // left behind.
        byte[] bytes = New(encoding.GetByteCount(text));
        encoding.GetBytes(text.AsSpan(), bytes);
        return bytes;
    }

    /// <summary>
    /// Zeroises a key or working buffer; a null buffer is ignored.
    /// </summary>
    public static void Clear(byte[]? bytes)
    {
        // ZeroMemory is used so that the write is not optimised away as a dead store.
        if (bytes is not null)
            CryptographicOperations.ZeroMemory(bytes);
    }

    /// <summary>
    /// Overwrites a stretch of stack below the caller, clearing what a key derivation left there — copies that
    /// live on the stack rather than the heap, invisible to <see cref="Clear"/>. <c>NoInlining</c> and
    /// <c>NoOptimization</c> keep the call and the clearing from being removed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static void ScrubStack() => CryptographicOperations.ZeroMemory(
        stackalloc byte[ScrubThreshold]);

    /// <summary>The number of stack bytes <see cref="ScrubStack"/> overwrites.</summary>
    private const int ScrubThreshold = 64 * 1024;
}
