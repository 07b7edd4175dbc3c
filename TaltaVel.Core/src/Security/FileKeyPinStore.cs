/*
 * Keeps a trust-on-first-use map from device number to key fingerprint in a JSON file. Every
 * public call holds one shared semaphore while it reloads the whole file, and the writing calls
 * save the whole map back. Calls on the same instance therefore never interleave their
 * read-modify-write. The first fingerprint seen for a device is stored, and later ones are
 * compared against it until ReplacePinAsync overwrites it.
 */
using System.Text.Json;

namespace TaltaVel.Core.Security;

/// <summary>Simple JSON-file-backed pin store (deviceNumber -> fingerprint).</summary>
public sealed class FileKeyPinStore : IKeyPinStore
{
    private readonly string _filePath;
    private readonly SemaphoreSlim _lock;

    public FileKeyPinStore(string filePath)
    {
        _filePath = filePath;
        _lock = new SemaphoreSlim(1, 1);
    }

    public async Task<PinCheckResult> CheckAndPinAsync(long deviceNumber, string fingerprint, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pins = await LoadAsync(ct).ConfigureAwait(false);
            // Keys are invariant-culture decimal strings, so device 42 is stored as "42" under
            // every locale.
            var key = deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The comparison ignores case, so a stored "AB12" matches a presented "ab12". Any
            // other difference is a mismatch, and the stored pin is left unchanged.
            if (pins.TryGetValue(key, out var existing))
                return string.Equals(existing, fingerprint, StringComparison.OrdinalIgnoreCase)
                    ? PinCheckResult.Match
                    : PinCheckResult.Mismatch;

            // Only a device with no pin reaches this line. Its fingerprint is saved at once and
            // reported as first use.
            pins[key] = fingerprint;
            await SaveAsync(pins, ct).ConfigureAwait(false);
            return PinCheckResult.FirstUse;
        }
        finally { _lock.Release(); }
    }

    public async Task<string?> GetPinnedAsync(long deviceNumber, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pins = await LoadAsync(ct).ConfigureAwait(false);
            return pins.TryGetValue(deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), out var fp) ? fp : null;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Unlike CheckAndPinAsync, this writes without comparing, replacing any existing pin.
    /// </summary>
    public async Task ReplacePinAsync(long deviceNumber, string fingerprint, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pins = await LoadAsync(ct).ConfigureAwait(false);
            pins[deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)] = fingerprint;
            await SaveAsync(pins, ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        await using var fs = File.OpenRead(_filePath);
        // A file that holds JSON null yields null here and is treated as empty. Malformed JSON
        // throws to the caller.
        var loaded = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(fs, cancellationToken: ct).ConfigureAwait(false);
        return loaded ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private async Task SaveAsync(Dictionary<string, string> pins, CancellationToken ct)
    {
        // temp-then-Move: a crash mid-write would otherwise leave a truncated JSON that the next
        // LoadAsync throws on, wedging every CheckAndPin from then on.
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var tmp = _filePath + ".tmp";
        await using (var fs = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(fs, pins, new JsonSerializerOptions { WriteIndented = true }, ct)
                .ConfigureAwait(false);
        }
        File.Move(tmp, _filePath, overwrite: true);
    }
}
