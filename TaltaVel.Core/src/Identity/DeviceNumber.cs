using System.Globalization;
using System.Security.Cryptography;

namespace TaltaVel.Core.Identity;

/// <summary>9-digit canonical identity. Displayed in 3-digit groups for clarity; the grouping is
/// never stored, only the raw number.</summary>
public static class DeviceNumber
{
    public const long Min = 100_000_000;
    public const long Max = 999_999_999;

    public static bool IsValid(long value) => value is >= Min and <= Max;

    /// <summary>Returns "349 812 704". Rejects anything outside the 9-digit range rather than
    /// silently truncating.</summary>
    public static string Format(long value)
    {
        if (!IsValid(value)) throw new ArgumentOutOfRangeException(nameof(value), "Device number must have 9 digits.");
        var raw = value.ToString(CultureInfo.InvariantCulture);
        return $"{raw[..3]} {raw[3..6]} {raw[6..]}";
    }

    /// <summary>Accepts "349812704", "349 812 704", "349-812-704", "349.812.704" — common input forms.</summary>
    public static bool TryParse(string? text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        Span<char> digits = stackalloc char[16];
        var count = 0;
        foreach (var ch in text)
        {
            if (char.IsDigit(ch))
            {
                if (count >= 9) return false;
                digits[count++] = ch;
            }
            else if (ch is not (' ' or '-' or '.'))
            {
                return false;
            }
        }
        if (count != 9 || !long.TryParse(digits[..count], NumberStyles.None, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        return IsValid(value);
    }

    /// <summary>Cryptographically random 9-digit candidate (never sequential). The caller is
    /// responsible for confirming it against the signaling server's uniqueness check before
    /// accepting — this class has no network dependency.</summary>
    public static long GenerateCandidate() => RandomNumberGenerator.GetInt32((int)(Max - Min + 1)) + Min;
}
