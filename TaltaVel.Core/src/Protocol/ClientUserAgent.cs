using System.Reflection;

namespace TaltaVel.Core.Protocol;

/// <summary>
/// The client's User-Agent: "&lt;app&gt;/&lt;version&gt; (&lt;os&gt;)".
/// </summary>
public static class ClientUserAgent
{
    /// <summary>
    /// Built once per process, on first use of the type.
    /// </summary>
    public static string Value { get; } = Build();

    private static string Build()
    {
        // Dots become dashes, so "TaltaVel.Viewer" gives "TaltaVel-Viewer". A null entry
        // assembly falls back to the default name.
        var name = (Assembly.GetEntryAssembly()?.GetName().Name ?? "TaltaVel").Replace('.', '-');
        // "major.minor.patch" without the fourth part; falls back to 0.0.0 when there is no version.
        string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        // "Microsoft Windows NT 10.0…" becomes "Windows NT 10.0…".
        return $"{name}/{version} ({Environment.OSVersion.VersionString.Replace("Microsoft ", "", StringComparison.Ordinal)})";
    }
}
