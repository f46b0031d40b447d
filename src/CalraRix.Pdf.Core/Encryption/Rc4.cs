/*
 * Implements RC4. A key-scheduling pass permutes a 256-byte state from the key, then each data
 * byte is XORed with the next keystream byte, so applying it twice with the same key restores the
 * input.
 */
namespace CalraRix.Pdf.Core.Encryption;

/// <summary>The RC4 stream cipher, used by the PDF standard security handler for V1 and V2.</summary>
internal static class Rc4
{
    public static byte[] Transform(byte[] key, byte[] data)
    {
        // The transform works on a clone, so the caller's array is left unchanged.
        var result = (byte[])data.Clone();
        TransformInPlace(key, result);
        return result;
    }

    public static void TransformInPlace(byte[] key, byte[] data)
    {
        var state = new byte[256];
        for (int i = 0; i < 256; i++)
            state[i] = (byte)i;

        int j = 0;
        for (int i = 0; i < 256; i++)
        {
            j = (j + state[i] + key[i % key.Length]) & 0xff;
            (state[i], state[j]) = (state[j], state[i]);
        }

        int a = 0;
        int b = 0;
        for (int n = 0; n < data.Length; n++)
        {
            a = (a + 1) & 0xff;
            b = (b + state[a]) & 0xff;
            (state[a], state[b]) = (state[b], state[a]);
            data[n] ^= state[(state[a] + state[b]) & 0xff];
        }
    }
}
