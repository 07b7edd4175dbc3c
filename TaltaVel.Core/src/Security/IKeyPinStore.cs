namespace TaltaVel.Core.Security;

public interface IKeyPinStore
{
    Task<PinCheckResult> CheckAndPinAsync(long deviceNumber, string fingerprint, CancellationToken ct = default);
    Task<string?> GetPinnedAsync(long deviceNumber, CancellationToken ct = default);
    Task ReplacePinAsync(long deviceNumber, string fingerprint, CancellationToken ct = default);
}

public enum PinCheckResult
{
    /// <summary>No fingerprint was stored for this device yet; the caller should pin it now.</summary>
    FirstUse,
    /// <summary>Stored and presented fingerprints are identical.</summary>
    Match,
    /// <summary>Stored and presented fingerprints differ.</summary>
    Mismatch,
}
