using System.Reflection;

namespace TaltaVel.Core.Protocol;

/// <summary>
/// Ciąg <c>produkt/wersja (system)</c> identyfikujący klienta.
/// Wartość obliczana raz na proces.
/// </summary>
public static class ClientUserAgent
{
    public static string Value { get; } = Build();

    private static string Build()
    {
        AssemblyName? entry = Assembly.GetEntryAssembly()?.GetName();
        var product = (entry?.Name ?? "TaltaVel").Replace('.', '-');
        var version = entry?.Version?.ToString(3) ?? "0.0.0";
        var os = Environment.OSVersion.VersionString.Replace("Microsoft ", "", StringComparison.Ordinal);
        return $"{product}/{version} ({os})";
    }
}
