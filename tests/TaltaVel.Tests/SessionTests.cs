/*
 * End-to-end sessions: a viewer app connects to the fixture's host agent through the in-process
 * server, and each case asserts on the engine, the agent's active sessions and the server's stored
 * records. They cover the direct and relay paths, a lost hub connection, wrong passwords, changed
 * or foreign host keys, the streamed screen, and input with the clipboard. Waits go through Until
 * and Next, so every step is bounded by Patience.
 */
using System.Collections.Concurrent;
using TaltaVel.Client.Core;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Capture;
using static TaltaVel.Tests.SessionFixture;

namespace TaltaVel.Tests;

// Connecting to a device: ViewerAppService.ConnectAsync and HostAgentService with their engines,
// against the server stand-in, the SIPSorcery stand-in and the stand-in desktop.
[Collection(DataDirectoryCollection.Name)]
public class SessionTests
{
    /// <summary>Only TURN servers: the ICE policy is relay-only, which the WebRTC stand-in cannot satisfy.</summary>
    private static readonly string[] TurnOnly =
        ["--Server:IceServers:0:Urls:0=turn:127.0.0.1:3478", "--Server:IceServers:0:Username=u", "--Server:IceServers:0:Credential=p"];

    [Fact]
    public async Task AttendedSessionAuthenticatesOverTheDirectPathAndTheViewerEndsIt()
    {
        await using var f = await StartAsync();
        var viewer = await f.ConnectAsync();

        // The state may already have moved on to Streaming once frames flow, so both are accepted.
        Assert.InRange(viewer.State, ViewerSessionState.Authenticated, ViewerSessionState.Streaming);
        Assert.Equal(ConnectionPath.Direct, viewer.Path);
        Assert.Equal(Environment.MachineName, viewer.HostMachineName);
        Assert.Equal(SessionPermissions.All, viewer.GrantedPermissions);
        var session = Assert.Single(f.Agent.ActiveSessions);
        Assert.Equal(SessionMode.Attended, session.Mode);
        // Polled until a round trip has been measured.
        await Until(() => viewer.RoundTripMs > 0);
        // The server's record of the session changes status on its own schedule, so it is awaited
        // too.
        await Until(() => f.Server.Store.Sessions.Values.Single().Status == "Connected");

        await viewer.EndAsync("Ended by technician");
        await Until(() => f.Agent.ActiveSessions.Count == 0);
        Assert.Equal(ViewerSessionState.Ended, viewer.State);
    }

