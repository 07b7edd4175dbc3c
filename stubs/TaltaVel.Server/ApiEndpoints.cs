// Stand-in for the TaltaVel server, written for this project: the REST routes ServerApiClient calls.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using OtpNet;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Security;

namespace TaltaVel.Server;

public static partial class ApiEndpoints
{
    public const string AdminPolicy = "Admin";
    public const string StaffPolicy = "Staff";
    public const string AccountPolicy = "Account";
    public const string GuestRole = "Guest";

    // Sign-in steps, in the order they are asked for.
    private const string VerifyMfa = "VerifyMfa", ChangePassword = "ChangePassword", EnrollMfa = "EnrollMfa";

    public static void MapApi(this WebApplication app)
    {
        var auth = app.MapGroup("/api/auth");
        auth.MapPost("/login", Login);
        auth.MapPost("/challenge", Challenge);
        auth.MapPost("/refresh", (RefreshRequest body, ServerStore store, TokenService tokens) =>
            tokens.RedeemRefresh(body.RefreshToken ?? "") is { } id && store.Users.TryGetValue(id, out var user)
                && user.IsEnabled
                ? Results.Ok(tokens.IssueTokens(user))
                : Fail(401, "The session has ended. Sign in again."));
        auth.MapPost("/guest", Guest);
        auth.MapPost("/logout", (RefreshRequest body, TokenService tokens) =>
        {
            tokens.RevokeRefresh(body.RefreshToken ?? "");
            return Results.NoContent();
        });

        var account = app.MapGroup("/api/account").RequireAuthorization(AccountPolicy);
        account.MapPost("/password", ChangeOwnPassword);
        account.MapPost("/mfa/setup", (ClaimsPrincipal me, ServerStore store) =>
        {
            if (Me(me, store) is not { } user)
            {
                return Results.Forbid();
            }
            user.PendingMfaSecret = NewSecret();
            return Results.Ok(SetupFor(user, user.PendingMfaSecret));
        });
        account.MapPost("/mfa/confirm", (MfaConfirmRequest body, ClaimsPrincipal me, ServerStore store, TokenService tokens) =>
        {
            if (Me(me, store) is not { } user)
            {
                return Results.Forbid();
            }
            if (user.PendingMfaSecret is null || !CodeMatches(user.PendingMfaSecret, body.Code))
            {
                return Fail(400, "Wrong code. Check the time on your phone and try again.");
            }
            (user.MfaSecret, user.PendingMfaSecret) = (user.PendingMfaSecret, null);
            return Results.Ok(tokens.IssueTokens(user));
        });

        var staff = app.MapGroup("/api").RequireAuthorization(StaffPolicy);
        staff.MapGet("/devices", ListDevices);
        staff.MapGet("/sessions", ListSessions);

        var users = app.MapGroup("/api/users").RequireAuthorization(AdminPolicy);
        users.MapGet("/", (ServerStore store) =>
            store.Users.Values.OrderBy(u => u.UserName, StringComparer.OrdinalIgnoreCase).Select(UserView.Of).ToList());
        users.MapPost("/", CreateUser);
        users.MapPatch("/{id:guid}", UpdateUser);
        users.MapPost("/{id:guid}/reset-password", (Guid id, ServerStore store, TokenService tokens) =>
        {
            if (!store.Users.TryGetValue(id, out var user))
            {
                return NoSuchUser;
            }
            var password = TemporaryPassword();
            user.SetPassword(password, temporary: true);
            tokens.RevokeUser(id);
            return Results.Ok(new PasswordReset(password));
        });
        users.MapPost("/{id:guid}/reset-mfa", (Guid id, ServerStore store) =>
            store.Users.TryGetValue(id, out var user) ? Done(() => (user.MfaSecret, user.PendingMfaSecret) = (null, null))
                : NoSuchUser);
        users.MapPost("/{id:guid}/unlock", (Guid id, ServerStore store) =>
            store.Users.TryGetValue(id, out var user) ? Done(() => (user.LockedUntil, user.FailedLogins) = (null, 0))
                : NoSuchUser);
    }

    private static IResult Login(LoginRequest body, ServerStore store, TokenService tokens, IOptions<ServerOptions> o)
    {
        var options = o.Value;
        var user = store.FindUser(body.UserName?.Trim() ?? "");
        if (user is null)
        {
            return Fail(401, "Wrong user name or password.");
        }
        if (user.LockedUntil > DateTime.UtcNow)
        {
            return Fail(429, $"Too many failed sign-ins: the account is locked until {user.LockedUntil:u}.");
        }
        if (!user.CheckPassword(body.Password ?? ""))
        {
            if (++user.FailedLogins >= options.MaxFailedLogins)
            {
                user.LockedUntil = DateTime.UtcNow.AddMinutes(options.LockoutMinutes);
                user.FailedLogins = 0;
            }
            return Fail(401, "Wrong user name or password.");
        }
        user.FailedLogins = 0;
        return user.IsEnabled ? Next(user, false, null, tokens, options) : Fail(403, "This account is disabled.");
    }

