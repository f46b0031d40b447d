namespace CalraRix.Pdf.Core.Fonts;

/// <summary>
/// Winansi (cp1252), by hand.
/// </summary>
internal static class WinAnsi
{
    // 160-255 share the Unicode numbers, so they are not listed twice.
    private static readonly Dictionary<int, byte> Middle = new()
    {
        [0x20AC] = 128, [0x201A] = 130, [0x0192] = 131, [0x201E] = 132, [0x2026] = 133, [0x2020] = 134,
        [0x2021] = 135, [0x02C6] = 136, [0x2030] = 137, [0x0160] = 138, [0x2039] = 139, [0x0152] = 140,
        [0x017D] = 142, [0x2018] = 145, [0x2019] = 146, [0x201C] = 147, [0x201D] = 148, [0x2022] = 149,
        [0x2013] = 150, [0x2014] = 151, [0x02DC] = 152, [0x2122] = 153, [0x0161] = 154, [0x203A] = 155,
        [0x0153] = 156, [0x017E] = 158, [0x0178] = 159
    };

    /// <summary>The byte for this character, or nothing if winansi has no such a character.</summary>
    public static byte? Encode(int codePoint)
    {
        // 160-255 map to bytes with the same number.
        if (codePoint >= 0xA0 && codePoint <= 0xFF) return (byte)codePoint;
        // Printable ASCII maps to itself. Control characters, 0x7F and 0x80-0x9F give null.
        if (codePoint >= 0x20 && codePoint <= 0x7E) return (byte)codePoint;
        return Middle.TryGetValue(codePoint, out var code) ? code : null;
    }
}
