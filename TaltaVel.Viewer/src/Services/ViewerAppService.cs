/*
 * Connects the viewer to the server through an HTTP API client, built once in the constructor, and
 * a signaling connection that EnsureSignalingAsync opens on demand and rebuilds after an identity
 * change. ConnectAsync ensures signaling, requests a session and then waits on a pair of
 * completion sources per session id. The SessionAccepted and SessionDenied handlers fill those
 * sources, whichever side arrives first. An acceptance becomes a ViewerSessionEngine sharing the
 * same signaling client and pin store. A denial, a timeout or a request that is not pending comes
 * back as error text in ConnectOutcome.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Transport;

namespace TaltaVel.Viewer.Services;

/// <summary>
/// Owns the signaling connection and the API client, and starts viewer sessions.
/// </summary>
public sealed class ViewerAppService : IAsyncDisposable
{
    private readonly ViewerOptions _options;
    private readonly AuthService _auth;
    private readonly ILoggerFactory _logs;
    private readonly ILogger<ViewerAppService> _logger;
    private readonly IHttpClientFactory _http;
    private SignalingClient? _signaling;
    /// <summary>
    /// Set by the auth Changed event so that the next EnsureSignalingAsync replaces even a
    /// connected client. It is volatile so the handler's write is seen by that later call.
    /// </summary>
    private volatile bool _identityChanged;
    /// <summary>
    /// Both maps go from session id to the completion source for that session's answer. Both are
    /// guarded by locking _pending, and either a signaling handler or ConnectAsync may create an
    /// entry, whichever runs first.
    /// </summary>
    private readonly Dictionary<Guid, TaskCompletionSource<SessionAcceptedDto>> _pending = [];
    private readonly Dictionary<Guid, TaskCompletionSource<SessionDeniedDto>> _pendingDenied = [];

    public ViewerAppService(IOptions<ViewerOptions> options, AuthService auth, ILoggerFactory logs,
        IHttpClientFactory http)
    {
        _options = options.Value;
        _auth = auth;
        _logs = logs;
        _logger = logs.CreateLogger<ViewerAppService>();
        _http = http;
        // Api is built once, so its ServerUrl stays fixed for the life of the service. It is given
        // the token getter rather than a token.
        Api = CreateApi();
        Pins = new FileKeyPinStore(Path.Combine(AuthService.DataDirectory, "pins.json"));
        _auth.Changed += () => _identityChanged = true;
    }

    public ServerApiClient Api { get; }
    public IKeyPinStore Pins { get; }

    /// <summary>
    /// With no configured root, this falls back to Downloads/TaltaVel under the user profile.
    /// </summary>
    public string FileTransferRoot =>
        _options.FileTransferRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TaltaVel");

    public event Action<DeviceStatusChangedDto>? DeviceStatusChanged;
    public event Action? SignalingStateChanged;
    public bool IsSignalingConnected => _signaling?.IsConnected == true;

    public async Task EnsureSignalingAsync(CancellationToken ct = default)
    {
        // Reuses the current client only while it is connected and no identity change is pending.
        // Otherwise a new client is built.
        if (_signaling is { IsConnected: true } && !_identityChanged)
        {
            return;
        }
        _identityChanged = false;
        // The old client is disposed before the new one is created, and the handlers attached to
        // it go with it.
        if (_signaling is not null)
        {
            await _signaling.DisposeAsync();
        }
        _signaling = new SignalingClient(new Uri(_options.ServerUrl), _auth.GetAccessTokenAsync,
            _logs.CreateLogger<SignalingClient>());
        _signaling.SessionAccepted += dto =>
        {
            lock (_pending)
            {
                // An answer can arrive before ConnectAsync waits for it: it is kept until then.
                if (!_pending.Remove(dto.SessionId, out var tcs))
                {
                    _pending[dto.SessionId] = tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                tcs.TrySetResult(dto);
            }
        };
        _signaling.SessionDenied += dto =>
        {
            lock (_pending)
            {
                // An answer can arrive before ConnectAsync waits for it: it is kept until then.
                if (!_pendingDenied.Remove(dto.SessionId, out var tcs))
                {
                    _pendingDenied[dto.SessionId] = tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                tcs.TrySetResult(dto);
            }
        };
        // A connection opened while signed in keeps watching after sign-out: a signed-out viewer shows no status.
        _signaling.DeviceStatusChanged += dto =>
        {
            if (_auth.IsSignedIn) DeviceStatusChanged?.Invoke(dto);
        };
        _signaling.Closed += _ => SignalingStateChanged?.Invoke();
        // This local is captured so the reconnect handler watches on this client, not on whatever
        // _signaling holds after a later replacement.
        var signaling = _signaling;
        _signaling.Reconnected += () =>
        {
            // The hub keeps its watchers by connection: a new connection watches again.
            if (_auth.IsSignedIn) _logger.Fire(signaling.WatchDevicesAsync(), "Watching devices after reconnect");
            SignalingStateChanged?.Invoke();
        };
        _signaling.Reconnecting += () => SignalingStateChanged?.Invoke();
        // Handlers are attached before starting so that no event raised by the new connection is
        // missed.
        await _signaling.StartAsync(ct);
        if (_auth.IsSignedIn)
        {
            await _signaling.WatchDevicesAsync(ct);
        }
        SignalingStateChanged?.Invoke();
    }

    /// <summary>Connects to a device; a rejected, declined or unanswered request yields an error message.</summary>
    public async Task<ConnectOutcome> ConnectAsync(long deviceNumber, SessionMode mode,
        Func<Task<string?>> passwordProvider,
        Func<string, string, Task<bool>> pinMismatchHandler,
        CancellationToken ct = default)
    {
        await EnsureSignalingAsync(ct);
        var signaling = _signaling!;
        _logger.LogInformation("Requesting {Mode} session with device {DeviceNumber}", mode, deviceNumber);
        // Every request asks for SessionPermissions.All whatever the mode.
        var result = await signaling.RequestSessionAsync(
            new SessionRequest(deviceNumber, mode, SessionPermissions.All), ct);
        _logger.LogInformation("Session request result: {Status} {SessionId} {Error}",
            result.Status, result.SessionId, result.Error);
        // Any status other than Pending ends here. The server's Error text is used when present,
        // and the status string itself otherwise.
        if (result.Status != "Pending")
        {
            return new ConnectOutcome(null, result.Error ?? result.Status, null);
        }

        TaskCompletionSource<SessionAcceptedDto> accepted;
        TaskCompletionSource<SessionDeniedDto> denied;
        // Reuses a source a handler may already have created and completed for this id, otherwise
        // creates one for the handler to find.
        lock (_pending)
        {
            accepted = _pending.GetValueOrDefault(result.SessionId) ?? (_pending[result.SessionId] =
                new TaskCompletionSource<SessionAcceptedDto>(TaskCreationOptions.RunContinuationsAsynchronously));
            denied = _pendingDenied.GetValueOrDefault(result.SessionId) ?? (_pendingDenied[result.SessionId] =
                new TaskCompletionSource<SessionDeniedDto>(TaskCreationOptions.RunContinuationsAsynchronously));
        }
        // The wait ends after 75 seconds. If ct is cancelled, the delay task completes first, and
        // the outcome is reported as no answer rather than thrown.
        Task finished = await Task.WhenAny(accepted.Task, denied.Task,
            Task.Delay(TimeSpan.FromSeconds(75), ct));
        // Both entries are removed whatever the outcome, so a late answer for this id starts a new
        // entry instead of touching a finished wait.
        lock (_pending)
        {
            _pending.Remove(result.SessionId);
            _pendingDenied.Remove(result.SessionId);
        }
        _logger.LogInformation("Session {SessionId}: host decision {Outcome}", result.SessionId,
            finished == accepted.Task ? "accepted" : finished == denied.Task ? "denied" : "no answer (timeout)");
        if (finished == denied.Task)
        {
            // Reading Result does not block here, because WhenAny returned this task already
            // completed.
            return new ConnectOutcome(null, "Declined: " + denied.Task.Result.Reason, null);
        }
        if (finished != accepted.Task)
        {
            return new ConnectOutcome(null, "The host did not respond in time.", null);
        }

        var dto = accepted.Task.Result;
        // The engine gets a fresh decoder from a factory and reuses this service's signaling
        // client and pin store. Without a user name, TechnicianName is "Technician".
        var engine = new ViewerSessionEngine(new ViewerSessionOptions
        {
            SessionId = dto.SessionId,
            Accepted = dto,
            FileTransferRoot = FileTransferRoot,
            TechnicianName = _auth.EffectiveName ?? "Technician"
        }, signaling, Pins, () => new Vp8FrameDecoder(), new ClientInfo(),
            _logs.CreateLogger<ViewerSessionEngine>());
        engine.PasswordProvider = passwordProvider;
        engine.PinMismatchHandler = pinMismatchHandler;
        return new ConnectOutcome(engine, null, dto);
    }

    private ServerApiClient CreateApi()
    {
        // Uses the named "api" client from the factory and sets its base address to the signaling
        // server URL.
        var http = _http.CreateClient("api");
        http.BaseAddress = new Uri(_options.ServerUrl);
        var client = new ServerApiClient(http);
        client.UseToken(_auth.GetAccessTokenAsync);
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the signaling client is released here.
        if (_signaling is not null)
        {
            await _signaling.DisposeAsync();
        }
    }

    /// <summary>
    /// Either Engine and Accepted are set together, or only Error is set.
    /// </summary>
    public sealed record ConnectOutcome(ViewerSessionEngine? Engine, string? Error, SessionAcceptedDto? Accepted);
}
