// Stand-in for the TaltaVel server, written for this project: the SignalR hub that brokers sessions
// between a viewer's connection and a host agent's, relays their signals and relay frames, and keeps
// the device presence and session history that the REST lists show.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Server;

[Authorize]
public sealed class SignalingHub(ServerStore store, IOptions<ServerOptions> options, ILogger<SignalingHub> logger) : Hub
{
    private const string Watchers = "device-watchers";
    private const string Viewers = "Admin,Technician," + ApiEndpoints.GuestRole;
    private const string Staff = "Admin,Technician,Auditor";
    private static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(60);

    private IceServerDto[] IceServers => options.Value.IceServers;

    // ----- the host agent

    [Authorize(Roles = DeviceEndpoints.DeviceRole)]
    public async Task RegisterOnline(HostPresence presence)
    {
        var device = Device();
        device.MachineName = presence.MachineName;
        device.OsVersion = presence.OsVersion;
        device.UnattendedEnabled = presence.UnattendedAvailable;
        device.ConnectionId = Context.ConnectionId;
        device.LastSeenAt = DateTime.UtcNow;
        if (!device.IsOnline)
        {
            device.IsOnline = true;
            await PresenceChanged(Clients, device);
        }
    }

    [Authorize(Roles = DeviceEndpoints.DeviceRole)]
    public void Heartbeat() => Device().LastSeenAt = DateTime.UtcNow;

    [Authorize(Roles = Staff)]
    public Task WatchDevices() => Groups.AddToGroupAsync(Context.ConnectionId, Watchers);

    // ----- a session

    [Authorize(Roles = Viewers)]
    public async Task<SessionRequestResult> RequestSession(SessionRequest request)
    {
        var device = store.Devices.Values.FirstOrDefault(d => d.DeviceNumber == request.DeviceNumber);
        if (device is null)
        {
            return new SessionRequestResult(Guid.Empty, "NotFound", null, false, "No device has this ID.");
        }
        if (device.ConnectionId is not { } host)
        {
            return new SessionRequestResult(Guid.Empty, "Offline", device.Alias, false, "The device is offline.");
        }
        // A guest is not signed in: the host sees that in the name, and no UPN.
        var guest = Context.User!.IsInRole(ApiEndpoints.GuestRole);
        var name = Context.User.Identity!.Name ?? "";
        var session = new SessionRecord
        {
            DeviceId = device.Id,
            Mode = request.Mode,
            Permissions = request.RequestedPermissions,
            TechnicianName = guest ? name + " (guest)" : name,
            ViewerConnectionId = Context.ConnectionId,
            HostConnectionId = host,
        };
        store.Sessions[session.Id] = session;
        await Clients.Client(host).SendAsync(SignalingHubContract.IncomingSessionRequest, new IncomingSessionRequestDto(
            session.Id, session.TechnicianName, guest ? "" : Context.User.FindFirstValue(ClaimTypes.Upn) ?? "",
            request.Mode, request.RequestedPermissions, DateTimeOffset.UtcNow + RequestLifetime));
        return new SessionRequestResult(session.Id, "Pending", device.Alias, true, null);
    }

    public async Task RespondToSessionRequest(SessionResponse response)
    {
        if (!store.Sessions.TryGetValue(response.SessionId, out var session)
            || session.HostConnectionId != Context.ConnectionId || session.Status != "Requested")
        {
            throw new HubException("No such session request.");
        }
        if (!response.Accepted)
        {
            var reason = response.Reason ?? "The request was declined.";
            End(session, "Denied", reason);
            await Clients.Client(session.ViewerConnectionId).SendAsync(SignalingHubContract.SessionDenied,
                new SessionDeniedDto(session.Id, reason));
            return;
        }
        session.Status = "Accepted";
        var device = store.Devices[session.DeviceId];
        await Clients.Caller.SendAsync(SignalingHubContract.SessionReady, new SessionReadyDto(session.Id, IceServers,
            session.Permissions, session.TechnicianName, session.Mode));
        await Clients.Client(session.ViewerConnectionId).SendAsync(SignalingHubContract.SessionAccepted,
            new SessionAcceptedDto(session.Id, IceServers, device.PublicKeySpki,
                DevicePublicKey.Fingerprint(Convert.FromBase64String(device.PublicKeySpki)), session.Permissions,
                device.DeviceNumber, device.Alias ?? ""));
    }

