/*
 * Unit checks of the core rules that need no server: the message codec, the access proof, the SDP
 * and relay signatures, device number text, the password policy and the file pin store. Each rule
 * is driven directly with fixed or freshly generated inputs, and both accepted and rejected cases
 * are asserted.
 */
using System.Security.Cryptography;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;

namespace TaltaVel.Tests;

public class CoreRulesTests
{
    // ProtocolCodec

    [Fact]
    public void CodecRoundTripsAMessage()
    {
        var back = Assert.IsType<SetQuality>(ProtocolCodec.Decode(ProtocolCodec.Encode(new SetQuality { TargetKbps = 800, MaxFps = 30 })));
        Assert.Equal((800, 30), (back.TargetKbps, back.MaxFps));
    }

    [Fact]
    public void CodecKeepsUnknownTypesAndRejectsBadFrames()
    {
        // The first two bytes become the type and the rest the body, so an unrecognised type
        // 0xFFFF is kept as an UnknownMessage with its body byte untouched instead of being
        // refused.
        var unknown = Assert.IsType<UnknownMessage>(ProtocolCodec.Decode(new byte[] { 0xFF, 0xFF, 0x90 }));
        Assert.Equal((MessageType)0xFFFF, unknown.Type);
        Assert.Equal(new byte[] { 0x90 }, unknown.Body);
        // A known type whose body cannot be read as that message throws rather than falling back
        // to UnknownMessage, and so does a one-byte frame, too short for a type.
        Assert.Throws<ProtocolException>(() => ProtocolCodec.Decode(new byte[] { (byte)MessageType.SetQuality, 0, 0xC1 }));
        Assert.Throws<ProtocolException>(() => ProtocolCodec.Decode(new byte[] { 1 }));
    }

