using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace TaltaVel.Viewer.Services;

/// <summary>
/// Switches the viewer's colour theme at runtime. Themes are plain
/// <c>ResourceDictionary</c> files under Themes/Palettes; choosing one swaps the
/// palette dictionary in the application's merged-dictionaries list and
/// remembers the choice in the registry.
/// </summary>
public static class ThemeManager
{
    public const string DefaultId = "Ocean";

    private const string RegistryKey = "Software\\TaltaVel";
    private const string RegistryValue = "Theme";

    /// <summary>Raised after a theme is applied, with the theme id.</summary>
    public static event Action<string>? Changed;

    public sealed record Theme(string Id, string Name, Color Primary, Color Secondary);

    public static readonly IReadOnlyList<Theme> Themes =
    [
        new("Ocean", "Ocean Coral", Rgb(15, 118, 110), Rgb(201, 71, 31)),
        new("Indigo", "Electric Indigo", Rgb(79, 70, 229), Rgb(132, 204, 22)),
        new("Sunset", "Sunset", Rgb(194, 65, 12), Rgb(190, 24, 93)),
        new("Midnight", "Midnight Neon", Rgb(34, 211, 238), Rgb(244, 114, 182)),
        new("Mint", "Fresh Mint", Rgb(4, 120, 87), Rgb(245, 158, 11)),
    ];

    public static string CurrentId { get; private set; } = DefaultId;

    /// <summary>Apply the theme saved in settings, before any window is shown.</summary>
    public static void ApplySaved()
    {
        string? saved = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // A missing key gives null, and a non-string value gives null through the cast.
            saved = key?.GetValue(RegistryValue) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Fall back to the default theme.
        }
        // Not saved back, since the value came from the registry. An unknown or missing value
        // falls through to Ocean.
        Apply(saved ?? DefaultId, save: false);
    }

    /// <summary>Swap the palette dictionary for the given theme and remember it.</summary>
    public static void Apply(string id, bool save = true)
    {
        // An unrecognised id falls back to the first theme. The canonical Id casing is what gets
        // stored and raised.
        var theme = Themes.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];
        var palette = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/Palettes/{theme.Id}.xaml", UriKind.Absolute),
        };

        // Replace the current palette in place, or put the first one at the front.
        var merged = Application.Current.Resources.MergedDictionaries;
        // The palette is found by "/Palettes/" in its source, and only the first match is
        // replaced.
        var existing = merged.ToList().FindIndex(d => d.Source?.OriginalString.Contains("/Palettes/", StringComparison.OrdinalIgnoreCase) == true);
        if (existing >= 0)
        {
            merged[existing] = palette;
        }
        else
        {
            // Inserted first so that later merged dictionaries, which take precedence in WPF
            // lookups, can still override palette keys.
            merged.Insert(0, palette);
        }

        // Set before saving, so a registry failure leaves the theme active for this session only.
        CurrentId = theme.Id;
        if (save)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                key.SetValue(RegistryValue, theme.Id);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // The theme still applies for this session.
            }
        }
        Changed?.Invoke(theme.Id);
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
}
