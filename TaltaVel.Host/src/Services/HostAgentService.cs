using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Capture;
using TaltaVel.Transport;
using DeviceNumbers = TaltaVel.Core.Identity.DeviceNumber;

namespace TaltaVel.Host.Agent.Services;

/// <summary>Agent tunables.</summary>
public sealed class HostAgentOptions
{
    public string ServerUrl { get; set; } = "https://localhost:7001/";
    public int MaxFps { get; set; } = 30;
    public int InitialKbps { get; set; } = 4000;
    public string? FileTransferRoot { get; set; }
}

/// <summary>One open session the host can see and end.</summary>
public sealed record ActiveSessionInfo(
    Guid SessionId,
    string TechnicianName,
    SessionMode Mode,
    DateTime StartedUtc,
    HostSessionEngine Engine);

/// <summary>
/// The host agent, free of WPF: registers this computer with the server (automatically, or enrolled
/// with a token), keeps it online on the signaling hub, answers session requests (the person at the
/// computer approves attended ones; unattended ones need the unattended password) and runs the
/// host's side of each accepted session. State in state.json, secrets in the secret store.
/// </summary>
public sealed class HostAgentService : IAsyncDisposable
{
    private const string DeviceKeySecret = "device-key";
    private const string CredentialSecret = "server-credential";
    private const string UnattendedKeySecret = "unattended-key";
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    private readonly HostAgentOptions _options;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<HostAgentService> _logger;
    private readonly IHostDesktop _desktop;
    private readonly string _stateDirectory;
    private readonly DpapiSecretStore _secrets;
    private readonly List<ActiveSessionInfo> _sessions = [];
    private HostAgentState _state = new();
    private DeviceKeyPair? _deviceKey;
    private byte[]? _unattendedKey;
    private SignalingClient? _signaling;
    private CancellationTokenSource? _registrationStop, _onlineStop;
    private Task? _registration, _online;

    public HostAgentService(IOptions<HostAgentOptions> options, IHttpClientFactory http, ILogger<HostAgentService> logger,
        IHostDesktop? desktop = null, string? stateDirectory = null)
    {
        _options = options.Value;
        _http = http;
        _logger = logger;
        _desktop = desktop ?? (OperatingSystem.IsWindows() ? new WindowsDesktop()
            : throw new PlatformNotSupportedException("The host agent shows the Windows desktop; elsewhere pass one in."));
        _stateDirectory = stateDirectory ?? HostAgentState.DefaultDirectory;
        _secrets = new DpapiSecretStore(Path.Combine(_stateDirectory, "secrets"));
    }

    /// <summary>Asks the person at this computer to approve an attended session; cancelled when the request expires.</summary>
    public Func<IncomingSessionRequestDto, CancellationToken, Task<bool>>? ApprovalHandler { get; set; }

    /// <summary>Raised, on any thread, whenever what the agent shows changes.</summary>
    public event Action? Changed;

    public bool IsEnrolled => _state.DeviceId is not null;
    public string ServerUrl => _state.ServerUrl ?? _options.ServerUrl;
    public long? DeviceNumber => _state.DeviceNumber;
    public string DeviceNumberDisplay => DeviceNumber is { } number ? DeviceNumbers.Format(number) : "--- --- ---";
    public AgentStatus Status { get; private set; }
    public string? StatusDetail { get; private set; }
    public bool UnattendedPasswordSet => _unattendedKey is not null;

    /// <summary>The device key's fingerprint (hex), once the device is registered.</summary>
    public string? KeyFingerprint => IsEnrolled ? _deviceKey?.PublicKeyFingerprint : null;

    public string FileTransferRoot => _options.FileTransferRoot ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TaltaVel Received");

    public IReadOnlyList<ActiveSessionInfo> ActiveSessions
    {
        get
        {
            lock (_sessions)
            {
                return [.. _sessions];
            }
        }
    }

    /// <summary>
    /// Loads the state and the device key (made on first run); an enrolled agent goes online, an
    /// unenrolled one registers by itself when <paramref name="automatic"/>.
    /// </summary>
    public async Task InitializeAsync(bool automatic)
    {
        _state = HostAgentState.Load(_stateDirectory);
        if (await _secrets.LoadAsync(DeviceKeySecret) is { } pkcs8)
        {
            _deviceKey = DeviceKeyPair.FromPkcs8(pkcs8);
        }
        else
        {
            _deviceKey = DeviceKeyPair.Generate();
            await _secrets.SaveAsync(DeviceKeySecret, _deviceKey.ExportPkcs8());
        }
        _unattendedKey = await _secrets.LoadAsync(UnattendedKeySecret);
        if (IsEnrolled)
        {
            GoOnline();
        }
        else if (automatic)
        {
            StartAutoRegistration();
        }
        Changed?.Invoke();
    }

    /// <summary>Registers with the configured server without a token, retrying until it succeeds, then goes online.</summary>
    public void StartAutoRegistration()
    {
        if (IsEnrolled || _registration is { IsCompleted: false })
        {
            return;
        }
        _registrationStop = new CancellationTokenSource();
        _registration = AutoRegisterAsync(_registrationStop.Token);
    }

