/*
 * Builds display codes made of a prefix and a zero-padded number, and recognises codes that
 * already have that form. NextSequentialCode reads the number out of each existing code with
 * TryReadNumber and returns the lowest positive number not yet taken. Gaps left by deleted numbers
 * are therefore filled again.
 */
using System.Globalization;

namespace PRIBEREN.Services
{
    /// <summary>
    /// Centraliza la generación de códigos secuenciales legibles (prefijo + número
    /// con ceros a la izquierda) que se muestran en la interfaz.
    /// </summary>
    public static class EntityCodeGenerator
    {
        public static string NextSequentialCode(string prefix, IEnumerable<string?> existingCodes, int width = 4)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);

            var used = existingCodes
                .Select(code => TryReadNumber(prefix, code))
                .Where(number => number.HasValue)
                .Select(number => number!.Value)
                .ToHashSet();

            // Counting starts at 1 and stops at the first free value: with EST-0001 and EST-0003
            // present, the result is EST-0002, not EST-0004.
            var next = 1;
            while (used.Contains(next))
            {
                next++;
            }

            // Width sets only the minimum number of digits: with width 4, 12 becomes 0012 and
            // 12345 stays 12345.
            return prefix + next.ToString("D" + width.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public static bool IsSequentialCode(string prefix, string? code)
        {
            return TryReadNumber(prefix, code).HasValue;
        }

        private static int? TryReadNumber(string prefix, string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return null;
            }

            var value = code.Trim();
            // The prefix match ignores case, so est-0007 counts as 7. The text after the prefix
            // must be all digits, so EST-12A or a bare EST- returns null.
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var suffix = value[prefix.Length..];
            return suffix.Length > 0 && suffix.All(char.IsDigit)
                ? int.Parse(suffix, CultureInfo.InvariantCulture)
                : null;
        }
    }
}
