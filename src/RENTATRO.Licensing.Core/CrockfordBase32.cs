using System.Text;

namespace RENTATRO.Licensing.Core;

internal static class CrockfordBase32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        var result = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var value in data)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                result.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }

        if (bits > 0)
        {
            // A final partial group is padded with zeros on the right, so the byte 0xFF encodes as
            // "ZW".
            result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return result.ToString();
    }

    public static byte[] Decode(string text)
    {
        var result = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in Normalize(text))
        {
            var index = Alphabet.IndexOf(c);
            if (index < 0)
            {
                throw new FormatException("La licencia contiene caracteres no válidos.");
            }

            buffer = (buffer << 5) | index;
            bits += 5;
            // Leftover bits under eight are dropped, so "ZW" decodes back to the single byte 0xFF.
            // High bits shifted out of buffer are never read.
            if (bits >= 8)
            {
                bits -= 8;
                result.Add((byte)(buffer >> bits));
            }
        }

        return result.ToArray();
    }

    public static string Normalize(string value)
        => new string((value ?? string.Empty)
            .Where(c => !char.IsWhiteSpace(c) && c != '-')
            .Select(char.ToUpperInvariant)
            .Select(c => c switch { 'O' => '0', 'I' or 'L' => '1', _ => c })
            .ToArray());
}
