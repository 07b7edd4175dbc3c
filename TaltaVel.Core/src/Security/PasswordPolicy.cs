/*
 * Accepts a password only when it has at least MinLength characters and covers three of four
 * character classes. The first rule it breaks is reported through reason.
 */
namespace TaltaVel.Core.Security;

/// <summary>
/// Password strength rule: a minimum length and at least three character classes.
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

        var classes = 0;
        if (password.Any(char.IsUpper)) classes++;
        if (password.Any(char.IsLower)) classes++;
        if (password.Any(char.IsDigit)) classes++;
        // Anything that is neither a letter nor a digit, spaces included, counts as a symbol. For
        // example, "correct horse 42" has lower-case letters, digits and spaces, so it passes.
        if (password.Any(c => !char.IsLetterOrDigit(c))) classes++;
        if (classes < 3)
        {
            reason = "Use at least three of: upper-case, lower-case, digits, symbols.";
            return false;
        }

        return true;
    }
}
