using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Server;
using TaltaVel.Viewer.Services;

namespace TaltaVel.Tests;

/// <summary>
/// The server stand-in started in-process on 127.0.0.1 at a free port, with the seeded admin
/// "admin" / <see cref="AdminPassword"/> (temporary: the first sign-in changes it).
/// </summary>
public sealed class ServerFixture : IAsyncDisposable
{
    public const string AdminPassword = "Seeded-Admin-Pass-1";
    public const string AdminNewPassword = "Chosen-Admin-Pass-2";

    private readonly WebApplication _app;

    private ServerFixture(WebApplication app)
    {
        _app = app;
        BaseUri = new Uri(app.Urls.First() + "/");
    }

    public Uri BaseUri { get; }
    public ServerStore Store => _app.Services.GetRequiredService<ServerStore>();

    /// <summary>Starts a server; settings are overrides such as "--Server:RequireMfa=true".</summary>
    public static async Task<ServerFixture> StartAsync(params string[] settings)
    {
        var app = ServerApp.Build(["--Server:Port=0", "--Server:Admin:UserName=admin",
            "--Server:Admin:Password=" + AdminPassword, "--Logging:LogLevel:Default=Warning", .. settings]);
        await app.StartAsync();
        return new ServerFixture(app);
    }

    public ServerApiClient Api(Func<Task<string?>>? token = null)
    {
        var api = new ServerApiClient(new HttpClient { BaseAddress = BaseUri });
        if (token is not null)
        {
            api.UseToken(token);
        }
        return api;
    }

    /// <summary>A viewer's AuthService pointed at this server.</summary>
    public AuthService NewAuth() => new(Options.Create(new ViewerOptions { ServerUrl = BaseUri.ToString() }),
        new HttpFactory(), NullLogger<AuthService>.Instance);

    /// <summary>A viewer's ViewerAppService as the windows make it, pointed at this server or at <paramref name="via"/>.</summary>
    public ViewerAppService NewApp(AuthService auth, string? files = null, Uri? via = null) => new(Options.Create(new ViewerOptions
    {
        ServerUrl = (via ?? BaseUri).ToString(),
        FileTransferRoot = files,
    }), auth, NullLoggerFactory.Instance, new HttpFactory());

    /// <summary>Signs the seeded admin in, through its first-sign-in password change.</summary>
    public async Task<AuthService> SignInAdminAsync(bool remember = false)
    {
        var auth = NewAuth();
        var step = await auth.LoginAsync("admin", AdminPassword, remember);
        await auth.CompleteAsync(step.ChallengeToken!, AdminNewPassword, null);
        return auth;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    internal sealed class HttpFactory : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }
}
