using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Host.Capture;
using TaltaVel.Transport;

namespace TaltaVel.Tests;

// The host agent through HostAgentService against the server stand-in; a technician's SignalingClient
// takes the viewer's place.
[Collection(DataDirectoryCollection.Name)]
public class HostAgentTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private static string NewStateDirectory() => Path.Combine(HostAgentState.DefaultDirectory, Guid.NewGuid().ToString("n"));

    private static HostAgentService NewAgent(ServerFixture server, string directory) => new(
        Options.Create(new HostAgentOptions { ServerUrl = server.BaseUri.ToString() }), new ServerFixture.HttpFactory(),
        NullLogger<HostAgentService>.Instance, new StandInDesktop(), directory);

    private static async Task<HostAgentService> OnlineAgentAsync(ServerFixture server, string directory)
    {
        var agent = NewAgent(server, directory);
        await agent.InitializeAsync(automatic: true);
        await Until(() => agent.Status == AgentStatus.Online);
        return agent;
    }

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < Timeout.TotalMilliseconds, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>The signed-in admin's API and signaling connection, in the viewer's place.</summary>
    private static async Task<(ServerApiClient Api, SignalingClient Hub)> TechnicianAsync(ServerFixture server)
    {
        var auth = await server.SignInAdminAsync();
        var hub = new SignalingClient(server.BaseUri, async () => (await auth.GetAccessTokenAsync())!,
            NullLogger<SignalingClient>.Instance);
        await hub.StartAsync();
        return (server.Api(auth.GetAccessTokenAsync), hub);
    }

    private static TaskCompletionSource<T> Next<T>(Action<Action<T>> subscribe)
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => next.TrySetResult(value));
        return next;
    }

    [Fact]
    public async Task EnrollsWithATokenAndGoesOnline()
    {
        await using var server = await ServerFixture.StartAsync("--Server:EnrollmentTokens:0=enroll-42");
        var (api, technician) = await TechnicianAsync(server);
        await using var _ = technician;
        var online = Next<DeviceStatusChangedDto>(h => technician.DeviceStatusChanged += h);
        await technician.WatchDevicesAsync();
        var directory = NewStateDirectory();
        await using var agent = NewAgent(server, directory);
        await agent.InitializeAsync(automatic: false);
        Assert.Equal(AgentStatus.NotEnrolled, agent.Status);
        Assert.Empty(server.Store.Devices);
        var refused = await Assert.ThrowsAsync<ApiException>(() => agent.EnrollAsync(server.BaseUri.ToString(), "guess"));
        Assert.Equal(403, refused.Status);

        await agent.EnrollAsync(server.BaseUri.ToString(), "enroll-42");
        var pushed = await online.Task.WaitAsync(Timeout);
        Assert.Equal((agent.DeviceNumber, true), (pushed.DeviceNumber, pushed.IsOnline));
        await Until(() => agent.Status == AgentStatus.Online);
        var device = Assert.Single((await api.ListDevicesAsync()).Items);
        Assert.Equal((agent.DeviceNumber, true), (device.DeviceNumber, device.IsOnline));

        // The state file holds the identity; the secrets are elsewhere.
        using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, HostAgentState.FileName)));
        Assert.Equal(agent.DeviceNumber, state.RootElement.GetProperty("DeviceNumber").GetInt64());
        Assert.Equal(["DeviceId", "DeviceNumber", "ServerUrl", "Alias"],
            state.RootElement.EnumerateObject().Select(p => p.Name));
    }

    [Fact]
    public async Task RegistersAutomaticallyOnceAndKeepsItsIdentity()
    {
        await using var server = await ServerFixture.StartAsync();
        var directory = NewStateDirectory();
        var agent = await OnlineAgentAsync(server, directory);
        var (number, fingerprint) = (agent.DeviceNumber, agent.KeyFingerprint);
        Assert.True(TaltaVel.Core.Identity.DeviceNumber.IsValid(number!.Value));
        await agent.DisposeAsync();
        await Until(() => !server.Store.Devices.Values.Single().IsOnline);

        var again = await OnlineAgentAsync(server, directory);
        await again.DisposeAsync();
        Assert.Equal((number, fingerprint), (again.DeviceNumber, again.KeyFingerprint));
        Assert.Single(server.Store.Devices);
    }

    [Fact]
    public async Task AttendedRequestsAreApprovedOrDeclinedByThePersonAtTheHost()
    {
        await using var server = await ServerFixture.StartAsync();
        var (api, technician) = await TechnicianAsync(server);
        await using var _ = technician;
        await using var agent = await OnlineAgentAsync(server, NewStateDirectory());
        var answers = new Queue<bool>([true, false]);
        IncomingSessionRequestDto? asked = null;
        agent.ApprovalHandler = (dto, _) =>
        {
            asked = dto;
            return Task.FromResult(answers.Dequeue());
        };
        var accepted = Next<SessionAcceptedDto>(h => technician.SessionAccepted += h);
        var denied = Next<SessionDeniedDto>(h => technician.SessionDenied += h);
        var ended = Next<SessionEndedDto>(h => technician.SessionEnded += h);
        var request = new SessionRequest(agent.DeviceNumber!.Value, SessionMode.Attended, SessionPermissions.All);

        var first = await technician.RequestSessionAsync(request);
        Assert.Equal("Pending", first.Status);
        var session = await accepted.Task.WaitAsync(Timeout);
        Assert.Equal("Administrator", asked!.TechnicianName);
        Assert.Equal(agent.KeyFingerprint, session.HostKeyFingerprint);
        Assert.Equal(session.HostKeyFingerprint, DevicePublicKey.Fingerprint(Convert.FromBase64String(session.HostPublicKeySpki)));
        await Until(() => agent.ActiveSessions.Count == 1);
        await agent.EndSessionAsync(first.SessionId, "Ended by host user");
        Assert.Equal("Ended by host user", (await ended.Task.WaitAsync(Timeout)).Reason);
        Assert.Empty(agent.ActiveSessions);

        await technician.RequestSessionAsync(request);
        Assert.Equal("The request was declined.", (await denied.Task.WaitAsync(Timeout)).Reason);
        var history = (await api.ListSessionsAsync()).Items;
        Assert.Equal(["Denied", "Ended"], history.Select(s => s.Status));
        Assert.Equal("Ended by host user", history[1].EndReason);
    }

    [Fact]
    public async Task UnattendedRequestsNeedAPasswordThatMeetsThePolicy()
    {
        await using var server = await ServerFixture.StartAsync();
        var (api, technician) = await TechnicianAsync(server);
        await using var _ = technician;
        await using var agent = await OnlineAgentAsync(server, NewStateDirectory());
        var accepted = Next<SessionAcceptedDto>(h => technician.SessionAccepted += h);
        var denied = Next<SessionDeniedDto>(h => technician.SessionDenied += h);
        var request = new SessionRequest(agent.DeviceNumber!.Value, SessionMode.Unattended, SessionPermissions.All);
        await technician.RequestSessionAsync(request);
        Assert.Equal("Unattended access is not enabled on this computer.", (await denied.Task.WaitAsync(Timeout)).Reason);

        var weak = await Assert.ThrowsAsync<ArgumentException>(() => agent.SetUnattendedPasswordAsync("short-one"));
        PasswordPolicy.IsAcceptable("short-one", out var reason);
        Assert.Equal(reason, weak.Message);
        Assert.False(agent.UnattendedPasswordSet);

        await agent.SetUnattendedPasswordAsync("Unattended-Pass-1");
        Assert.True(Assert.Single((await api.ListDevicesAsync()).Items).UnattendedEnabled);
        await technician.RequestSessionAsync(request);
        Assert.Equal(agent.DeviceNumber, (await accepted.Task.WaitAsync(Timeout)).DeviceNumber);
    }
}
