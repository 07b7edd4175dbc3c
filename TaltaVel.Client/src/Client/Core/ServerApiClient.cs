using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaVel.Client.Core;

/// <summary>
/// The TaltaVel server's REST API, routes under api/ relative to the HttpClient's BaseAddress.
/// JSON with web defaults and enums as strings. The bearer token, when UseToken gave a source, is
/// fetched per request. Any non-success answer throws <see cref="ApiException"/>.
/// </summary>
public sealed partial class ServerApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private Func<Task<string?>>? _token;

    public ServerApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Sends the token this returns (when not null) as the bearer of each request.</summary>
    public void UseToken(Func<Task<string?>> tokenSource) => _token = tokenSource;

    // ---- sign-in

    public Task<ApiLoginResult> LoginAsync(string userName, string password) =>
        SendAsync<ApiLoginResult>(HttpMethod.Post, "api/auth/login", new { userName, password });

    /// <summary>Answers the step a challenge asked for: a new password or a two-factor code.</summary>
    public Task<ApiLoginResult> CompleteChallengeAsync(string challengeToken, string? newPassword, string? totpCode) =>
        SendAsync<ApiLoginResult>(HttpMethod.Post, "api/auth/challenge", new { challengeToken, newPassword, totpCode });

    /// <summary>Trades a refresh token (single use) for new tokens.</summary>
    public Task<ApiAuthTokens> RefreshAsync(string refreshToken) =>
        SendAsync<ApiAuthTokens>(HttpMethod.Post, "api/auth/refresh", new { refreshToken });

    public Task<ApiGuestToken> GetGuestTokenAsync(string name) =>
        SendAsync<ApiGuestToken>(HttpMethod.Post, "api/auth/guest", new { name });

    public Task LogoutAsync(string refreshToken) =>
        SendAsync(HttpMethod.Post, "api/auth/logout", new { refreshToken });

    // ---- own account

    public Task<ApiAuthTokens> ChangePasswordAsync(string currentPassword, string newPassword) =>
        SendAsync<ApiAuthTokens>(HttpMethod.Post, "api/account/password", new { currentPassword, newPassword });

    public Task<ApiMfaSetup> BeginMfaSetupAsync() =>
        SendAsync<ApiMfaSetup>(HttpMethod.Post, "api/account/mfa/setup");

    public Task<ApiAuthTokens> ConfirmMfaAsync(string code) =>
        SendAsync<ApiAuthTokens>(HttpMethod.Post, "api/account/mfa/confirm", new { code });

    // ---- devices and sessions

    public Task<ApiPage<ApiDevice>> ListDevicesAsync(string? search = null, string? group = null, int page = 1,
        int pageSize = 50)
    {
        var query = $"api/devices?page={page}&pageSize={pageSize}";
        if (search is not null)
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }
        if (group is not null)
        {
            query += "&group=" + Uri.EscapeDataString(group);
        }
        return SendAsync<ApiPage<ApiDevice>>(HttpMethod.Get, query);
    }

    /// <summary>Session history, newest first.</summary>
    public Task<ApiPage<ApiSession>> ListSessionsAsync(int page = 1, int pageSize = 50) =>
        SendAsync<ApiPage<ApiSession>>(HttpMethod.Get, $"api/sessions?page={page}&pageSize={pageSize}");

    // ---- users (admin)

    public Task<List<ApiUser>> ListUsersAsync() =>
        SendAsync<List<ApiUser>>(HttpMethod.Get, "api/users");

    public Task<ApiCreatedUser> CreateUserAsync(string userName, string displayName, string? email, string[] roles) =>
        SendAsync<ApiCreatedUser>(HttpMethod.Post, "api/users", new { userName, displayName, email, roles });

    /// <summary>Changes what is not null; an empty email clears it.</summary>
    public Task UpdateUserAsync(Guid id, string? displayName, string? email, string[]? roles, bool? isEnabled) =>
        SendAsync(HttpMethod.Patch, $"api/users/{id}", new { displayName, email, roles, isEnabled });

    public Task<ApiPasswordReset> ResetUserPasswordAsync(Guid id) =>
        SendAsync<ApiPasswordReset>(HttpMethod.Post, $"api/users/{id}/reset-password");

    public Task ResetUserMfaAsync(Guid id) => SendAsync(HttpMethod.Post, $"api/users/{id}/reset-mfa");

    public Task UnlockUserAsync(Guid id) => SendAsync(HttpMethod.Post, $"api/users/{id}/unlock");

    // ---- transport

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var response = await SendCoreAsync(method, path, body);
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    private async Task SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var response = await SendCoreAsync(method, path, body);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }
        if (_token is not null && await _token() is { } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        var response = await _http.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        using (response)
        {
            throw new ApiException((int)response.StatusCode, await ReadErrorAsync(response));
        }
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        // The server explains a refusal as {"error": "..."}; without one the status line is the message.
        try
        {
            var answer = await response.Content.ReadFromJsonAsync<ErrorAnswer>(Json);
            if (!string.IsNullOrWhiteSpace(answer?.Error))
            {
                return answer.Error;
            }
        }
        catch (JsonException)
        {
        }
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    private sealed record ErrorAnswer(string? Error);
}
