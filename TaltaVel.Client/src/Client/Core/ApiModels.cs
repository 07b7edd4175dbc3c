using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Client.Core;

/// <summary>A non-success answer of the TaltaVel server: its HTTP status and its message.</summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string message) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}

/// <summary>The signed-in account as the tokens describe it.</summary>
public sealed record ApiTokenUser(string ObjectId, string Upn, string DisplayName, string[] Roles, bool MfaEnabled);

/// <summary>An account session: a short-lived access token and the single-use refresh token.</summary>
public sealed record ApiAuthTokens(string AccessToken, DateTime AccessTokenExpiresAt, string RefreshToken, ApiTokenUser User);

/// <summary>A fresh two-factor secret, base32, and the otpauth:// URI an authenticator app scans.</summary>
public sealed record ApiMfaSetup(string Secret, string OtpAuthUri);

/// <summary>
/// A sign-in answer: tokens when done, otherwise a challenge token and the steps still required
/// ("ChangePassword", "EnrollMfa", "VerifyMfa"), the first being next; MfaSetup comes with "EnrollMfa".
/// </summary>
public sealed record ApiLoginResult(bool IsSuccess, ApiAuthTokens? Tokens, string? ChallengeToken, string[]? Required,
    ApiMfaSetup? MfaSetup);

/// <summary>An access token for a guest, issued under a name.</summary>
public sealed record ApiGuestToken(string AccessToken, DateTime ExpiresAt);

/// <summary>One page of a list.</summary>
public sealed record ApiPage<T>(List<T> Items, int Page, int PageSize, int Total);

public sealed record ApiDevice(Guid Id, long DeviceNumber, string DeviceNumberDisplay, string MachineName, string? Alias,
    string? GroupName, string? OsVersion, bool UnattendedEnabled, bool IsOnline, DateTime? LastSeenAt);

/// <summary>One remote session in the history.</summary>
public sealed record ApiSession(DateTime RequestedAt, DateTime? ConnectedAt, DateTime? EndedAt, string? DeviceAlias,
    string MachineName, long DeviceNumber, SessionMode Mode, string Status, ConnectionPath ConnectionPath, string? EndReason);

public sealed record ApiUser(Guid Id, string UserName, string DisplayName, string? Email, string[] Roles, bool IsEnabled,
    DateTime? LockedUntil, bool MustChangePassword, bool MfaEnabled, DateTime? LastLoginAt);

/// <summary>A new account and its one-time password.</summary>
public sealed record ApiCreatedUser(ApiUser User, string TemporaryPassword);

public sealed record ApiPasswordReset(string TemporaryPassword);