    /// <summary>Enrolls at <paramref name="serverUrl"/> with an enrollment token, then goes online; throws with the server's reason.</summary>
    public async Task EnrollAsync(string serverUrl, string token)
    {
        // The automatic registration stops; should the enrollment fail, nothing registers any more.
        await StopRegistrationAsync();
        SetStatus(AgentStatus.NotEnrolled, null);
        await RegisterAsync(serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/", token, CancellationToken.None);
    }

    /// <summary>Refuses what the password policy refuses (its reason as the message); the key is derived off the caller's thread.</summary>
    public async Task SetUnattendedPasswordAsync(string password)
    {
        if (!PasswordPolicy.IsAcceptable(password, out var reason))
        {
            throw new ArgumentException(reason);
        }
        if (DeviceNumber is not { } number)
        {
            throw new InvalidOperationException("Register this computer with the server first.");
        }
        var key = await Task.Run(() => AccessProofCalculator.DeriveKey(password, number));
        await _secrets.SaveAsync(UnattendedKeySecret, key);
        _unattendedKey = key;
        Changed?.Invoke();
        await AnnounceAsync();
    }

    public async Task ClearUnattendedPasswordAsync()
    {
        _secrets.Delete(UnattendedKeySecret);
        _unattendedKey = null;
        Changed?.Invoke();
        await AnnounceAsync();
    }

    /// <summary>Ends the session on both sides and at the hub.</summary>
    public Task EndSessionAsync(Guid id, string reason) =>
        ActiveSessions.FirstOrDefault(s => s.SessionId == id)?.Engine.EndAsync(reason) ?? Task.CompletedTask;

    /// <summary>Ends the sessions and goes offline. A second call finds nothing left to do.</summary>
    public async ValueTask DisposeAsync()
    {
        await StopRegistrationAsync();
        foreach (var session in ActiveSessions)
        {
            await session.Engine.EndAsync("The host agent was closed.");
        }
        _onlineStop?.Cancel();
        try
        {
            await (_online ?? Task.CompletedTask);
        }
        catch (Exception)
        {
            // Stopped: the connection is closed either way.
        }
        SetStatus(AgentStatus.Offline, null);
    }

    // ----- registration

    private async Task AutoRegisterAsync(CancellationToken ct)
    {
        while (true)
        {
            try
            {
                SetStatus(AgentStatus.NotEnrolled, "Registering with the server…");
                await RegisterAsync(ServerUrl, null, ct);
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Registration with {Server} failed", ServerUrl);
                SetStatus(AgentStatus.NotEnrolled, $"Registration failed: {ex.Message} Retrying…");
            }
            await Task.Delay(RetryDelay, ct);
        }
    }

    private async Task StopRegistrationAsync()
    {
        _registrationStop?.Cancel();
        try
        {
            await (_registration ?? Task.CompletedTask);
        }
        catch (Exception)
        {
            // Stopped: what it was doing no longer matters.
        }
    }

    /// <summary>Proposes random numbers until the server takes one (409: taken), saves the identity, goes online.</summary>
    private async Task RegisterAsync(string serverUrl, string? token, CancellationToken ct)
    {
        var api = Api(serverUrl);
        var spki = Convert.ToBase64String(_deviceKey!.ExportPublicKeySpki());
        ApiDeviceRegistration? registration = null;
        while (registration is null)
        {
            try
            {
                registration = await api.RegisterDeviceAsync(DeviceNumbers.GenerateCandidate(), Environment.MachineName,
                    spki, token);
            }
            catch (ApiException ex) when (ex.Status == 409)
            {
                _logger.LogInformation("Device number taken; proposing another");
            }
        }
        ct.ThrowIfCancellationRequested();
        await _secrets.SaveAsync(CredentialSecret, Encoding.UTF8.GetBytes(registration.Credential));
        _state = new HostAgentState
        {
            DeviceId = registration.DeviceId,
            DeviceNumber = registration.DeviceNumber,
            ServerUrl = serverUrl,
            Alias = registration.Alias,
        };
        _state.Save(_stateDirectory);
        _logger.LogInformation("Registered at {Server} as device {DeviceNumber}", serverUrl, registration.DeviceNumber);
        GoOnline();
    }

    private ServerApiClient Api(string serverUrl)
    {
        var http = _http.CreateClient("api");
        http.BaseAddress = new Uri(serverUrl);
        return new ServerApiClient(http);
    }

    // ----- online

    private void GoOnline()
    {
        _onlineStop = new CancellationTokenSource();
        _online = StayOnlineAsync(_onlineStop.Token);
    }

    /// <summary>Connects as the device, announces it and sends heartbeats; reconnects after a loss, until stopped.</summary>
    private async Task StayOnlineAsync(CancellationToken ct)
    {
        while (true)
        {
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var signaling = new SignalingClient(new Uri(ServerUrl), DeviceTokenAsync, new SignalingLog(_logger));
            signaling.Reconnecting += () => SetStatus(AgentStatus.Connecting, "Reconnecting…");
            signaling.Reconnected += () => _logger.Fire(AnnounceAsync(), "Announcing after reconnect");
            signaling.Closed += _ => closed.TrySetResult();
            signaling.IncomingSessionRequest += dto => _logger.Fire(AnswerAsync(signaling, dto), "Answering a session request");
            signaling.SessionReady += dto => StartSession(signaling, dto);
            _signaling = signaling;
            try
            {
                SetStatus(AgentStatus.Connecting, null);
                await signaling.StartAsync(ct);
                await AnnounceAsync();
                while (await Task.WhenAny(closed.Task, Task.Delay(HeartbeatInterval, ct)) != closed.Task)
                {
                    ct.ThrowIfCancellationRequested();
                    if (signaling.IsConnected)
                    {
                        await signaling.HeartbeatAsync(ct);
                    }
                }
                SetStatus(AgentStatus.Offline, "The connection to the server was lost.");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Signaling with {Server} failed", ServerUrl);
                SetStatus(ex is ApiException ? AgentStatus.Error : AgentStatus.Offline, ex.Message);
            }
            finally
            {
                await signaling.DisposeAsync();
            }
            await Task.Delay(RetryDelay, ct);
        }
    }

    private async Task<string> DeviceTokenAsync()
    {
        var credential = await _secrets.LoadAsync(CredentialSecret)
            ?? throw new InvalidOperationException("The server credential is missing; enroll this computer again.");
        var token = await Api(ServerUrl).GetDeviceTokenAsync(_state.DeviceId!.Value, Encoding.UTF8.GetString(credential));
        return token.AccessToken;
    }

    /// <summary>Tells the hub this device is online and whether it takes unattended sessions.</summary>
    private async Task AnnounceAsync()
    {
        if (_signaling is not { IsConnected: true } signaling)
        {
            return;
        }
        try
        {
            await signaling.RegisterOnlineAsync(new HostPresence(new ClientInfo().Version,
                Environment.OSVersion.VersionString, Environment.MachineName, UnattendedPasswordSet));
            SetStatus(AgentStatus.Online, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Announcing the device failed");
            SetStatus(AgentStatus.Error, ex.Message);
        }
    }

    // ----- sessions

    /// <summary>Attended: the person at the computer decides before the request expires. Unattended: only with a password set.</summary>
    private async Task AnswerAsync(SignalingClient signaling, IncomingSessionRequestDto dto)
    {
        var (accepted, reason) = (false, "");
        if (dto.Mode == SessionMode.Unattended)
        {
            (accepted, reason) = (UnattendedPasswordSet, "Unattended access is not enabled on this computer.");
        }
        else if (ApprovalHandler is not { } ask)
        {
            reason = "No one is there to approve the request.";
        }
        else
        {
            var left = dto.ExpiresAt - DateTimeOffset.UtcNow;
            using var expiry = new CancellationTokenSource(left > TimeSpan.Zero ? left : TimeSpan.Zero);
            try
            {
                (accepted, reason) = (await ask(dto, expiry.Token).WaitAsync(expiry.Token), "The request was declined.");
            }
            catch (OperationCanceledException)
            {
                reason = "The request was not answered in time.";
            }
        }
        _logger.LogInformation("{Mode} session request {SessionId} from {Technician}: {Answer}", dto.Mode, dto.SessionId,
            dto.TechnicianName, accepted ? "accepted" : reason);
        await signaling.RespondToSessionRequestAsync(new SessionResponse(dto.SessionId, accepted, accepted ? null : reason));
    }

    /// <summary>
    /// Made while the hub's SessionReady is handled, so the engine listens before the viewer's first signal
    /// arrives; it leaves the list when it ends.
    /// </summary>
    private void StartSession(SignalingClient signaling, SessionReadyDto ready)
    {
        var engine = new HostSessionEngine(new HostSessionOptions
        {
            Ready = ready,
            MachineName = Environment.MachineName,
            FileTransferRoot = FileTransferRoot,
            InitialKbps = _options.InitialKbps,
            MaxFps = _options.MaxFps,
        }, signaling, _deviceKey!, _unattendedKey, _desktop, new ClientInfo(), _logger);
        var info = new ActiveSessionInfo(ready.SessionId, ready.TechnicianName, ready.Mode, DateTime.UtcNow, engine);
        engine.Ended += _ =>
        {
            lock (_sessions)
            {
                _sessions.Remove(info);
            }
            Changed?.Invoke();
            _logger.Fire(engine.DisposeAsync().AsTask(), "Disposing a session");
        };
        lock (_sessions)
        {
            _sessions.Add(info);
        }
        Changed?.Invoke();
        _logger.Fire(engine.StartAsync(), "Starting a session");
    }

    private void SetStatus(AgentStatus status, string? detail)
    {
        (Status, StatusDetail) = (status, detail);
        Changed?.Invoke();
    }

    /// <summary>The agent's log under the type SignalingClient asks for.</summary>
    private sealed class SignalingLog(ILogger inner) : ILogger<SignalingClient>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
