// Stand-in for the TaltaVel server, written for this project: the JSON shapes of its REST API
// (TaltaVel.Client.Core.ServerApiClient reads and sends the same ones).
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Server;

public sealed record TokenUser(string ObjectId, string Upn, string DisplayName, string[] Roles, bool MfaEnabled);
public sealed record AuthTokens(string AccessToken, DateTime AccessTokenExpiresAt, string RefreshToken, TokenUser User);
public sealed record MfaSetup(string Secret, string OtpAuthUri);
public sealed record LoginResult(bool IsSuccess, AuthTokens? Tokens, string? ChallengeToken, string[]? Required,
    MfaSetup? MfaSetup);
public sealed record GuestToken(string AccessToken, DateTime ExpiresAt);
public sealed record PageView<T>(List<T> Items, int Page, int PageSize, int Total);

public sealed record DeviceView(Guid Id, long DeviceNumber, string DeviceNumberDisplay, string MachineName,
    string? Alias, string? GroupName, string? OsVersion, bool UnattendedEnabled, bool IsOnline, DateTime? LastSeenAt);
public sealed record SessionView(DateTime RequestedAt, DateTime? ConnectedAt, DateTime? EndedAt, string? DeviceAlias,
    string MachineName, long DeviceNumber, SessionMode Mode, string Status, ConnectionPath ConnectionPath,
    string? EndReason);
public sealed record UserView(Guid Id, string UserName, string DisplayName, string? Email, string[] Roles,
    bool IsEnabled, DateTime? LockedUntil, bool MustChangePassword, bool MfaEnabled, DateTime? LastLoginAt)
{
    public static UserView Of(UserRecord u) => new(u.Id, u.UserName, u.DisplayName, u.Email, u.Roles, u.IsEnabled,
        u.LockedUntil, u.MustChangePassword, u.MfaEnabled, u.LastLoginAt);
}
public sealed record CreatedUser(UserView User, string TemporaryPassword);
public sealed record PasswordReset(string TemporaryPassword);

public sealed record LoginRequest(string? UserName, string? Password);
public sealed record ChallengeRequest(string? ChallengeToken, string? NewPassword, string? TotpCode);
public sealed record RefreshRequest(string? RefreshToken);
public sealed record GuestRequest(string? Name);
public sealed record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);
public sealed record MfaConfirmRequest(string? Code);
public sealed record CreateUserRequest(string? UserName, string? DisplayName, string? Email, string[]? Roles);
public sealed record UpdateUserRequest(string? DisplayName, string? Email, string[]? Roles, bool? IsEnabled);
