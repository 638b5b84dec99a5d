/*
 * Converts bytes to and from unpadded URL-safe Base64. Decode restores the '=' padding, so "QQ"
 * becomes "QQ==" before decoding.
 */
namespace RENTATRO.Licensing.Core;

internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string value)
    {
        var text = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}