    public Task Signal(SignalEnvelope envelope) =>
        Other(envelope.SessionId).SendAsync(SignalingHubContract.OnSignal, envelope);

    /// <summary>An end-to-end encrypted frame of the relay fallback, passed on unread.</summary>
    public Task Relay(Guid sessionId, byte[] frame) => Other(sessionId).SendAsync("Relay", sessionId, frame);

    public void ReportConnected(ConnectedReport report)
    {
        var session = Party(report.SessionId);
        session.ConnectionPath = report.Path;
        session.ConnectedAt = DateTime.UtcNow;
        lock (session)
        {
            // An ended session keeps its end.
            if (session.EndedAt is null) session.Status = "Connected";
        }
    }

    public void ReportSessionEvent(SessionEventReport report)
    {
        Party(report.SessionId);
        logger.LogInformation("Session {SessionId}: {Event} {Details}", report.SessionId, report.EventType, report.Details);
    }

    public Task EndSession(EndSessionRequest request) =>
        EndAndNotify(Clients, Party(request.SessionId), request.Reason ?? "Ended", Context.User!.Identity!.Name ?? "");

    // ----- connections

    /// <summary>A device that disconnects goes offline; the sessions of either party that disconnects end.</summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var id = Context.ConnectionId;
        foreach (var device in store.Devices.Values.Where(d => d.ConnectionId == id))
        {
            device.ConnectionId = null;
            device.IsOnline = false;
            device.LastSeenAt = DateTime.UtcNow;
            await PresenceChanged(Clients, device);
        }
        foreach (var session in store.Sessions.Values.Where(s => s.EndedAt is null
            && (s.ViewerConnectionId == id || s.HostConnectionId == id)))
        {
            var reason = session.HostConnectionId == id ? "The device went offline." : "The viewer disconnected.";
            await EndAndNotify(Clients, session, reason, "Server");
        }
        await base.OnDisconnectedAsync(exception);
    }

    private static Task PresenceChanged(IHubCallerClients clients, DeviceRecord device) =>
        clients.Group(Watchers).SendAsync(SignalingHubContract.DeviceStatusChanged,
            new DeviceStatusChangedDto(device.Id, device.DeviceNumber, device.IsOnline, DateTimeOffset.UtcNow));

    private static Task EndAndNotify(IHubCallerClients clients, SessionRecord session, string reason, string endedBy) =>
        End(session, "Ended", reason)
            ? clients.Clients(session.ViewerConnectionId, session.HostConnectionId).SendAsync(
                SignalingHubContract.SessionEnded, new SessionEndedDto(session.Id, reason, endedBy))
            : Task.CompletedTask;

    /// <summary>Records the end once; false when the session had ended already.</summary>
    private static bool End(SessionRecord session, string status, string reason)
    {
        lock (session)
        {
            if (session.EndedAt is not null)
            {
                return false;
            }
            (session.Status, session.EndReason, session.EndedAt) = (status, reason, DateTime.UtcNow);
            return true;
        }
    }

    private DeviceRecord Device() =>
        store.Devices.TryGetValue(Guid.Parse(Context.UserIdentifier!), out var device) ? device
            : throw new HubException("This device is not registered.");

    /// <summary>A session the caller takes part in.</summary>
    private SessionRecord Party(Guid sessionId) =>
        store.Sessions.TryGetValue(sessionId, out var session)
            && (session.ViewerConnectionId == Context.ConnectionId || session.HostConnectionId == Context.ConnectionId)
            ? session
            : throw new HubException("No such session.");

    /// <summary>The session's other party.</summary>
    private IClientProxy Other(Guid sessionId)
    {
        var session = Party(sessionId);
        return Clients.Client(session.ViewerConnectionId == Context.ConnectionId
            ? session.HostConnectionId : session.ViewerConnectionId);
    }
}
