using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Transport;

/// <summary>
/// Thin typed wrapper over the SignalR signaling hub.
/// Exposes events for server-initiated messages and methods for client invocations.
/// Auto-reconnects with a fixed schedule of increasing delays.
/// </summary>
public sealed class SignalingClient : IAsyncDisposable
{
    private readonly HubConnection _hub;
    private readonly ILogger<SignalingClient> _logger;

    public SignalingClient(
        Uri serverBaseUri,
        Func<Task<string>> accessTokenProvider,
        ILogger<SignalingClient> logger,
        Func<System.Net.Http.HttpMessageHandler>? messageHandlerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(serverBaseUri);
        ArgumentNullException.ThrowIfNull(accessTokenProvider);
        _logger = logger;

        var url = new Uri(serverBaseUri, "hubs/signaling");
        _hub = new HubConnectionBuilder()
            .WithUrl(url, o =>
            {
                o.AccessTokenProvider = accessTokenProvider;
                o.Headers["User-Agent"] = TaltaVel.Core.Protocol.ClientUserAgent.Value;
                if (messageHandlerFactory is not null)
                    o.HttpMessageHandlerFactory = _ => messageHandlerFactory();
            })
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)
            })
            .AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()))
            .Build();

        _hub.On<IncomingSessionRequestDto>("IncomingSessionRequest", dto => IncomingSessionRequest?.Invoke(dto));
        _hub.On<SessionAcceptedDto>("SessionAccepted", dto => SessionAccepted?.Invoke(dto));
        _hub.On<SessionDeniedDto>("SessionDenied", dto => SessionDenied?.Invoke(dto));
        _hub.On<SessionReadyDto>("SessionReady", dto => SessionReady?.Invoke(dto));
        _hub.On<SignalEnvelope>("Signal", env => SignalReceived?.Invoke(env));
        _hub.On<SessionEndedDto>("SessionEnded", dto => SessionEnded?.Invoke(dto));
        _hub.On<DeviceStatusChangedDto>("DeviceStatusChanged", dto => DeviceStatusChanged?.Invoke(dto));

        _hub.Reconnecting += ex =>
        {
            _logger.LogWarning(ex, "Signaling reconnecting");
            Reconnecting?.Invoke();
            return Task.CompletedTask;
        };
        _hub.Reconnected += id =>
        {
            _logger.LogInformation("Signaling reconnected ({ConnectionId})", id);
            Reconnected?.Invoke();
            return Task.CompletedTask;
        };
        _hub.Closed += ex =>
        {
            _logger.LogWarning(ex, "Signaling closed");
            Closed?.Invoke(ex);
            return Task.CompletedTask;
        };
    }

    // Server -> client events
    public event Action<IncomingSessionRequestDto>? IncomingSessionRequest;
    public event Action<SessionAcceptedDto>? SessionAccepted;
    public event Action<SessionDeniedDto>? SessionDenied;
    public event Action<SessionReadyDto>? SessionReady;
    public event Action<SignalEnvelope>? SignalReceived;
    public event Action<SessionEndedDto>? SessionEnded;
    public event Action<DeviceStatusChangedDto>? DeviceStatusChanged;
    public event Action? Reconnecting;
    public event Action? Reconnected;
    public event Action<Exception?>? Closed;

    public HubConnectionState State => _hub.State;
    public bool IsConnected => _hub.State == HubConnectionState.Connected;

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

    public Task WatchDevicesAsync(CancellationToken ct = default) => _hub.InvokeAsync("WatchDevices", ct);

    public ValueTask DisposeAsync() => _hub.DisposeAsync();
}
