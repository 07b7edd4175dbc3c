/*
 * Each test starts and disposes its own server through ServerFixture, passing arguments such as
 * "--Server:RequireMfa=true" to override its settings for that run. Sign-in state that outlives
 * one AuthService (the remembered refresh token and the guest name) is saved under
 * AuthService.DataDirectory, so a second NewAuth() reads what the first one wrote. The helpers
 * create a technician as the admin, walk that user through the forced password change, and turn a
 * failed API call into its HTTP status.
 */
using System.Text;
using OtpNet;
using TaltaVel.Client.Core;
using TaltaVel.Viewer.Services;

namespace TaltaVel.Tests;

// Viewer sign-in, account and user administration through AuthService and ServerApiClient
// against the server stand-in.
[Collection(DataDirectoryCollection.Name)]
public class AuthTests
{
    /// <summary>The current code as authenticator apps show it, "123 456".</summary>
    private static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp().Insert(3, " ");

    /// <summary>
    /// Assert.ThrowsAsync requires exactly ApiException, not a subclass, and fails the test when
    /// the call succeeds; the result is the status that exception carries, e.g. 403.
    /// </summary>
    private static async Task<int> StatusOf(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Status;

    /// <summary>
    /// Passing the admin AuthService's GetAccessTokenAsync as a method group lets the client ask
    /// for a token on every request. The returned ApiCreatedUser holds the temporary password the
    /// server generated.
    /// </summary>
    private static async Task<(ServerApiClient Admin, ApiCreatedUser User)> CreateTechnicianAsync(ServerFixture server)
    {
        var admin = server.Api((await server.SignInAdminAsync()).GetAccessTokenAsync);
        return (admin, await admin.CreateUserAsync("tess", "Tess", null, ["Technician"]));
    }

    /// <summary>
    /// A created or reset user has a temporary password, so the first step is always
    /// ChangePassword. The default new password is the one ResetPasswordAndTwoFactor signs in with
    /// later.
    /// </summary>
    private static async Task<AuthService> SignInAsync(ServerFixture server, string temporary, string password = "Tess-Own-Pass-1")
    {
        var auth = server.NewAuth();
        var step = await auth.LoginAsync("tess", temporary, false);
        Assert.Equal("ChangePassword", step.Required);
        Assert.True((await auth.CompleteAsync(step.ChallengeToken!, password, null)).Completed);
        return auth;
    }

    [Fact]
    public async Task SignInTakesEachRequiredStep()
    {
        // With RequireMfa on, the seeded admin has to take three steps in order: change the
        // temporary password, enroll two-factor, then confirm with a code.
        await using var server = await ServerFixture.StartAsync("--Server:RequireMfa=true");
        var auth = server.NewAuth();
        var step = await auth.LoginAsync("admin", ServerFixture.AdminPassword, false);
        Assert.Equal("ChangePassword", step.Required);
        step = await auth.CompleteAsync(step.ChallengeToken!, ServerFixture.AdminNewPassword, null);
        Assert.Equal("EnrollMfa", step.Required);
        // The secret comes back with the EnrollMfa step, and the same secret yields the code for
        // the later VerifyMfa step.
        var secret = step.MfaSetup!.Secret;
        Assert.StartsWith("otpauth://totp/", step.MfaSetup.OtpAuthUri);
        Assert.True((await auth.CompleteAsync(step.ChallengeToken!, null, Code(secret))).Completed);
        Assert.True(auth.User is { IsAdmin: true, MfaEnabled: true });

        await auth.SignOutAsync();
        step = await auth.LoginAsync("admin", ServerFixture.AdminNewPassword, false);
        Assert.Equal("VerifyMfa", step.Required);
        Assert.True((await auth.CompleteAsync(step.ChallengeToken!, null, Code(secret))).Completed);
        Assert.Equal("admin", auth.User!.UserName);
    }

    [Fact]
    public async Task RememberedSessionSignsInSilently()
    {
        await using var server = await ServerFixture.StartAsync();
        // remember: true stores the refresh token under the shared data directory, and the new
        // AuthService's silent sign-in redeems it.
        await server.SignInAdminAsync(remember: true);
        var next = server.NewAuth();
        Assert.True(await next.TrySilentSignInAsync());
        Assert.Equal("Administrator", next.User!.DisplayName);
    }

    [Fact]
    public async Task ReusedRefreshTokenAnswers401AndSignsOut()
    {
        // Access tokens of 30 s are inside AuthService's one-minute margin: every token request refreshes.
        await using var server = await ServerFixture.StartAsync("--Server:AccessTokenMinutes=0.5");
        // Trace: first holds refresh token R1. The silent sign-in redeems R1, and the server
        // removes it on use. When first then needs a token it refreshes with R1, gets 401, returns
        // null and signs out. The last assertion checks that no remembered session is left to
        // resume.
        var first = await server.SignInAdminAsync(remember: true);
        Assert.True(await server.NewAuth().TrySilentSignInAsync()); // rotates the refresh token first holds
        Assert.Null(await first.GetAccessTokenAsync());
        Assert.False(first.IsSignedIn);
        Assert.False(await server.NewAuth().TrySilentSignInAsync());
    }

    [Fact]
    public async Task GuestGetsALimitedTokenUnderTheSavedName()
    {
        await using var server = await ServerFixture.StartAsync();
        // The name is saved by one instance and read back trimmed by another, e.g. " Dana "
        // becomes "Dana".
        server.NewAuth().SetGuestName(" Dana ");
        var auth = server.NewAuth();
        Assert.Equal("Dana", auth.GuestName);
        var token = await auth.GetAccessTokenAsync();
        Assert.False(auth.IsSignedIn);
        // The guest token is accepted by the server (hence 403 and not 401) but gives no access to
        // the device list.
        Assert.Equal(403, await StatusOf(() => server.Api(() => Task.FromResult(token)).ListDevicesAsync()));
    }

    [Fact]
    public async Task SignOutRevokesTheRememberedSession()
    {
        await using var server = await ServerFixture.StartAsync();
        var auth = await server.SignInAdminAsync(remember: true);
        var secrets = new DpapiSecretStore(Path.Combine(AuthService.DataDirectory, "secrets"));
        // The stored token is read before sign-out. Its 401 afterwards shows that the server
        // revoked it, not only that the local copy was deleted.
        var refresh = Encoding.UTF8.GetString((await secrets.LoadAsync("refresh-token"))!);
        await auth.SignOutAsync();
        Assert.False(auth.IsSignedIn);
        Assert.Null(await secrets.LoadAsync("refresh-token"));
        Assert.Equal(401, await StatusOf(() => server.Api().RefreshAsync(refresh)));
    }

    [Fact]
    public async Task ChangePasswordNeedsTheCurrentOne()
    {
        await using var server = await ServerFixture.StartAsync();
        var auth = await server.SignInAdminAsync();
        // A wrong current password gives 400, so the caller stays signed in and can retry at once.
        Assert.Equal(400, await StatusOf(() => auth.ChangePasswordAsync("wrong", "Another-Pass-33")));
        await auth.ChangePasswordAsync(ServerFixture.AdminNewPassword, "Another-Pass-33");
        // The new password is not temporary, so this sign-in completes without a ChangePassword
        // step.
        Assert.True((await server.NewAuth().LoginAsync("admin", "Another-Pass-33", false)).Completed);
    }

    [Fact]
    public async Task TwoFactorSetupIsAskedForAtTheNextSignIn()
    {
        await using var server = await ServerFixture.StartAsync();
        var auth = await server.SignInAdminAsync();
        // BeginMfaSetupAsync hands out a secret that only takes effect once a code computed from
        // it is confirmed.
        await auth.ConfirmMfaAsync(Code((await auth.BeginMfaSetupAsync()).Secret));
        Assert.True(auth.User!.MfaEnabled);
        Assert.Equal("VerifyMfa", (await server.NewAuth().LoginAsync("admin", ServerFixture.AdminNewPassword, false)).Required);
    }

    [Fact]
    public async Task CreatedUserChangesTheTemporaryPasswordAndIsNoAdmin()
    {
        await using var server = await ServerFixture.StartAsync();
        var (_, created) = await CreateTechnicianAsync(server);
        var tech = await SignInAsync(server, created.TemporaryPassword);
        Assert.Equal(["Technician"], tech.User!.Roles);
        // The technician can sign in but is refused the user list, which needs the admin role.
        Assert.Equal(403, await StatusOf(() => server.Api(tech.GetAccessTokenAsync).ListUsersAsync()));
    }

    [Fact]
    public async Task UpdateChangesRolesAndDisables()
    {
        await using var server = await ServerFixture.StartAsync();
        var (admin, created) = await CreateTechnicianAsync(server);
        await admin.UpdateUserAsync(created.User.Id, "Tess Two", "tess@example.org", ["Auditor"], null);
        // Nulls leave a field unchanged: the name and email from the first update survive this
        // call, which only disables the user. Roles are replaced rather than merged, leaving only
        // Auditor.
        await admin.UpdateUserAsync(created.User.Id, null, null, null, false);
        var user = (await admin.ListUsersAsync()).Single(u => u.UserName == "tess");
        Assert.Equal(("Tess Two", "tess@example.org", false), (user.DisplayName, user.Email, user.IsEnabled));
        Assert.Equal(["Auditor"], user.Roles);
    }

    [Fact]
    public async Task ResetPasswordAndTwoFactor()
    {
        await using var server = await ServerFixture.StartAsync();
        var (admin, created) = await CreateTechnicianAsync(server);
        var tech = await SignInAsync(server, created.TemporaryPassword);
        await tech.ConfirmMfaAsync(Code((await tech.BeginMfaSetupAsync()).Secret));
        await admin.ResetUserMfaAsync(created.User.Id);
        // After the admin resets two-factor, the user's own password signs in directly, with no
        // VerifyMfa step.
        Assert.True((await server.NewAuth().LoginAsync("tess", "Tess-Own-Pass-1", false)).Completed);

        var reset = await admin.ResetUserPasswordAsync(created.User.Id);
        // A reset password is temporary again, so the helper's ChangePassword step is required
        // once more.
        await SignInAsync(server, reset.TemporaryPassword, "Tess-Third-Pass-3");
    }

    [Fact]
    public async Task FailedPasswordsLockUntilTheAdminUnlocks()
    {
        await using var server = await ServerFixture.StartAsync();
        var (admin, created) = await CreateTechnicianAsync(server);
        // Five failures match the server's default MaxFailedLogins, so the fifth one locks the
        // account. Each wrong attempt throws.
        for (var i = 0; i < 5; i++)
        {
            await Assert.ThrowsAsync<ApiException>(() => server.NewAuth().LoginAsync("tess", "wrong", false));
        }
        // The default lockout lasts one minute, so the lock is still in force here. Unlocking lets
        // the unchanged temporary password sign in at once.
        Assert.True((await admin.ListUsersAsync()).Single(u => u.UserName == "tess").LockedUntil > DateTime.UtcNow);
        await admin.UnlockUserAsync(created.User.Id);
        await SignInAsync(server, created.TemporaryPassword);
    }
}