    /// <summary>Takes the answer to the first required step, then says what comes next.</summary>
    private static IResult Challenge(ChallengeRequest body, ServerStore store, TokenService tokens,
        IOptions<ServerOptions> o)
    {
        var challenge = tokens.FindChallenge(body.ChallengeToken ?? "");
        if (challenge is null || !store.Users.TryGetValue(challenge.UserId, out var user) || !user.IsEnabled)
        {
            return Fail(401, "The sign-in has expired. Sign in again.");
        }
        var verified = challenge.MfaVerified;
        switch (Required(user, verified, o.Value).FirstOrDefault())
        {
            case VerifyMfa when !CodeMatches(user.MfaSecret!, body.TotpCode):
            case EnrollMfa when challenge.EnrollSecret is null || !CodeMatches(challenge.EnrollSecret, body.TotpCode):
                return Fail(401, "Wrong code. Check the time on your phone and try again.");
            case VerifyMfa:
                verified = true;
                break;
            case EnrollMfa:
                user.MfaSecret = challenge.EnrollSecret;
                verified = true;
                break;
            case ChangePassword:
                if (!PasswordPolicy.IsAcceptable(body.NewPassword, out var reason))
                {
                    return Fail(400, reason!);
                }
                user.SetPassword(body.NewPassword!, temporary: false);
                break;
        }
        tokens.RemoveChallenge(body.ChallengeToken!);
        return Next(user, verified, challenge.EnrollSecret, tokens, o.Value);
    }

    private static List<string> Required(UserRecord user, bool mfaVerified, ServerOptions options)
    {
        var steps = new List<string>();
        if (user.MfaEnabled && !mfaVerified)
        {
            steps.Add(VerifyMfa);
        }
        if (user.MustChangePassword)
        {
            steps.Add(ChangePassword);
        }
        if (options.RequireMfa && !user.MfaEnabled)
        {
            steps.Add(EnrollMfa);
        }
        return steps;
    }

    /// <summary>Tokens when no step is left; else a new challenge token and the steps still due.</summary>
    private static IResult Next(UserRecord user, bool mfaVerified, string? enrollSecret, TokenService tokens,
        ServerOptions options)
    {
        var required = Required(user, mfaVerified, options);
        if (required.Count == 0)
        {
            user.LastLoginAt = DateTime.UtcNow;
            return Results.Ok(new LoginResult(true, tokens.IssueTokens(user), null, null, null));
        }
        MfaSetup? setup = null;
        if (required[0] == EnrollMfa)
        {
            enrollSecret ??= NewSecret();
            setup = SetupFor(user, enrollSecret);
        }
        var token = tokens.IssueChallenge(new LoginChallenge
        {
            UserId = user.Id,
            ExpiresAt = DateTime.UtcNow.AddMinutes(options.ChallengeMinutes),
            MfaVerified = mfaVerified,
            EnrollSecret = enrollSecret,
        });
        return Results.Ok(new LoginResult(false, null, token, [.. required], setup));
    }

