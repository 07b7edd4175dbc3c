using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Host.Capture;

namespace TaltaVel.Viewer.Services;

public sealed class ViewerOptions
{
    /// <summary>Server base address, including scheme and trailing slash.</summary>
    public string ServerUrl { get; set; } = "https://localhost:7001/";

    /// <summary>Default transfer parameters.</summary>
    public int DefaultKbps { get; set; } = 4000;
    public int DefaultMaxFps { get; set; } = 30;

    public string? FileTransferRoot { get; set; }
}

/// <summary>The signed-in user's identity, taken from the issued tokens.</summary>
public sealed record SignedInUser(
    string DisplayName, string UserName, string ObjectId, string[] Roles, bool MfaEnabled)
{
    public bool IsAdmin => Roles.Contains("Admin", StringComparer.OrdinalIgnoreCase);
}

/// <summary>What a login attempt needs next; mirrors the API's two-step sign-in.</summary>
public sealed record AuthStep(
    bool Completed,
    string? ChallengeToken = null,
    string? Required = null,
    ApiMfaSetup? MfaSetup = null);

/// <summary>
/// Holds the viewer's session: sign-in, the rotating refresh token (remembered through
/// DPAPI across launches), and guest access.
///
/// When nobody is signed in the viewer is a guest: a guest token is requested under the
/// current guest name.
/// </summary>
public sealed class AuthService
{
    private const string RefreshSecretName = "refresh-token";
    private readonly ViewerOptions _options;
    private readonly IHttpClientFactory _http;
    private readonly DpapiSecretStore _secrets = new(
        Path.Combine(DataDirectory, "secrets"));
    private readonly ILogger<AuthService> _logger;

    // The refresh token is single-use and rotates on every refresh. A second caller
    // refreshing concurrently would burn the token and get revoked, so all refreshes
    // funnel through one gate and everyone shares the result.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private string? _accessToken;
    private DateTime _accessExpires;
    private string? _refreshToken;
    private bool _remember;

    /// <summary>
    /// Guest name, remembered across launches. Without one no guest token is requested.
    /// </summary>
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
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaVel", "Viewer");

    public SignedInUser? User { get; private set; }
    public bool IsSignedIn => User is not null;

    /// <summary>Raised whenever the signed-in identity changes, so views can re-render.</summary>
    public event Action? Changed;

    private static string GuestNamePath => Path.Combine(DataDirectory, "guest-name.txt");

    private static string? LoadGuestName()
    {
        try
        {
            var saved = File.Exists(GuestNamePath) ? File.ReadAllText(GuestNamePath).Trim() : null;
            return string.IsNullOrWhiteSpace(saved) ? null : saved;
        }
        catch (IOException) { return null; }
    }

    /// <summary>What a guest is known as. Shown before signing in and when signed out.</summary>
    public string? GuestName => _guestName;

    /// <summary>The name currently in effect - the account identity takes precedence.</summary>
    public string? EffectiveName => User?.DisplayName ?? _guestName;

    /// <summary>
    /// Changes the guest name and saves it. Any cached guest token is dropped because it
    /// was issued for the previous name.
    /// </summary>
    public void SetGuestName(string name)
    {
        name = name.Trim();
        if (name == _guestName)
            return;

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
            return new AuthStep(Completed: true);
        }

        return new AuthStep(
            Completed: false,
            ChallengeToken: result.ChallengeToken,
            Required: result.Required?.FirstOrDefault(),
            MfaSetup: result.MfaSetup);
    }

    /// <summary>
    /// Restores the previous session from the remembered refresh token. Returns false
    /// when there is nothing to restore or the refresh token is no longer valid, in
    /// which case the caller falls back to guest access.
    /// </summary>
    public async Task<bool> TrySilentSignInAsync()
    {
        try
        {
            var stored = await _secrets.LoadAsync(RefreshSecretName);
            if (stored is null)
                return false;

            _refreshToken = System.Text.Encoding.UTF8.GetString(stored);
            _remember = true;
            return await GetAccessTokenAsync() is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Silent sign-in failed");
            return false;
        }
    }

    /// <summary>
    /// Returns a bearer token, preferring an account session and falling back to a
    /// guest token. Null when neither is obtainable.
    /// Shaped to be handed directly to the connection as its token supplier.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        if (_accessToken is not null && _accessExpires > DateTime.UtcNow.AddMinutes(1))
            return _accessToken;

        await _refreshLock.WaitAsync();
        try
        {
            // Another caller may have refreshed while this one waited for the lock.
            if (_accessToken is not null && _accessExpires > DateTime.UtcNow.AddMinutes(1))
                return _accessToken;

            if (_refreshToken is null)
                return await GetGuestTokenAsync();

            var tokens = await Anonymous().RefreshAsync(_refreshToken);
            Store(tokens);
            return _accessToken;
        }
        catch (ApiException ex) when (ex.Status is 400 or 401)
        {
            // The refresh token is gone: revoked, or used elsewhere after rotation.
            // Sign out rather than carrying on with a session that can never work.
            _logger.LogInformation("Session expired; sign-in required");
            Clear();
            return null;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Gets a guest token under the current guest name. Null when no name is set.
    /// </summary>
    private async Task<string?> GetGuestTokenAsync()
    {
        if (_guestToken is not null && _guestExpires > DateTime.UtcNow.AddMinutes(5))
            return _guestToken;

        if (string.IsNullOrWhiteSpace(_guestName))
            return null;

        var response = await Anonymous().GetGuestTokenAsync(_guestName);
        _guestToken = response.AccessToken;
        _guestExpires = response.ExpiresAt;
        return _guestToken;
    }

    public async Task SignOutAsync()
    {
        if (_refreshToken is not null)
        {
            try { await Anonymous().LogoutAsync(_refreshToken); }
            catch (Exception ex) { _logger.LogDebug(ex, "Logout call failed"); }
        }
        Clear();
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        var result = await Authenticated().ChangePasswordAsync(currentPassword, newPassword);
        Store(result);
    }

    public Task<ApiMfaSetup> BeginMfaSetupAsync() => Authenticated().BeginMfaSetupAsync();

    public async Task ConfirmMfaAsync(string code)
    {
        var result = await Authenticated().ConfirmMfaAsync(code);
        Store(result);
    }

    private void Store(ApiAuthTokens tokens)
    {
        _guestToken = null;
        _accessToken = tokens.AccessToken;
        _accessExpires = tokens.AccessTokenExpiresAt;
        _refreshToken = tokens.RefreshToken;
        User = new SignedInUser(
            tokens.User.DisplayName, tokens.User.Upn, tokens.User.ObjectId,
            tokens.User.Roles, tokens.User.MfaEnabled);

        if (_remember)
            _ = _secrets.SaveAsync(RefreshSecretName, System.Text.Encoding.UTF8.GetBytes(tokens.RefreshToken));

        Changed?.Invoke();
    }

    private void Clear()
    {
        _accessToken = null;
        _guestToken = null;
        _refreshToken = null;
        User = null;
        _secrets.Delete(RefreshSecretName);
        Changed?.Invoke();
    }

    private ServerApiClient Anonymous()
    {
        var http = _http.CreateClient("api");
        http.BaseAddress = new Uri(_options.ServerUrl);
        return new ServerApiClient(http);
    }

    /// <summary>
    /// An authenticated client that fetches its token lazily, so a request made during
    /// an expiry renews it transparently instead of failing with a stale token.
    /// </summary>
    private ServerApiClient Authenticated()
    {
        var client = Anonymous();
        client.UseToken(GetAccessTokenAsync);
        return client;
    }
}
