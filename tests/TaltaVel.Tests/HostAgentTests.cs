/*
 * Drives the host agent against an in-process server: enrollment with a token, automatic
 * registration that survives a restart, attended approval by the person at the host, and the
 * unattended password rule. NewAgent and OnlineAgentAsync keep each agent's state in a fresh
 * folder under the default directory, so every agent starts unregistered; session cases take the
 * technician's side through SessionFixture and its viewer app.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Host.Capture;
using static TaltaVel.Tests.SessionFixture;

namespace TaltaVel.Tests;

// The host agent through HostAgentService against the server stand-in; a signed-in viewer's
// ViewerAppService takes the technician's side.
[Collection(DataDirectoryCollection.Name)]
public class HostAgentTests
{
    /// <summary>
    /// A fresh folder per call under the default directory, so no agent sees another's identity.
    /// </summary>
    private static string NewStateDirectory() => Path.Combine(HostAgentState.DefaultDirectory, Guid.NewGuid().ToString("n"));

    private static HostAgentService NewAgent(ServerFixture server, string directory) => new(
        Options.Create(new HostAgentOptions { ServerUrl = server.BaseUri.ToString() }), new ServerFixture.HttpFactory(),
        NullLogger<HostAgentService>.Instance, new StandInDesktop(), directory);

    private static async Task<HostAgentService> OnlineAgentAsync(ServerFixture server, string directory)
    {
        var agent = NewAgent(server, directory);
        // automatic: true lets the agent register itself; Status is then polled until Online.
        await agent.InitializeAsync(automatic: true);
        await Until(() => agent.Status == AgentStatus.Online);
        return agent;
    }

    [Fact]
    public async Task EnrollsWithATokenAndGoesOnline()
    {
        await using var server = await ServerFixture.StartAsync("--Server:EnrollmentTokens:0=enroll-42");
        var auth = await server.SignInAdminAsync();
        await using var technician = server.NewApp(auth);
        var statuses = new List<DeviceStatusChangedDto>();
        technician.DeviceStatusChanged += statuses.Add;
        await technician.EnsureSignalingAsync();
        var directory = NewStateDirectory();
        await using var agent = NewAgent(server, directory);
        // Without automatic registration the agent waits to be enrolled, and the server holds no
        // device yet.
        await agent.InitializeAsync(automatic: false);
        Assert.Equal(AgentStatus.NotEnrolled, agent.Status);
        Assert.Empty(server.Store.Devices);
        var refused = await Assert.ThrowsAsync<ApiException>(() => agent.EnrollAsync(server.BaseUri.ToString(), "guess"));
        // A token the server was not configured with is refused with status 403.
        Assert.Equal(403, refused.Status);

        await agent.EnrollAsync(server.BaseUri.ToString(), "enroll-42");
        // Enrolling reaches the signed-in technician as an online status event carrying the
        // agent's number.
        await Until(() => statuses.Count == 1);
        Assert.Equal((agent.DeviceNumber, true), (statuses[0].DeviceNumber, statuses[0].IsOnline));
        await Until(() => agent.Status == AgentStatus.Online);
        var device = Assert.Single((await technician.Api.ListDevicesAsync()).Items);
        Assert.Equal((agent.DeviceNumber, true), (device.DeviceNumber, device.IsOnline));

        // Signed out (no guest name), the window hears of no device.
        await auth.SignOutAsync();
        await agent.DisposeAsync();
        await Until(() => !server.Store.Devices.Values.Single().IsOnline);
        // The half-second pause gives any late offline event time to arrive; there must still be
        // only the first one.
        await Task.Delay(500);
        Assert.Single(statuses);

        // The state file holds the identity; the secrets are elsewhere.
        using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, HostAgentState.FileName)));
        Assert.Equal(agent.DeviceNumber, state.RootElement.GetProperty("DeviceNumber").GetInt64());
        // The state file holds exactly these four properties, in this order.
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

        // A second agent over the same folder reuses the stored identity instead of registering
        // again, so number and fingerprint match and the server keeps one device.
        var again = await OnlineAgentAsync(server, directory);
        await again.DisposeAsync();
        Assert.Equal((number, fingerprint), (again.DeviceNumber, again.KeyFingerprint));
        Assert.Single(server.Store.Devices);
    }

    [Fact]
    public async Task AttendedRequestsAreApprovedOrDeclinedByThePersonAtTheHost()
    {
        await using var f = await SessionFixture.StartAsync();
        // Answers in order: approve the first request, decline the second, and a cancelled task
        // for the third, which the viewer sees as not answered in time.
        var answers = new Queue<Task<bool>>([Task.FromResult(true), Task.FromResult(false),
            Task.FromCanceled<bool>(new CancellationToken(true))]);
        IncomingSessionRequestDto? asked = null;
        f.Agent.ApprovalHandler = (dto, _) =>
        {
            asked = dto;
            return answers.Dequeue();
        };
        var viewer = await f.ConnectAsync();
        Assert.Equal("Administrator", asked!.TechnicianName);
        // Subscribed before the host ends the session, so the Ended event cannot be missed.
        var ended = Next<string>(h => viewer.Ended += h);
        await f.Agent.EndSessionAsync(f.Agent.ActiveSessions.Single().SessionId, "Ended by host user");
        Assert.Equal("Ended by host user", await ended);
        Assert.Empty(f.Agent.ActiveSessions);

        Assert.Equal("Declined: The request was declined.", (await Assert.ThrowsAsync<InvalidOperationException>(() => f.ConnectAsync())).Message);
        Assert.Equal("Declined: The request was not answered in time.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => f.ConnectAsync())).Message);
        var history = (await f.App.Api.ListSessionsAsync()).Items;
        // The list puts the newest first: the first session, ended by the host, comes last after
        // the two denials.
        Assert.Equal(["Denied", "Denied", "Ended"], history.Select(s => s.Status));
        Assert.Equal("Ended by host user", history[2].EndReason);
    }

    [Fact]
    public async Task UnattendedRequestsNeedAPasswordThatMeetsThePolicy()
    {
        await using var f = await SessionFixture.StartAsync();
        Assert.Equal("Declined: Unattended access is not enabled on this computer.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => f.ConnectAsync(SessionMode.Unattended))).Message);

        // A password that fails the policy throws with the policy's own reason as its message and
        // leaves unattended access off.
        var weak = await Assert.ThrowsAsync<ArgumentException>(() => f.Agent.SetUnattendedPasswordAsync("short-one"));
        PasswordPolicy.IsAcceptable("short-one", out var reason);
        Assert.Equal(reason, weak.Message);
        Assert.False(f.Agent.UnattendedPasswordSet);

        await f.Agent.SetUnattendedPasswordAsync(SessionFixture.Password);
        Assert.True(Assert.Single((await f.App.Api.ListDevicesAsync()).Items).UnattendedEnabled);
        // Only the connect outcome is checked here, not the engine's authentication, so the null
        // password is never put to use.
        var accepted = await f.App.ConnectAsync(f.DeviceNumber, SessionMode.Unattended, () => Task.FromResult<string?>(null),
            (_, _) => Task.FromResult(false));
        Assert.Equal(f.DeviceNumber, accepted.Accepted!.DeviceNumber);
    }
}
