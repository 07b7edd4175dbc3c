using System.Text.Json;

namespace TaltaVel.Core.Security;

/// <summary>
/// Trwałe przechowywanie powiązań nrUrzadzenia→fingerprint w pliku JSON.
/// Zapis atomowy (tmp + rename).
/// </summary>
public sealed class FileKeyPinStore : IKeyPinStore
{
    private readonly string _filePath;
    private readonly SemaphoreSlim _lock;

    public FileKeyPinStore(string filePath)
    {
        _filePath = filePath;
        _lock = new SemaphoreSlim(1, 1);
    }

    public async Task<PinCheckResult> CheckAndPinAsync(
        long deviceNumber, string fingerprint, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pins = await LoadAsync(ct).ConfigureAwait(false);
            var key = deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (pins.TryGetValue(key, out var known))
                return string.Equals(known, fingerprint, StringComparison.OrdinalIgnoreCase)
                    ? PinCheckResult.Match
                    : PinCheckResult.Mismatch;

            // FirstUse.
            pins[key] = fingerprint;
            await SaveAsync(pins, ct).ConfigureAwait(false);
            return PinCheckResult.FirstUse;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<string?> GetPinnedAsync(long deviceNumber, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pins = await LoadAsync(ct).ConfigureAwait(false);
            return pins.TryGetValue(
                deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), out var fp)
                    ? fp : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ReplacePinAsync(
        long deviceNumber, string fingerprint, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pins = await LoadAsync(ct).ConfigureAwait(false);
            pins[deviceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)] = fingerprint;
            await SaveAsync(pins, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
            return new Dictionary<string, string>(StringComparer.Ordinal);

        await using var fs = File.OpenRead(_filePath);
        var loaded = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(fs, cancellationToken: ct)
                     .ConfigureAwait(false);
        return loaded ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private async Task SaveAsync(Dictionary<string, string> pins, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var tmp = _filePath + ".tmp";
        await using (var fs = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(fs, pins, new JsonSerializerOptions { WriteIndented = true }, ct)
                .ConfigureAwait(false);
        }
        File.Move(tmp, _filePath, overwrite: true);
    }
}