    [Fact]
    public async Task UnattendedSessionWithTheRightPasswordRunsOverTheRelay()
    {
        // With only TURN servers configured, the session must take the relay path.
        await using var f = await StartAsync(TurnOnly);
        f.Desktop.Detailed = true;
        await f.Agent.SetUnattendedPasswordAsync(Password);
        var viewer = await f.ConnectAsync(SessionMode.Unattended, Password);

        Assert.InRange(viewer.State, ViewerSessionState.Authenticated, ViewerSessionState.Streaming);
        Assert.Equal(ConnectionPath.Relay, viewer.Path);
        var frame = await Next<DecodedFrame>(h => viewer.FrameDecoded += h);
        Assert.Equal((640, 360), (frame.Width, frame.Height));
        // Messages larger than the hub's default limit of 32 KB, both ways.
        Assert.True(viewer.BytesReceived > 32 * 1024, $"key frame of {viewer.BytesReceived} bytes");

        var sent = FileTransferTests.NewFile("up.bin", 400_000);
        // A 400 000-byte file goes up and comes back down over the relay, and must match byte for
        // byte.
        await viewer.Files!.SendFileAsync(sent).WaitAsync(Patience);
        Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(f.Agent.FileTransferRoot, "up.bin")));
        File.Copy(sent, Path.Combine(f.Agent.FileTransferRoot, "down.bin"));
        await viewer.Files.RequestFileAsync("down.bin").WaitAsync(Patience);
        Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(viewer.Files.Root, "down.bin")));
    }

    [Fact]
    public async Task ASideWhoseHubConnectionIsReplacedEndsAndSoDoesTheOther()
    {
        await using var f = await StartAsync(TurnOnly);
        using var link = new CuttableLink(f.Server.BaseUri);
        // This viewer app reaches the server through the cuttable link, while the host stays
        // connected directly.
        await using var app = f.Server.NewApp(f.Auth, f.Root, link.Uri);
        var viewer = await f.ConnectAsync(app: app);
        var ended = Next<string>(h => viewer.Ended += h);

        // Cut until the hub connection cannot resume: the viewer reconnects anew at once.
        app.SignalingStateChanged += () =>
        {
            if (!app.IsSignalingConnected) link.Mend();
        };
        link.Cut();

        // A relay frame sent in the moment between the two connections ends the session too.
        Assert.Contains(await ended, new[] { "The connection to the server was lost.", "The connection was lost" });
        await Until(() => f.Agent.ActiveSessions.Count == 0);

        // On its new connection the viewer hears of the host going offline and online again.
        await Until(() => app.IsSignalingConnected);
        var statuses = new ConcurrentQueue<bool>();
        app.DeviceStatusChanged += s => statuses.Enqueue(s.IsOnline);
        await f.Agent.DisposeAsync();
        await f.Agent.InitializeAsync(automatic: true);
        // Restarting the agent must show up on the new connection as offline, then online, in that
        // order.
        await Until(() => statuses.SequenceEqual([false, true]));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndEndsTheSession()
    {
        await using var f = await StartAsync();
        await f.Agent.SetUnattendedPasswordAsync(Password);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => f.ConnectAsync(SessionMode.Unattended, "Wrong-Pass-word-2"));

        Assert.Equal("Wrong password.", error.Message);
        // A refused password also closes the session on the host and in the server's records.
        await Until(() => f.Agent.ActiveSessions.Count == 0);
        await Until(() => f.Server.Store.Sessions.Values.Single().Status == "Ended");
    }

    [Fact]
    public async Task ChangedHostKeyIsRefusedUnlessTheTechnicianTrustsIt()
    {
        await using var f = await StartAsync();
        // Pinning a different value makes the host's real fingerprint a mismatch on the next
        // connect.
        await f.App.Pins.ReplacePinAsync(f.DeviceNumber, "an earlier key");
        (string, string)? asked = null;
        await Assert.ThrowsAsync<InvalidOperationException>(() => f.ConnectAsync(pinMismatch: (pinned, presented) =>
        {
            asked = (pinned, presented);
            return Task.FromResult(false);
        }));
        Assert.Equal(("an earlier key", f.Agent.KeyFingerprint!), asked);
        // Declining leaves the earlier pin in place.
        Assert.Equal("an earlier key", await f.App.Pins.GetPinnedAsync(f.DeviceNumber));
        await Until(() => f.Agent.ActiveSessions.Count == 0);

        var viewer = await f.ConnectAsync(pinMismatch: (_, _) => Task.FromResult(true));
        Assert.InRange(viewer.State, ViewerSessionState.Authenticated, ViewerSessionState.Streaming);
        // Accepting the mismatch replaces the pin with the host's current fingerprint.
        Assert.Equal(f.Agent.KeyFingerprint, await f.App.Pins.GetPinnedAsync(f.DeviceNumber));
    }

    [Fact]
    public async Task AnswerSignedWithAnotherKeyThanTheHostsIsRefused()
    {
        await using var f = await StartAsync();
        // The server hands out a key the host does not sign with.
        using var other = DeviceKeyPair.Generate();
        // The server now hands out another key's public key, so the host's signature on its answer
        // cannot verify against it.
        f.Server.Store.Devices.Values.Single().PublicKeySpki = Convert.ToBase64String(other.ExportPublicKeySpki());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => f.ConnectAsync());
        Assert.Equal("The host's answer signature did not verify.", error.Message);
    }

    // ----- the remote screen -----

    [Fact]
    public async Task ScreenArrivesDecodedAndFollowsMonitorAndQuality()
    {
        await using var f = await StartAsync();
        var viewer = await f.ConnectAsync();
        var frame = await Next<DecodedFrame>(h => viewer.FrameDecoded += h);
        AssertLooksLike(f.Desktop.Capture(0), frame);
        Assert.Equal(ViewerSessionState.Streaming, viewer.State);
        Assert.True(viewer.BytesReceived > 0);

        var started = Next<StreamStarted>(h => viewer.StreamStarted += h);
        // Both waits are armed before the switch; the filter skips frames of any width other than
        // 320.
        var second = Next<DecodedFrame>(h => viewer.FrameDecoded += h, d => d.Width == 320);
        viewer.SelectMonitor(1);
        // The new stream reports monitor 1 at 320 by 240 with VP8.
        Assert.Equal((1, 320, 240, VideoCodec.Vp8), (await started) is var s ? (s.MonitorIndex, s.Width, s.Height, s.Codec) : default);
        AssertLooksLike(f.Desktop.Capture(1), await second);
        Assert.Equal(1, viewer.CurrentMonitor);

        viewer.SetQuality(200, 2);
        // The pause lets frames already sent at the old setting drain before counting; two seconds
        // at the new setting must then bring between one and six frames.
        await Task.Delay(700);
        var frames = 0;
        viewer.FrameDecoded += _ => Interlocked.Increment(ref frames);
        await Task.Delay(2000);
        Assert.InRange(frames, 1, 6);
    }

    private static void AssertLooksLike(CapturedFrame expected, DecodedFrame actual)
    {
        Assert.Equal((expected.Width, expected.Height), (actual.Width, actual.Height));
        // The centre of each quadrant, away from the edges the codec blurs.
        foreach (var (x, y) in new[] { (1, 1), (3, 1), (1, 3), (3, 3) })
        {
            // Byte offset of the pixel at a quarter-point, four bytes a pixel: for 640 by 360 and
            // (x, y) = (3, 1), row 1*360/4 = 90 and column 3*640/4 = 480 give (90*640 + 480)*4 =
            // 232 320.
            var at = (y * expected.Height / 4 * expected.Width + x * expected.Width / 4) * 4;
            for (var c = 0; c < 3; c++)
                Assert.InRange(actual.Pixels[at + c] - expected.Bgra[at + c], -24, 24);
        }
    }

    [Fact]
    public async Task InputReachesTheHostAndClipboardCrossesBothWays()
    {
        await using var f = await StartAsync();
        var viewer = await f.ConnectAsync();
        // Subscribed before the host sets its clipboard, so the text cannot be missed.
        var received = Next<string>(h => viewer.ClipboardReceived += h);
        f.Desktop.SetClipboardText("from the host");
        Assert.Equal("from the host", await received);
        viewer.SendMouseButton(1, 10, 20, MouseButtonKind.X1, true);
        viewer.SendKey(0x1E, false, true, null, 0x41);
        viewer.SendSpecial(SpecialActionKind.CtrlAltDel);
        // The special action is sent last, so the recorded inputs are checked once it has arrived.
        await Until(() => f.Desktop.Specials.Count == 1);
        lock (f.Desktop.Inputs)
        {
            Assert.Collection(f.Desktop.Inputs,
                m => Assert.Equal((MouseButtonKind.X1, 1, 10, 20), m is MouseButton b ? (b.Button, b.MonitorIndex, b.X, b.Y) : default),
                m => Assert.Equal((ushort)0x1E, Assert.IsType<KeyEvent>(m).ScanCode));
        }
        Assert.Equal(SpecialActionKind.CtrlAltDel, f.Desktop.Specials.Single());
    }
}
