using System.Net.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Host.Capture;

namespace TaltaVel.Viewer.Services;

/// <summary>Settings baked into the installed viewer.</summary>
public sealed class ViewerOptions
{
    public string ServerUrl { get; set; } = "https://localhost:7001/";
    public int DefaultKbps { get; set; } = 4000;
    public int DefaultMaxFps { get; set; } = 30;
    /// <summary>UNC root for file transfers, e.g. \\server\TaltaVel.</summary>
    public string? FileTransferRoot { get; set; }
}

/// <summary>Who is signed in, and the person's grants.</summary>
public sealed record SignedInUser(string DisplayName, string UserName, string ObjectId, string[] Roles, bool MfaEnabled)
{
    /// <summary>
    /// Role names match case-insensitively, so "admin" also grants admin.
    /// </summary>
    public bool IsAdmin => Roles.Contains("Admin", StringComparer.OrdinalIgnoreCase);
}

/// <summary>Result of a login attempt — either signed in or a challenge to complete.</summary>
public sealed record AuthStep(bool Completed, string? ChallengeToken, string? Required, ApiMfaSetup? MfaSetup);

/// <summary>
/// Signed-in state for the viewer, plus a guest fallback. Access tokens live in
/// memory; the refresh token is kept in the DPAPI store only when "remember me"
/// is on. When nobody is signed in, a guest token is requested under the saved
/// guest name instead.
/// </summary>
public sealed class AuthService
{
    private const string RefreshSecretName = "refresh-token";

    private readonly ViewerOptions _options;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<AuthService> _logger;
    private readonly DpapiSecretStore _secrets = new(Path.Combine(DataDirectory, "secrets"));
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private string? _accessToken;
    private DateTime _accessExpires;
    private string? _refreshToken;
    private bool _remember;

    // Guest identity: the name shown to a host on an attended session.
    private string? _guestName = LoadGuestName();
    private string? _guestToken;
    private DateTime _guestExpires;

    public AuthService(IOptions<ViewerOptions> options, IHttpClientFactory http, ILogger<AuthService> logger)
    {
        _options = options.Value;
        _http = http;
        _logger = logger;
    }

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaVel", "Viewer");

    public SignedInUser? User { get; private set; }
    public bool IsSignedIn => User is not null;

    /// <summary>The name a guest appears as on host prompts.</summary>
    public string? GuestName => _guestName;

    /// <summary>Who the host sees on an attended prompt — the signed-in identity if there is one.</summary>
    public string? EffectiveName => User?.DisplayName ?? _guestName;

    public event Action? Changed;

    private static string GuestNamePath => Path.Combine(DataDirectory, "guest-name.txt");

