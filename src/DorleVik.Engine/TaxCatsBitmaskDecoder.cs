/*
 * Reads tax-category codes out of a string bitmask: the string becomes Windows-1252 bytes, and
 * each byte holds seven category flags, so codes 1-7 come from the first byte, 8-14 from the
 * second, and so on.
 */
using System.Text;

namespace DorleVik.Engine;

public static class TaxCatsBitmaskDecoder
{
    private static readonly Encoding Win1252;

    static TaxCatsBitmaskDecoder()
    {
        // Code page 1252 is available on .NET Core only after the code-pages provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Win1252 = Encoding.GetEncoding(1252);
    }

    public static List<short> Decode(string? taxCatsBitmask)
    {
        if (string.IsNullOrEmpty(taxCatsBitmask))
            return new List<short>();

        var categories = new List<short>();
        short code = 1;
        var bytes = Win1252.GetBytes(taxCatsBitmask);
        foreach (var b in bytes)
        {
            var bits = Convert.ToString(b, 2).PadLeft(8, '0');
            // Starting at 1 skips each byte's high bit; for byte 0x41, bits "01000001" add codes 1
            // and 7.
            for (int i = 1; i < 8; i++)
            {
                if (bits[i] == '1')
                    categories.Add(code);
                code++;
            }
        }
        return categories;
    }

    public static bool IsSet(string? taxCatsBitmask, short taxCatCode)
    {
        if (string.IsNullOrEmpty(taxCatsBitmask) || taxCatCode < 1)
            return false;

        // Same layout as Decode: code 9 gives byte 1, bit 1, read at bits[2].
        int byteIndex = (taxCatCode - 1) / 7;
        int bitIndex = (taxCatCode - 1) % 7;
        var bytes = Win1252.GetBytes(taxCatsBitmask);
        if (byteIndex >= bytes.Length)
            return false;

        var bits = Convert.ToString(bytes[byteIndex], 2).PadLeft(8, '0');
        return bits[bitIndex + 1] == '1';
    }
}
