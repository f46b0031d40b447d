using System.Security.Cryptography;
using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Core.Encryption;

/// <summary>
/// The PDF standard security handler, opened with a password: it reads the <c>/Encrypt</c> dictionary, checks the
/// password against its user and owner entries, derives the file key and runs the per-object cipher. PDF 32000-1:2008
/// 7.6.3 and 7.6.4, with the revision 6 additions of PDF 32000-2. An opened handler never changes, so one opening
/// decrypts the file and, later, encrypts and reads back each save of it.
/// </summary>
internal sealed class StandardSecurityHandler
{
    /// <summary>The 32 bytes a revision 2 to 4 password is padded with. PDF 32000-1:2008 7.6.3.3, Algorithm 2 step a.</summary>
    private static readonly byte[] Padding =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
    ];

    /// <summary>The bytes appended to an AES-128 object key's hash input. PDF 32000-1:2008 7.6.2, Algorithm 1 step b.</summary>
    private static readonly byte[] AesSalt = "sAlT"u8.ToArray();

    private readonly byte[] _fileKey;

    private StandardSecurityHandler(byte[] fileKey, CryptMethod streams, CryptMethod strings)
    {
        _fileKey = fileKey;
        Streams = streams;
        Strings = strings;
    }

    /// <summary>
    /// Opens the handler with <paramref name="password"/>, tried as the user password and then as the owner password.
    /// </summary>
    /// <param name="encrypt">The <c>/Encrypt</c> dictionary.</param>
    /// <param name="id">The first element of the trailer's <c>/ID</c>; when missing, revisions 2 to 4 hash no identifier.</param>
    /// <param name="password">The password as typed; empty for a file that needs none.</param>
    /// <returns>Null when the password opens neither entry, or when the handler is not one this reads.</returns>
    public static StandardSecurityHandler? TryOpen(PdfDictionary encrypt, PdfObject? id, string password)
    {
        if (encrypt.Get(PdfName.Filter) is not PdfName { Value: "Standard" })
            return null;
        int version = (int)(Integer(encrypt, "V") ?? 0);
        int revision = (int)(Integer(encrypt, "R") ?? 0);
        byte[]? owner = Bytes(encrypt, "O");
        byte[]? user = Bytes(encrypt, "U");
        if (owner is null || user is null || Integer(encrypt, "P") is not { } p)
            return null;

        CryptMethod streams, strings;
        switch (version)
        {
            case 1 or 2:
                streams = strings = CryptMethod.Rc4;
                break;
            case 4 or 5:
                // A crypt filter that cannot be named or read leaves the handler unsupported.
                if (Filter(encrypt, "StmF") is not { } s || Filter(encrypt, "StrF") is not { } t)
                    return null;
                (streams, strings) = (s, t);
                break;
            default:
                return null;
        }

        byte[]? fileKey;
        if (revision is >= 2 and <= 4 && version is 1 or 2 or 4)
        {
            // /EncryptMetadata is true unless it is present and false, as PdfDocument reads it.
            bool encryptMetadata = (encrypt.Get(new PdfName("EncryptMetadata")) as PdfBoolean)?.Value != false;
            // /P is a signed 32-bit value, though some writers store it unsigned.
            int permissions = unchecked((int)p);
            byte[] fileId = (id as PdfString)?.Bytes ?? [];
            fileKey = OpenRevision2To4(password, revision, KeyLength(encrypt, version, revision),
                owner, user, permissions, fileId, encryptMetadata);
        }
        else if (revision is 5 or 6 && version == 5)
        {
            byte[]? ownerKey = Bytes(encrypt, "OE");
            byte[]? userKey = Bytes(encrypt, "UE");
            if (ownerKey is null || userKey is null)
                return null;
            fileKey = OpenRevision5Or6(password, revision, owner, user, ownerKey, userKey);
        }
        else
        {
            return null;
        }

        SecretBytes.ScrubStack();
        return fileKey is null ? null : new StandardSecurityHandler(fileKey, streams, strings);
    }

    /// <summary>The method for stream data.</summary>
    public CryptMethod Streams { get; }

    /// <summary>The method for strings.</summary>
    public CryptMethod Strings { get; }

    /// <summary>
    /// Decrypts the data of object <paramref name="objectNumber"/>. AES data that is cut short or badly padded
    /// decrypts as far as it goes rather than failing; a wrong result is caught by the caller's later checks.
    /// </summary>
    public byte[] Decrypt(byte[] data, int objectNumber, int generation, CryptMethod method)
    {
        if (method == CryptMethod.Identity)
            return data;
        byte[] key = ObjectKey(objectNumber, generation, method);
        try
        {
            if (method == CryptMethod.Rc4)
                return Rc4.Transform(key, data);

            // The first block is the initialisation vector; anything short of one whole block after it holds no data.
            if (data.Length < 32)
                return [];
            using var aes = Aes.Create();
            aes.Key = key;
            int whole = (data.Length - 16) / 16 * 16;
            byte[] plain = aes.DecryptCbc(data.AsSpan(16, whole), data.AsSpan(0, 16), PaddingMode.None);
            return WithoutPadding(plain);
        }
        finally
        {
            if (!ReferenceEquals(key, _fileKey))
                SecretBytes.Clear(key);
        }
    }

    /// <summary>
    /// Encrypts the data of object <paramref name="objectNumber"/>; AES gets a fresh random initialisation vector.
    /// </summary>
    public byte[] Encrypt(byte[] data, int objectNumber, int generation, CryptMethod method)
    {
        if (method == CryptMethod.Identity)
            return data;
        byte[] key = ObjectKey(objectNumber, generation, method);
        try
        {
            if (method == CryptMethod.Rc4)
                return Rc4.Transform(key, data);

            using var aes = Aes.Create();
            aes.Key = key;
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            byte[] cipher = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
            return [.. iv, .. cipher];
        }
        finally
        {
            if (!ReferenceEquals(key, _fileKey))
                SecretBytes.Clear(key);
        }
    }

    /// <summary>
    /// The key for one object: the file key itself for AES-256, otherwise the MD5 of the file key, the object number
    /// and generation (and "sAlT" for AES-128), cut to the file key's length plus 5, at most 16. Algorithm 1.
    /// </summary>
    private byte[] ObjectKey(int objectNumber, int generation, CryptMethod method)
    {
        if (method == CryptMethod.AesV3)
            return _fileKey;
        int saltLength = method == CryptMethod.AesV2 ? AesSalt.Length : 0;
        byte[] input = SecretBytes.New(_fileKey.Length + 5 + saltLength);
        _fileKey.CopyTo(input, 0);
        int at = _fileKey.Length;
        input[at] = (byte)objectNumber;
        input[at + 1] = (byte)(objectNumber >> 8);
        input[at + 2] = (byte)(objectNumber >> 16);
        input[at + 3] = (byte)generation;
        input[at + 4] = (byte)(generation >> 8);
        if (saltLength > 0)
            AesSalt.CopyTo(input, at + 5);
        byte[] hash = MD5.HashData(input);
        SecretBytes.Clear(input);
        byte[] key = SecretBytes.New(Math.Min(_fileKey.Length + 5, 16));
        hash.AsSpan(0, key.Length).CopyTo(key);
        SecretBytes.Clear(hash);
        return key;
    }

    /// <summary>Drops PKCS#7 padding when the last block carries it, and keeps the bytes as they are when it does not.</summary>
    private static byte[] WithoutPadding(byte[] plain)
    {
        if (plain.Length == 0)
            return plain;
        int pad = plain[^1];
        if (pad is < 1 or > 16 || pad > plain.Length)
            return plain;
        for (int i = plain.Length - pad; i < plain.Length; i++)
            if (plain[i] != pad)
                return plain;
        return plain[..^pad];
    }

    /// <summary>
    /// The file key length in bytes for revisions 2 to 4: 5 for revision 2, otherwise <c>/Length</c> in bits (by default 40
    /// for V2 and 128 for V4), within 40 to 128 bits.
    /// </summary>
    private static int KeyLength(PdfDictionary encrypt, int version, int revision)
    {
        if (revision == 2 || version == 1)
            return 5;
        long bits = Integer(encrypt, "Length") ?? (version == 4 ? 128 : 40);
        return (int)Math.Clamp(bits / 8, 5, 16);
    }

    /// <summary>
    /// The file key for revisions 2 to 4, when <paramref name="password"/> is the user password (Algorithm 6) or the
    /// owner password (Algorithm 7, which recovers the user password from <c>/O</c>).
    /// </summary>
    private static byte[]? OpenRevision2To4(string password, int revision, int keyLength, byte[] owner, byte[] user,
        int permissions, byte[] id, bool encryptMetadata)
    {
        // A password with a character outside PDFDocEncoding cannot be the one the file was made with.
        byte[]? typed = TextStrings.EncodePdfDoc(password);
        if (typed is null)
            return null;
        byte[] padded = Padded(typed);
        SecretBytes.Clear(typed);
        owner = owner.Length > 32 ? owner[..32] : owner;
        try
        {
            if (UserKey(padded, revision, keyLength, owner, user, permissions, id, encryptMetadata) is { } key)
                return key;

            // Algorithm 7: the owner password's hash is the RC4 key that deciphers /O into the padded user password.
            byte[] ownerKey = SecretBytes.New(keyLength);
            byte[] hash = MD5.HashData(padded);
            if (revision >= 3)
                for (int i = 0; i < 50; i++)
                    hash = Rehash(hash, hash.Length);
            hash.AsSpan(0, keyLength).CopyTo(ownerKey);
            SecretBytes.Clear(hash);

            byte[] recovered = SecretBytes.New(owner.Length);
            owner.CopyTo(recovered, 0);
            if (revision == 2)
                Rc4.TransformInPlace(ownerKey, recovered);
            else
                XorRounds(ownerKey, recovered, descending: true);
            SecretBytes.Clear(ownerKey);

            byte[] recoveredPadded = Padded(recovered);
            SecretBytes.Clear(recovered);
            try
            {
                return UserKey(recoveredPadded, revision, keyLength, owner, user, permissions, id, encryptMetadata);
            }
            finally
            {
                SecretBytes.Clear(recoveredPadded);
            }
        }
        finally
        {
            SecretBytes.Clear(padded);
        }
    }

    /// <summary>
    /// The file key made from a padded user password (Algorithm 2), when it reproduces <c>/U</c>: all 32 bytes for
    /// revision 2 (Algorithm 4), the first 16 for revisions 3 and 4 (Algorithm 5).
    /// </summary>
    private static byte[]? UserKey(byte[] padded, int revision, int keyLength, byte[] owner, byte[] user,
        int permissions, byte[] id, bool encryptMetadata)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(padded);
        md5.AppendData(owner);
        Span<byte> p = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(p, permissions);
        md5.AppendData(p);
        md5.AppendData(id);
        if (revision >= 4 && !encryptMetadata)
            md5.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
        byte[] hash = md5.GetHashAndReset();
        if (revision >= 3)
            for (int i = 0; i < 50; i++)
                hash = Rehash(hash, keyLength);
        byte[] key = SecretBytes.New(keyLength);
        hash.AsSpan(0, keyLength).CopyTo(key);
        SecretBytes.Clear(hash);

        byte[] expected;
        int compared;
        if (revision == 2)
        {
            expected = Rc4.Transform(key, Padding);
            compared = 32;
        }
        else
        {
            md5.AppendData(Padding);
            md5.AppendData(id);
            expected = md5.GetHashAndReset();
            XorRounds(key, expected, descending: false);
            compared = 16;
        }

        bool matches = user.Length >= compared &&
                       CryptographicOperations.FixedTimeEquals(expected.AsSpan(0, compared), user.AsSpan(0, compared));
        SecretBytes.Clear(expected);
        if (matches)
            return key;
        SecretBytes.Clear(key);
        return null;
    }

    /// <summary>The MD5 of the first <paramref name="length"/> bytes of <paramref name="hash"/>, which is then cleared.</summary>
    private static byte[] Rehash(byte[] hash, int length)
    {
        byte[] next = MD5.HashData(hash.AsSpan(0, length));
        SecretBytes.Clear(hash);
        return next;
    }

    /// <summary>
    /// Twenty RC4 passes over <paramref name="data"/>, each keyed with <paramref name="key"/> XORed with the pass number:
    /// 0 to 19 to encrypt (Algorithm 5 step e), 19 down to 0 to decrypt (Algorithm 7 step b).
    /// </summary>
    private static void XorRounds(byte[] key, byte[] data, bool descending)
    {
        byte[] round = SecretBytes.New(key.Length);
        for (int n = 0; n < 20; n++)
        {
            int i = descending ? 19 - n : n;
            for (int k = 0; k < key.Length; k++)
                round[k] = (byte)(key[k] ^ i);
            Rc4.TransformInPlace(round, data);
        }

        SecretBytes.Clear(round);
    }

    /// <summary>The password bytes padded, or cut, to 32 with <see cref="Padding"/>.</summary>
    private static byte[] Padded(byte[] password)
    {
        byte[] padded = SecretBytes.New(32);
        int length = Math.Min(password.Length, 32);
        password.AsSpan(0, length).CopyTo(padded);
        Padding.AsSpan(0, 32 - length).CopyTo(padded.AsSpan(length));
        return padded;
    }

    /// <summary>
    /// The file key for revisions 5 and 6: the password is checked against the first 32 bytes of <c>/U</c> (Algorithm 11)
    /// or of <c>/O</c> (Algorithm 12), and the key is deciphered from <c>/UE</c> or <c>/OE</c>.
    /// </summary>
    private static byte[]? OpenRevision5Or6(string password, int revision, byte[] owner, byte[] user,
        byte[] ownerKey, byte[] userKey)
    {
        if (owner.Length < 48 || user.Length < 48 || ownerKey.Length < 32 || userKey.Length < 32)
            return null;
        // SASLprep is approximated by NFKC; the UTF-8 bytes are cut to 127.
        byte[] utf8 = SecretBytes.Of(password.Normalize(NormalizationForm.FormKC), Encoding.UTF8);
        byte[] typed = utf8.Length > 127 ? utf8[..127] : utf8;
        try
        {
            byte[] userData = user[..48];
            return KeyFromEntry(typed, revision, user, userKey, [])
                   ?? KeyFromEntry(typed, revision, owner, ownerKey, userData);
        }
        finally
        {
            SecretBytes.Clear(utf8);
            SecretBytes.Clear(typed);
        }
    }

    /// <summary>
    /// When the hash of the password with the entry's validation salt (bytes 32 to 40) matches its first 32 bytes, the
    /// file key deciphered from <paramref name="encryptedKey"/> with the hash made with its key salt (bytes 40 to 48).
    /// </summary>
    private static byte[]? KeyFromEntry(byte[] password, int revision, byte[] entry, byte[] encryptedKey, byte[] userData)
    {
        byte[] check = Hash(password, entry.AsSpan(32, 8), userData, revision);
        bool matches = CryptographicOperations.FixedTimeEquals(check, entry.AsSpan(0, 32));
        SecretBytes.Clear(check);
        if (!matches)
            return null;

        byte[] intermediate = Hash(password, entry.AsSpan(40, 8), userData, revision);
        using var aes = Aes.Create();
        aes.Key = intermediate;
        byte[] fileKey = SecretBytes.New(32);
        aes.DecryptCbc(encryptedKey.AsSpan(0, 32), stackalloc byte[16], fileKey, PaddingMode.None);
        SecretBytes.Clear(intermediate);
        return fileKey;
    }

    /// <summary>
    /// The revision 5 hash (SHA-256 of password, salt and user data) or the revision 6 one (Algorithm 2.B: at least 64
    /// rounds of AES-128 and SHA-256, -384 or -512).
    /// </summary>
    private static byte[] Hash(byte[] password, ReadOnlySpan<byte> salt, byte[] userData, int revision)
    {
        byte[] k = SHA256.HashData([.. password, .. salt, .. userData]);
        if (revision == 5)
            return k;

        using var aes = Aes.Create();
        byte[] e = [];
        for (int round = 0; round < 64 || e[^1] > round - 32; round++)
        {
            int unit = password.Length + k.Length + userData.Length;
            byte[] k1 = SecretBytes.New(unit * 64);
            for (int i = 0; i < 64; i++)
            {
                int at = i * unit;
                password.CopyTo(k1, at);
                k.CopyTo(k1, at + password.Length);
                userData.CopyTo(k1, at + password.Length + k.Length);
            }

            aes.Key = k[..16];
            SecretBytes.Clear(e);
            e = aes.EncryptCbc(k1, k.AsSpan(16, 16), PaddingMode.None);
            SecretBytes.Clear(k1);

            // The first 16 bytes of E as a big-endian number, modulo 3: as 256 is 1 modulo 3, the sum of the bytes will do.
            int sum = 0;
            for (int i = 0; i < 16; i++)
                sum += e[i];
            SecretBytes.Clear(k);
            k = (sum % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e)
            };
        }

        SecretBytes.Clear(e);
        byte[] result = SecretBytes.New(32);
        k.AsSpan(0, 32).CopyTo(result);
        SecretBytes.Clear(k);
        return result;
    }

    /// <summary>
    /// The method named by <c>/StmF</c> or <c>/StrF</c>: the name Identity (also when the entry is missing) or the
    /// <c>/CFM</c> of that crypt filter in <c>/CF</c>. Null when the filter is missing or names an unknown method.
    /// </summary>
    private static CryptMethod? Filter(PdfDictionary encrypt, string entry)
    {
        string name = (encrypt.Get(new PdfName(entry)) as PdfName)?.Value ?? "Identity";
        if (name == "Identity")
            return CryptMethod.Identity;
        if ((encrypt.Get(new PdfName("CF")) as PdfDictionary)?.Get(new PdfName(name)) is not PdfDictionary filter)
            return null;
        return ((filter.Get(new PdfName("CFM")) as PdfName)?.Value ?? "None") switch
        {
            "None" => CryptMethod.Identity,
            "V2" => CryptMethod.Rc4,
            "AESV2" => CryptMethod.AesV2,
            "AESV3" => CryptMethod.AesV3,
            _ => null
        };
    }

    private static long? Integer(PdfDictionary dictionary, string key) =>
        (dictionary.Get(new PdfName(key)) as PdfInteger)?.Value;

    private static byte[]? Bytes(PdfDictionary dictionary, string key) =>
        (dictionary.Get(new PdfName(key)) as PdfString)?.Bytes;
}