    private static string? LoadGuestName()
    {
        try
        {
            // A missing file or a blank file both yield no guest name, as does an IOException.
            var name = File.Exists(GuestNamePath) ? File.ReadAllText(GuestNamePath).Trim() : null;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Remember the guest name (DPAPI is not used — it is contact detail, not a
    /// credential). Changing it drops the cached guest token so the next
    /// connect requests one under the new name.
    /// </summary>
    public void SetGuestName(string name)
    {
        name = name.Trim();
        // Compared after trimming. An unchanged name keeps the cached guest token and raises no
        // Changed event.
        if (name == _guestName)
        {
            return;
        }
        _guestName = name;
        _guestToken = null;
        try
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(GuestNamePath, name);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not save the guest name");
        }
        Changed?.Invoke();
    }

    public async Task<AuthStep> LoginAsync(string userName, string password, bool remember)
    {
        // Set before the call because Store, reached on success, reads it. CompleteAsync reuses
        // whatever value the last LoginAsync set.
        _remember = remember;
        var result = await Anonymous().LoginAsync(userName.Trim(), password);
        return Handle(result);
    }

    public async Task<AuthStep> CompleteAsync(string challengeToken, string? newPassword, string? totpCode)
    {
        var result = await Anonymous().CompleteChallengeAsync(challengeToken, newPassword, totpCode);
        return Handle(result);
    }

    private AuthStep Handle(ApiLoginResult result)
    {
        if (result.IsSuccess)
        {
            Store(result.Tokens!);
            return new AuthStep(true, null, null, null);
        }
        // Only the first required challenge is reported; any others are not passed back.
        return new AuthStep(false, result.ChallengeToken, result.Required?.FirstOrDefault(), result.MfaSetup);
    }

    /// <summary>Use the saved session if there is one. Returns true when now signed in.</summary>
    public async Task<bool> TrySilentSignInAsync()
    {
        try
        {
            var bytes = await _secrets.LoadAsync(RefreshSecretName);
            if (bytes is null)
            {
                return false;
            }
            _refreshToken = System.Text.Encoding.UTF8.GetString(bytes);
            // Treated as remembered so that tokens from later refreshes keep overwriting the
            // stored one.
            _remember = true;
            return await GetAccessTokenAsync() is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Silent sign-in failed");
            return false;
        }
    }

    /// <summary>A valid access token, refreshed if needed — or a guest token when signed out.</summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        // A token with a minute or less left is treated as expired, so callers never get one that
        // may lapse mid-request.
        if (_accessToken is not null && _accessExpires > DateTime.UtcNow.AddMinutes(1))
        {
            return _accessToken;
        }
        await _refreshLock.WaitAsync();
        try
        {
            // Checked again under the lock: a caller that waited may find another has already
            // refreshed. Without this, the same refresh token would be sent twice.
            if (_accessToken is not null && _accessExpires > DateTime.UtcNow.AddMinutes(1))
            {
                return _accessToken;
            }
            // With no refresh token this returns a guest token, or null when no guest name is
            // saved.
            if (_refreshToken is null)
            {
                // Not signed in — quick-support guest session instead.
                return await GetGuestTokenAsync();
            }
            var tokens = await Anonymous().RefreshAsync(_refreshToken);
            Store(tokens);
            return _accessToken;
        }
        catch (ApiException ex) when (ex.Status is 400 or 401)
        {
            // Revoked or expired — drop it and ask for a fresh sign-in.
            _logger.LogInformation("Session expired; sign-in required");
            Clear();
            return null;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<string?> GetGuestTokenAsync()
    {
        // Guest tokens are reused only while more than five minutes remain.
        if (_guestToken is not null && _guestExpires > DateTime.UtcNow.AddMinutes(5))
        {
            return _guestToken;
        }
        if (string.IsNullOrWhiteSpace(_guestName))
        {
            return null;
        }
        var token = await Anonymous().GetGuestTokenAsync(_guestName);
        _guestToken = token.AccessToken;
        _guestExpires = token.ExpiresAt;
        return _guestToken;
    }

    public async Task SignOutAsync()
    {
        if (_refreshToken is not null)
        {
            try
            {
                // A failed logout call is only logged. Local state is cleared regardless.
                await Anonymous().LogoutAsync(_refreshToken);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Logout call failed");
            }
        }
        Clear();
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        var tokens = await Authenticated().ChangePasswordAsync(currentPassword, newPassword);
        Store(tokens);
    }

    public Task<ApiMfaSetup> BeginMfaSetupAsync() => Authenticated().BeginMfaSetupAsync();

    public async Task ConfirmMfaAsync(string code)
    {
        var tokens = await Authenticated().ConfirmMfaAsync(code);
        Store(tokens);
    }

    private void Store(ApiAuthTokens tokens)
    {
        // Signing in replaces any guest identity, so the cached guest token is dropped.
        _guestToken = null;
        _accessToken = tokens.AccessToken;
        _accessExpires = tokens.AccessTokenExpiresAt;
        _refreshToken = tokens.RefreshToken;
        User = new SignedInUser(tokens.User.DisplayName, tokens.User.Upn, tokens.User.ObjectId,
            tokens.User.Roles, tokens.User.MfaEnabled);
        if (_remember)
        {
            // Only a remembered session reaches the DPAPI store. Each Store call overwrites it
            // with the latest refresh token. The save is not awaited.
            _ = _secrets.SaveAsync(RefreshSecretName, System.Text.Encoding.UTF8.GetBytes(tokens.RefreshToken));
        }
        Changed?.Invoke();
    }

    private void Clear()
    {
        _accessToken = null;
        _guestToken = null;
        _refreshToken = null;
        User = null;
        // The stored refresh token is deleted too, so an expired or revoked session is not retried
        // at the next start.
        _secrets.Delete(RefreshSecretName);
        Changed?.Invoke();
    }

    private ServerApiClient Anonymous()
    {
        // A new client comes from the factory on every call, so BaseAddress is set each time.
        var http = _http.CreateClient("api");
        http.BaseAddress = new Uri(_options.ServerUrl);
        return new ServerApiClient(http);
    }

    private ServerApiClient Authenticated()
    {
        var client = Anonymous();
        // The token is fetched per request through this delegate, so expiry and refresh are
        // handled there. When signed out it can supply the guest token.
        client.UseToken(GetAccessTokenAsync);
        return client;
    }
}
