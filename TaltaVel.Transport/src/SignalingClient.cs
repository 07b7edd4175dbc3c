/*
 * Wraps one SignalR hub connection that both sides use to reach the signaling server. The
 * constructor builds the connection with a bearer-token provider, JSON enums sent as strings, a
 * fixed automatic-reconnect schedule and a 1 MiB stateful-reconnect buffer. It then maps each
 * named server message onto a typed C# event and forwards the connection's reconnecting,
 * reconnected and closed callbacks as events. Outgoing calls are thin wrappers that name a hub
 * method. Each of them waits for the server to finish the method, except RelaySendAsync, which
 * only sends.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;
using System.Text.Json.Serialization;

namespace TaltaVel.Transport;

/// <summary>
/// SignalR client for both the viewer and the host.
/// </summary>
public sealed class SignalingClient : IAsyncDisposable
{
    /// <summary>
    /// The single hub connection. Every event and call in this class goes through it, and
    /// DisposeAsync releases it.
    /// </summary>
    private readonly HubConnection _hub;
    private readonly ILogger<SignalingClient> _logger;

    // Size of the stateful-reconnect buffer, in bytes.
    public const long StatefulReconnectBufferSize = 1024 * 1024;

    /// <summary>
    /// The token provider is handed to SignalR, which asks it for a token when it connects, so it
    /// should return a current token each time it is called.
    /// </summary>
    public SignalingClient(Uri serverBaseUri, Func<Task<string>> accessTokenProvider,
        ILogger<SignalingClient> logger, Func<HttpMessageHandler>? messageHandlerFactory = null)
    {
        // Only the base URI and token provider are checked; the logger and handler factory are
        // not.
        ArgumentNullException.ThrowIfNull(serverBaseUri);
        ArgumentNullException.ThrowIfNull(accessTokenProvider);
        _logger = logger;

        // The handler factory is for tests: a TestServer exposes its SignalR transport as an
        // HttpMessageHandler, which is the only way to drive the real hub without a TCP listener.
        // Production passes none and gets the platform handler.
        var hubUrl = new Uri(serverBaseUri, SignalingHubContract.Route.TrimStart('/'));
        var builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                options.AccessTokenProvider = accessTokenProvider;
                // Identify the client to the server.
                options.Headers["User-Agent"] = TaltaVel.Core.Protocol.ClientUserAgent.Value;
                // A custom handler is used only when a factory was passed.
                if (messageHandlerFactory is not null)
                    options.HttpMessageHandlerFactory = _ => messageHandlerFactory();
            })
            // Enums travel as strings.
            .AddJsonProtocol(options =>
                options.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()))
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
            })
            .WithStatefulReconnect();
        // Caps the unacknowledged messages kept for replay after a stateful reconnect at 1024 ×
        // 1024 = 1,048,576 bytes.
        builder.Services.Configure<HubConnectionOptions>(o =>
            o.StatefulReconnectBufferSize = StatefulReconnectBufferSize);
        _hub = builder.Build();

        // Each handler raises its event only if something has subscribed. If nothing has, the
        // message is dropped, so subscribe before StartAsync. The method names must match what the
        // server sends.
        _hub.On<IncomingSessionRequestDto>("IncomingSessionRequest",
            dto => IncomingSessionRequest?.Invoke(dto));
        _hub.On<SessionAcceptedDto>("SessionAccepted", dto => SessionAccepted?.Invoke(dto));
        _hub.On<SessionDeniedDto>("SessionDenied", dto => SessionDenied?.Invoke(dto));
        _hub.On<SessionReadyDto>("SessionReady", dto => SessionReady?.Invoke(dto));
        _hub.On<SignalEnvelope>("Signal", env => SignalReceived?.Invoke(env));
        _hub.On<SessionEndedDto>("SessionEnded", dto => SessionEnded?.Invoke(dto));
        _hub.On<DeviceStatusChangedDto>("DeviceStatusChanged", dto => DeviceStatusChanged?.Invoke(dto));
        // Relay frames arrive with their session id and are passed on as raw bytes.
        _hub.On<Guid, byte[]>("Relay", (sessionId, frame) => RelayReceived?.Invoke(sessionId, frame));

        // Raised when the link drops and retries begin; the exception can be null.
        _hub.Reconnecting += ex =>
        {
            _logger.LogWarning(ex, "Signaling reconnecting");
            Reconnecting?.Invoke();
            return Task.CompletedTask;
        };
        // The id is the connection id after reconnecting, so read ConnectionId again rather than
        // keeping an earlier value.
        _hub.Reconnected += id =>
        {
            _logger.LogInformation("Signaling reconnected ({ConnectionId})", id);
            Reconnected?.Invoke();
            return Task.CompletedTask;
        };
        // Raised once retries run out or after StopAsync; ex is null for a deliberate stop.
        _hub.Closed += ex =>
        {
            _logger.LogWarning(ex, "Signaling closed");
            Closed?.Invoke(ex);
            return Task.CompletedTask;
        };
    }

    public event Action<IncomingSessionRequestDto>? IncomingSessionRequest;
    public event Action<SessionAcceptedDto>? SessionAccepted;
    public event Action<SessionDeniedDto>? SessionDenied;
    public event Action<SessionReadyDto>? SessionReady;
    public event Action<SignalEnvelope>? SignalReceived;
    public event Action<SessionEndedDto>? SessionEnded;
    public event Action<DeviceStatusChangedDto>? DeviceStatusChanged;
    public event Action<Guid, byte[]>? RelayReceived;
    public event Action? Reconnecting;
    public event Action? Reconnected;
    public event Action<Exception?>? Closed;

    public HubConnectionState State => _hub.State;
    public bool IsConnected => _hub.State == HubConnectionState.Connected;

    /// <summary>This connection's id.</summary>
    public string? ConnectionId => _hub.ConnectionId;

    /// <summary>
    /// InvokeAsync and SendAsync fail unless the connection is active, so StartAsync must finish
    /// before any call below.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default) => _hub.StartAsync(ct);
    public Task StopAsync(CancellationToken ct = default) => _hub.StopAsync(ct);

    public Task RegisterOnlineAsync(HostPresence presence, CancellationToken ct = default)
        => _hub.InvokeAsync("RegisterOnline", presence, ct);
    public Task HeartbeatAsync(CancellationToken ct = default) => _hub.InvokeAsync("Heartbeat", ct);

    public Task<SessionRequestResult> RequestSessionAsync(SessionRequest request, CancellationToken ct = default)
        => _hub.InvokeAsync<SessionRequestResult>("RequestSession", request, ct);

    public Task RespondToSessionRequestAsync(SessionResponse response, CancellationToken ct = default)
        => _hub.InvokeAsync("RespondToSessionRequest", response, ct);

    public Task SignalAsync(SignalEnvelope envelope, CancellationToken ct = default)
        => _hub.InvokeAsync("Signal", envelope, ct);

    public Task ReportConnectedAsync(ConnectedReport report, CancellationToken ct = default)
        => _hub.InvokeAsync("ReportConnected", report, ct);

    public Task ReportSessionEventAsync(SessionEventReport report, CancellationToken ct = default)
        => _hub.InvokeAsync("ReportSessionEvent", report, ct);

    public Task EndSessionAsync(EndSessionRequest request, CancellationToken ct = default)
        => _hub.InvokeAsync("EndSession", request, ct);

    public Task WatchDevicesAsync(CancellationToken ct = default)
        => _hub.InvokeAsync("WatchDevices", ct);

    /// <summary>Send an encrypted relay frame to the session's other party (relay fallback).</summary>
    public Task RelaySendAsync(Guid sessionId, byte[] frame, CancellationToken ct = default)
        => _hub.SendAsync("Relay", sessionId, frame, ct);

    /// <summary>
    /// Disposing stops the hub connection if it is running and releases it.
    /// </summary>
    public ValueTask DisposeAsync() => _hub.DisposeAsync();
}