    // AccessProofCalculator

    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32), NonceV = AccessProofCalculator.NewNonce(), NonceH = AccessProofCalculator.NewNonce();

    [Fact]
    public void ViewerAndHostProofsDifferAndVerify()
    {
        var viewer = AccessProofCalculator.ComputeViewerProof(Key, NonceV, NonceH, "sha-256 aa", "sha-256 bb");
        var host = AccessProofCalculator.ComputeHostProof(Key, NonceV, NonceH, "sha-256 aa", "sha-256 bb");
        Assert.NotEqual(viewer, host);
        // Fingerprints are normalised first: upper case and a doubled space in the first one still
        // give a proof that verifies against the lower-case original.
        Assert.True(AccessProofCalculator.Verify(viewer, AccessProofCalculator.ComputeViewerProof(Key, NonceV, NonceH, "SHA-256  AA", "sha-256 bb")));
    }

    [Fact]
    public void ProofIsBoundToNoncesAndFingerprints()
    {
        var proof = AccessProofCalculator.ComputeViewerProof(Key, NonceV, NonceH, "sha-256 aa", "sha-256 bb");
        Assert.False(AccessProofCalculator.Verify(proof, AccessProofCalculator.ComputeViewerProof(Key, NonceV, NonceH, "sha-256 aa", "sha-256 bc")));
        // Swapping the two nonces changes the proof, so each nonce holds a fixed place in the
        // input.
        Assert.False(AccessProofCalculator.Verify(proof, AccessProofCalculator.ComputeViewerProof(Key, NonceH, NonceV, "sha-256 aa", "sha-256 bb")));
        Assert.False(AccessProofCalculator.Verify(proof, null));
        Assert.False(AccessProofCalculator.Verify(proof, proof[..16]));
    }

    /// <summary>
    /// Neighbouring device numbers with the same secret must give different keys.
    /// </summary>
    [Fact]
    public void DerivedKeyDependsOnDeviceNumber()
        => Assert.NotEqual(AccessProofCalculator.DeriveKey("secret", 100_000_001), AccessProofCalculator.DeriveKey("secret", 100_000_002));

    // SdpBinding

    [Fact]
    public void SdpBindingVerifiesOnlyTheSignedFingerprints()
    {
        using var key = DeviceKeyPair.Generate();
        var id = Guid.NewGuid();
        // Signed over upper-case fingerprints, the signature still verifies with lower-case ones,
        // while one changed hex digit fails it.
        var sig = SdpBinding.Sign(key, id, "sha-256 AA:BB", "sha-256 CC:DD");
        Assert.True(SdpBinding.Verify(key.ExportPublicKeySpki(), id, "sha-256 aa:bb", "sha-256 cc:dd", sig));
        Assert.False(SdpBinding.Verify(key.ExportPublicKeySpki(), id, "sha-256 AA:BB", "sha-256 CC:DE", sig));
    }

    [Fact]
    public void ExtractsFingerprintFromSdp()
    {
        // Only the a=fingerprint line is picked out, returned in lower case; a null SDP yields
        // null instead of throwing.
        Assert.Equal("sha-256 ab:cd", SdpBinding.ExtractFingerprint("v=0\r\ns=-\r\na=fingerprint:sha-256 AB:CD\r\nm=application 9\r\n"));
        Assert.Null(SdpBinding.ExtractFingerprint(null));
    }

    // RelayHandshake

    [Fact]
    public void RelayHandshakeSignsAndBothSidesDeriveTheSameKeys()
    {
        using var key = DeviceKeyPair.Generate();
        using var v = RelayHandshake.NewEphemeral();
        using var h = RelayHandshake.NewEphemeral();
        byte[] vPub = v.ExportSubjectPublicKeyInfo(), hPub = h.ExportSubjectPublicKeyInfo();
        var id = Guid.NewGuid();
        var sig = RelayHandshake.Sign(key, id, vPub, hPub);
        Assert.True(RelayHandshake.Verify(key.ExportPublicKeySpki(), id, vPub, hPub, sig));
        Assert.False(RelayHandshake.Verify(key.ExportPublicKeySpki(), Guid.NewGuid(), vPub, hPub, sig));

        // Each side combines its own ephemeral key with the other's public key, the same id and
        // the same key order, and both arrive at the same pair of directional keys, which must
        // differ from each other.
        var viewer = RelayHandshake.DeriveKeys(v, hPub, id, vPub, hPub);
        var host = RelayHandshake.DeriveKeys(h, vPub, id, vPub, hPub);
        Assert.Equal(viewer.ViewerToHost, host.ViewerToHost);
        Assert.Equal(viewer.HostToViewer, host.HostToViewer);
        Assert.NotEqual(viewer.ViewerToHost, viewer.HostToViewer);
        Assert.True(RelayHandshake.IsValidEphemeral(vPub));
        Assert.False(RelayHandshake.IsValidEphemeral(new byte[] { 1, 2, 3 }));
    }

    // DeviceNumber

    [Fact]
    public void DeviceNumberFormatsAndParses()
    {
        // Nine digits format as three space-separated groups of three; 99 is outside the range and
        // throws.
        Assert.Equal("349 812 704", DeviceNumber.Format(349_812_704));
        Assert.Throws<ArgumentOutOfRangeException>(() => DeviceNumber.Format(99));
        foreach (var text in new[] { "349812704", "349 812 704", "349-812.704" })
            Assert.True(DeviceNumber.TryParse(text, out var n) && n == 349_812_704, text);
        // Null, blank, a letter, ten digits, eight digits and a leading zero all fail, so only
        // nine digits starting with 1 to 9 pass, with spaces, hyphens or dots ignored.
        foreach (var text in new[] { null, " ", "34981270x", "3498127041", "34981270", "012345678" })
            Assert.False(DeviceNumber.TryParse(text, out _), text);
    }

    // PasswordPolicy

    [Fact]
    public void PasswordNeedsLengthAndThreeClasses()
    {
        Assert.False(PasswordPolicy.IsAcceptable("Ab1!", out var reason));
        Assert.Contains("12", reason);
        Assert.False(PasswordPolicy.IsAcceptable(null, out _));
        Assert.False(PasswordPolicy.IsAcceptable("abcdefghijk1", out reason));
        Assert.Contains("three", reason);
        // Fifteen characters of lower case, spaces and one digit pass, so a space counts toward
        // the classes; success leaves the reason null.
        Assert.True(PasswordPolicy.IsAcceptable("correct horse 7", out reason));
        Assert.Null(reason);
    }

    // FileKeyPinStore

    [Fact]
    public async Task PinStorePinsFirstUseAndReportsMismatchUntilReplaced()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var store = new FileKeyPinStore(Path.Combine(dir, "pins.json"));
            Assert.Equal(PinCheckResult.FirstUse, await store.CheckAndPinAsync(349_812_704, "aa"));
            // Pins compare case-insensitively: "AA" matches the stored "aa".
            Assert.Equal(PinCheckResult.Match, await store.CheckAndPinAsync(349_812_704, "AA"));
            Assert.Equal(PinCheckResult.Mismatch, await store.CheckAndPinAsync(349_812_704, "bb"));
            await store.ReplacePinAsync(349_812_704, "bb");
            // A fresh store over the same file sees the replaced pin, so ReplacePinAsync writes
            // through to pins.json.
            Assert.Equal(PinCheckResult.Match, await new FileKeyPinStore(Path.Combine(dir, "pins.json")).CheckAndPinAsync(349_812_704, "bb"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
