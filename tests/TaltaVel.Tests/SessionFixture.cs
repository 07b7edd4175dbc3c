using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Host.Capture;
using TaltaVel.Viewer.Services;

namespace TaltaVel.Tests;

/// <summary>
/// A server stand-in, an online host agent on the stand-in desktop and a signed-in viewer
/// (ViewerAppService), joined as the programs join them.
/// </summary>
public sealed class SessionFixture : IAsyncDisposable
{
    /// <summary>
    /// The upper bound on every wait made through Until, Next and the engine start.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    public const string Password = "Unattended-Pass-1";

    private SessionFixture(ServerFixture server, HostAgentService agent, StandInDesktop desktop, AuthService auth,
        ViewerAppService app, string root)
        => (Server, Agent, Desktop, Auth, App, Root) = (server, agent, desktop, auth, app, root);

    public ServerFixture Server { get; }
    public HostAgentService Agent { get; }
    public StandInDesktop Desktop { get; }
    public AuthService Auth { get; }
    public ViewerAppService App { get; }
    public string Root { get; }
    public long DeviceNumber => Agent.DeviceNumber!.Value;

    public static async Task<SessionFixture> StartAsync(params string[] settings)
    {
        var server = await ServerFixture.StartAsync(settings);
        // One temporary root holds the host's files, the viewer's files and the agent state, each
        // in its own subfolder.
        var root = Directory.CreateTempSubdirectory("taltavel-session-").FullName;
        var desktop = new StandInDesktop();
        var agent = new HostAgentService(Options.Create(new HostAgentOptions
        {
            ServerUrl = server.BaseUri.ToString(),
            FileTransferRoot = Path.Combine(root, "host"),
        }), new ServerFixture.HttpFactory(), NullLogger<HostAgentService>.Instance, desktop, Path.Combine(root, "state"))
        {
            // Attended requests are approved unless a test replaces this handler.
            ApprovalHandler = (_, _) => Task.FromResult(true),
        };
        await agent.InitializeAsync(automatic: true);
        await Until(() => agent.Status == AgentStatus.Online);
        var auth = await server.SignInAdminAsync();
        var app = server.NewApp(auth, Path.Combine(root, "viewer"));
        return new SessionFixture(server, agent, desktop, auth, app, root);
    }

    /// <summary>Connects as the viewer's window does and runs the engine up to Authenticated.</summary>
    public async Task<ViewerSessionEngine> ConnectAsync(SessionMode mode = SessionMode.Attended,
        string? password = null, Func<string, string, Task<bool>>? pinMismatch = null, ViewerAppService? app = null)
    {
        var outcome = await (app ?? App).ConnectAsync(DeviceNumber, mode, () => Task.FromResult(password),
            pinMismatch ?? ((_, _) => Task.FromResult(false)));
        // A refused connection has no engine; its error becomes the exception message that tests
        // compare against.
        var engine = outcome.Engine ?? throw new InvalidOperationException(outcome.Error);
        await engine.StartAsync().WaitAsync(Patience);
        return engine;
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls every 20 ms and fails once 30 000 ms of polling have passed, that is after 1 500
        // checks.
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < Patience.TotalMilliseconds, "timed out");
            await Task.Delay(20);
        }
    }

    public static Task<T> Next<T>(Action<Action<T>> subscribe, Func<T, bool>? when = null)
    {
        // Continuations run asynchronously, so an awaiting test does not run inside the code that
        // raised the event.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value =>
        {
            // The first value that passes the filter, or any value when there is none, completes
            // the task; later values are ignored by TrySetResult.
            if (when?.Invoke(value) != false) next.TrySetResult(value);
        });
        return next.Task.WaitAsync(Patience);
    }

    public async ValueTask DisposeAsync()
    {
        // Closed in reverse of how they were built: viewer first, then agent, then server.
        await App.DisposeAsync();
        await Agent.DisposeAsync();
        await Server.DisposeAsync();
    }
}
