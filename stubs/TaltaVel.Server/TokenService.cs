// Stand-in for the TaltaVel server, written for this project: opaque random tokens kept in memory.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace TaltaVel.Server;

/// <summary>Who an access token speaks for: a user, a guest, or whatever else the hub lets in.</summary>
public sealed record AccessGrant(Guid SubjectId, string Name, string Upn, string[] Roles, DateTime ExpiresAt);

/// <summary>A sign-in under way: the password was right, further steps are due.</summary>
public sealed class LoginChallenge
{
    public required Guid UserId { get; init; }
    public required DateTime ExpiresAt { get; init; }
    public bool MfaVerified { get; init; }
    /// <summary>The secret shown with "EnrollMfa".</summary>
    public string? EnrollSecret { get; init; }
}

/// <summary>
/// Access tokens (expire), refresh tokens (single use: redeeming removes them, so a reused one is
/// unknown) and sign-in challenge tokens.
/// </summary>
public sealed class TokenService(IOptions<ServerOptions> options)
{
    private readonly ServerOptions _options = options.Value;
    private readonly ConcurrentDictionary<string, AccessGrant> _access = new();
    private readonly ConcurrentDictionary<string, (Guid UserId, DateTime ExpiresAt)> _refresh = new();
    private readonly ConcurrentDictionary<string, LoginChallenge> _challenges = new();

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public string IssueAccess(AccessGrant grant)
    {
        var token = NewToken();
        _access[token] = grant;
        return token;
    }

    /// <summary>The grant of a live access token, else null.</summary>
    public AccessGrant? FindAccess(string token) =>
        _access.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTime.UtcNow ? grant : null;

    /// <summary>A fresh access and refresh token for a signed-in user.</summary>
    public AuthTokens IssueTokens(UserRecord user)
    {
        var expires = DateTime.UtcNow.AddMinutes(_options.AccessTokenMinutes);
        var access = IssueAccess(new AccessGrant(user.Id, user.DisplayName, user.UserName, user.Roles, expires));
        var refresh = NewToken();
        _refresh[refresh] = (user.Id, DateTime.UtcNow.AddDays(_options.RefreshTokenDays));
        return new AuthTokens(access, expires, refresh,
            new TokenUser(user.Id.ToString(), user.UserName, user.DisplayName, user.Roles, user.MfaEnabled));
    }

    /// <summary>Uses up a refresh token: the user it was issued to, or null when unknown, used or expired.</summary>
    public Guid? RedeemRefresh(string token) =>
        _refresh.TryRemove(token, out var entry) && entry.ExpiresAt > DateTime.UtcNow ? entry.UserId : null;

    public void RevokeRefresh(string token) => _refresh.TryRemove(token, out _);

    /// <summary>Ends every session of a user: all their access and refresh tokens.</summary>
    public void RevokeUser(Guid userId)
    {
        foreach (var (token, grant) in _access)
        {
            if (grant.SubjectId == userId)
            {
                _access.TryRemove(token, out _);
            }
        }
        foreach (var (token, entry) in _refresh)
        {
            if (entry.UserId == userId)
            {
                _refresh.TryRemove(token, out _);
            }
        }
    }

    public string IssueChallenge(LoginChallenge challenge)
    {
        var token = NewToken();
        _challenges[token] = challenge;
        return token;
    }

    public LoginChallenge? FindChallenge(string token) =>
        _challenges.TryGetValue(token, out var challenge) && challenge.ExpiresAt > DateTime.UtcNow ? challenge : null;

    public void RemoveChallenge(string token) => _challenges.TryRemove(token, out _);
}
