using System.Linq;

namespace TaltaVel.Core.Security;

/// <summary>
/// Sprawdza wymogi haseł: długość i złożoność (co najmniej trzy rodzaje znaków).
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;

    public static bool IsAcceptable(string? password, out string? reason)
    {
        reason = null;

        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
        {
            reason = $"Password must be at least {MinLength} characters.";
            return false;
        }

        var score = 0;
        if (password.Any(char.IsUpper)) score++;
        if (password.Any(char.IsLower)) score++;
        if (password.Any(char.IsDigit)) score++;
        if (password.Any(static c => !char.IsLetterOrDigit(c))) score++;

        if (score < 3)
        {
            reason = "Use at least three of: upper-case, lower-case, digits, symbols.";
            return false;
        }

        return true;
    }
}