    private static IResult Guest(GuestRequest body, TokenService tokens, IOptions<ServerOptions> o)
    {
        var name = body.Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 64)
        {
            return Fail(400, "Enter a name of at most 64 characters.");
        }
        var expires = DateTime.UtcNow.AddMinutes(o.Value.GuestTokenMinutes);
        var token = tokens.IssueAccess(new AccessGrant(Guid.NewGuid(), name, "guest:" + name, [GuestRole], expires));
        return Results.Ok(new GuestToken(token, expires));
    }

    private static IResult ChangeOwnPassword(ChangePasswordRequest body, ClaimsPrincipal me, ServerStore store,
        TokenService tokens)
    {
        if (Me(me, store) is not { } user)
        {
            return Results.Forbid();
        }
        if (!user.CheckPassword(body.CurrentPassword ?? ""))
        {
            return Fail(400, "The current password is wrong.");
        }
        if (!PasswordPolicy.IsAcceptable(body.NewPassword, out var reason))
        {
            return Fail(400, reason!);
        }
        user.SetPassword(body.NewPassword!, temporary: false);
        // Other sessions of the account end with the old password.
        tokens.RevokeUser(user.Id);
        return Results.Ok(tokens.IssueTokens(user));
    }

    private static PageView<DeviceView> ListDevices(ServerStore store, int page = 1, int pageSize = 50)
    {
        var devices = store.Devices.Values
            .OrderBy(d => d.Alias ?? d.MachineName, StringComparer.OrdinalIgnoreCase)
            .Select(d => new DeviceView(d.Id, d.DeviceNumber, DeviceNumber.Format(d.DeviceNumber), d.MachineName, d.Alias,
                d.GroupName, d.OsVersion, d.UnattendedEnabled, d.IsOnline, d.LastSeenAt));
        return PageOf(devices, page, pageSize);
    }

    /// <summary>Session history, newest first.</summary>
    private static PageView<SessionView> ListSessions(ServerStore store, int page = 1, int pageSize = 50)
    {
        var sessions = store.Sessions.Values
            .OrderByDescending(s => s.RequestedAt)
            .Select(s => (Session: s, Device: store.Devices.GetValueOrDefault(s.DeviceId)))
            .Select(x => new SessionView(x.Session.RequestedAt, x.Session.ConnectedAt, x.Session.EndedAt,
                x.Device?.Alias, x.Device?.MachineName ?? "", x.Device?.DeviceNumber ?? 0, x.Session.Mode,
                x.Session.Status, x.Session.ConnectionPath, x.Session.EndReason));
        return PageOf(sessions, page, pageSize);
    }

    private static PageView<T> PageOf<T>(IEnumerable<T> all, int page, int pageSize)
    {
        var list = all.ToList();
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 1, 500);
        return new PageView<T>(list.Skip((page - 1) * pageSize).Take(pageSize).ToList(), page, pageSize, list.Count);
    }

    private static IResult CreateUser(CreateUserRequest body, ServerStore store)
    {
        var userName = body.UserName?.Trim() ?? "";
        if (!UserNamePattern().IsMatch(userName))
        {
            return Fail(400, "A user name has letters, digits and . _ - @ only.");
        }
        if (!TryRoles(body.Roles ?? [], out var roles, out var error))
        {
            return error;
        }
        var user = new UserRecord
        {
            UserName = userName,
            DisplayName = string.IsNullOrWhiteSpace(body.DisplayName) ? userName : body.DisplayName.Trim(),
            Email = string.IsNullOrWhiteSpace(body.Email) ? null : body.Email.Trim(),
            Roles = roles,
        };
        var password = TemporaryPassword();
        user.SetPassword(password, temporary: true);
        lock (store)
        {
            if (store.FindUser(userName) is not null)
            {
                return Fail(409, $"The user name {userName} is taken.");
            }
            store.Users[user.Id] = user;
        }
        return Results.Ok(new CreatedUser(UserView.Of(user), password));
    }

    /// <summary>Changes what the request names; new roles or disabling end the user's sessions.</summary>
    private static IResult UpdateUser(Guid id, UpdateUserRequest body, ServerStore store, TokenService tokens)
    {
        if (!store.Users.TryGetValue(id, out var user))
        {
            return NoSuchUser;
        }
        string[]? roles = null;
        if (body.Roles is not null && !TryRoles(body.Roles, out roles, out var error))
        {
            return error;
        }
        if (!string.IsNullOrWhiteSpace(body.DisplayName))
        {
            user.DisplayName = body.DisplayName.Trim();
        }
        if (body.Email is not null)
        {
            user.Email = string.IsNullOrWhiteSpace(body.Email) ? null : body.Email.Trim();
        }
        if ((roles is not null && !roles.SequenceEqual(user.Roles)) || body.IsEnabled == false)
        {
            tokens.RevokeUser(id);
        }
        user.Roles = roles ?? user.Roles;
        user.IsEnabled = body.IsEnabled ?? user.IsEnabled;
        return Results.NoContent();
    }

    /// <summary>The roles in their canonical spelling; an unknown one is refused.</summary>
    private static bool TryRoles(string[] requested, out string[] roles, out IResult error)
    {
        roles = ServerStore.Roles.Where(r => requested.Contains(r, StringComparer.OrdinalIgnoreCase)).ToArray();
        var unknown = requested.FirstOrDefault(r => !ServerStore.Roles.Contains(r, StringComparer.OrdinalIgnoreCase));
        error = Fail(400, $"Unknown role {unknown}.");
        return unknown is null;
    }

    private static UserRecord? Me(ClaimsPrincipal me, ServerStore store) =>
        Guid.TryParse(me.FindFirstValue(ClaimTypes.NameIdentifier), out var id) && store.Users.TryGetValue(id, out var user)
            ? user : null;

    private static string NewSecret() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));

    private static MfaSetup SetupFor(UserRecord user, string secret) => new(secret,
        $"otpauth://totp/TaltaVel:{Uri.EscapeDataString(user.UserName)}?secret={secret}&issuer=TaltaVel");

    /// <summary>RFC 6238: HMAC-SHA1, 30-second steps, 6 digits, one step of clock drift either way.</summary>
    private static bool CodeMatches(string secret, string? code) =>
        code is not null && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Replace(" ", ""), out _, new VerificationWindow(1, 1));

    /// <summary>A one-time password like "KXMR-vbgt-4827": upper, lower, digits and a symbol.</summary>
    private static string TemporaryPassword() =>
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 4) + "-" +
        RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyz", 4) + "-" +
        RandomNumberGenerator.GetString("23456789", 4);

    private static IResult Done(Action change)
    {
        change();
        return Results.NoContent();
    }

    private static IResult NoSuchUser => Fail(404, "No such user.");

    internal static IResult Fail(int status, string error) => Results.Json(new { error }, statusCode: status);

    [GeneratedRegex("^[A-Za-z0-9._@-]+$")]
    private static partial Regex UserNamePattern();
}
