/*
 * Both peer transports are exercised end to end inside one process, with every wait bounded by the
 * shared timeout. The WebRTC test negotiates an offering host and an answering viewer directly. It
 * then checks, in turn, the connection, the fingerprint binding, a control message, a video frame,
 * a key-frame request and the spread of a close. The relay test joins two RelayPeer instances
 * through send callbacks that call each other's Receive. Keys come from one ephemeral handshake,
 * and the test checks fragmentation and replay rejection.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Transport;

namespace TaltaVel.Tests;

public class TransportTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Continuations run asynchronously, so completing a source inside a transport callback does
    /// not resume the awaiting test on that callback's thread.
    /// </summary>
    private static TaskCompletionSource<T> Tcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Offer, answer and candidates exchanged in-process, as the signaling hub would carry them.
    private static async Task<(WebRtcPeer Host, WebRtcPeer Viewer)> NegotiateAsync()
    {
        var host = new WebRtcPeer(new() { Role = PeerRole.Offerer, SendVideo = true }, NullLogger.Instance);
        var viewer = new WebRtcPeer(new() { Role = PeerRole.Answerer, ReceiveVideo = true }, NullLogger.Instance);
        // Wired before the answer is created, so candidates the viewer gathers while answering are
        // not missed.
        viewer.IceCandidateReady += host.AddRemoteIceCandidate;
        // The host's offer feeds the viewer's answer, which the host then applies; the nested
        // awaits enforce that order.
        host.ApplyAnswer(await viewer.CreateAnswerAsync(await host.CreateOfferAsync()));
        return (host, viewer);
    }

    [Fact]
    public async Task WebRtcPeersCarryControlVideoKeyFrameRequestsAndClose()
    {
        var (host, viewer) = await NegotiateAsync();
        using var _ = host;
        using var __ = viewer;
        Assert.True(await viewer.Connected.WaitAsync(Timeout));
        Assert.True(await host.Connected.WaitAsync(Timeout));
        Assert.Equal(ConnectionPath.Direct, viewer.DetectConnectionPath());
        Assert.StartsWith("sha-256 ", host.LocalBinding);
        // The fingerprint the viewer records for its remote must equal the one the host advertises
        // for itself.
        Assert.Equal(host.LocalBinding, viewer.RemoteBinding);

        var message = Tcs<IProtocolMessage>();
        (await viewer.ControlChannel.WaitAsync(Timeout)).MessageReceived += d => message.TrySetResult(ProtocolCodec.Decode(d));
        (await host.ControlChannel.WaitAsync(Timeout)).Send(new ClipboardText { Text = "hi" });
        Assert.Equal("hi", Assert.IsType<ClipboardText>(await message.Task.WaitAsync(Timeout)).Text);

        var frame = Tcs<byte[]>();
        viewer.VideoFrameReceived += (_, f) => frame.TrySetResult(f);
        Assert.True(host.IsVideoReady);
        host.SendVideoFrame(3000, [1, 2, 3]);
        // The payload must arrive unchanged, byte for byte.
        Assert.Equal([1, 2, 3], await frame.Task.WaitAsync(Timeout));

        var keyFrame = Tcs<bool>();
        host.KeyFrameRequested += () => keyFrame.TrySetResult(true);
        viewer.RequestKeyFrame();
        // The await alone is the check; a timeout throws and fails the test.
        await keyFrame.Task.WaitAsync(Timeout);

        var hostState = Tcs<PeerState>();
        host.StateChanged += s => hostState.TrySetResult(s);
        viewer.Close("done");
        // Closing one side must reach the other as Closed, not Failed.
        Assert.Equal(PeerState.Closed, await hostState.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task RelayPeersRoundTripFragmentedMessageAndRejectReplay()
    {
        var id = Guid.NewGuid();
        using var v = RelayHandshake.NewEphemeral();
        using var h = RelayHandshake.NewEphemeral();
        // Each DeriveKeys call gets its own private key, the other side's public key, and both
        // public keys in the same viewer-then-host order, so both sides derive matching keys.
        byte[] vPub = v.ExportSubjectPublicKeyInfo(), hPub = h.ExportSubjectPublicKeyInfo();
        // Declared before the viewer so the viewer's send callback can reach the host, which is
        // assigned only afterwards.
        RelayPeer? host = null;
        var toHost = new ConcurrentQueue<byte[]>();
        using var viewer = new RelayPeer(id, true, RelayHandshake.DeriveKeys(v, hPub, id, vPub, hPub), null, null,
            f => { toHost.Enqueue(f); host!.Receive(f); return Task.CompletedTask; }, NullLogger.Instance);
        using var hostPeer = host = new RelayPeer(id, false, RelayHandshake.DeriveKeys(h, vPub, id, vPub, hPub), null, null,
            f => { viewer.Receive(f); return Task.CompletedTask; }, NullLogger.Instance);

        // Twice MaxFragment plus 100 bytes needs at least three fragments: two full ones and one
        // of 100 bytes.
        var big = RandomNumberGenerator.GetBytes(RelayPeer.MaxFragment * 2 + 100);
        var got = Tcs<byte[]>();
        (await host.FileChannel).MessageReceived += d => got.TrySetResult(d);
        (await viewer.FileChannel).Send(big);
        Assert.Equal(big, await got.Task.WaitAsync(Timeout));
        Assert.True(toHost.Count >= 3);

        // Delivering an already accepted frame again is a replay, and the host must move to
        // Failed.
        host.Receive(toHost.First());
        Assert.Equal(PeerState.Failed, host.State);
    }
}
