using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace TaltaVel.Setup;

/// <summary>
/// Checks the prerequisites TaltaVel needs on this PC. The graphical wizard shows them in a window
/// and continues once everything required is in place; a silent install refuses with the list of
/// missing items.
///
/// Not everything is reported as a blocking error: screen capture support and the 64-bit build are
/// only notes. The Visual C++ redistributable is a native DLL, so the check is whether the loader
/// can find it, which is what the codec needs at run time.
/// </summary>
public static class SetupRequirements
{
    /// <summary>Windows 10 version 2004.</summary>
    private static readonly Version MinimumWindows = new(10, 0, 19041);

    /// <summary>
    /// 500 MiB, that is 524,288,000 bytes, compared against the space available to the current
    /// user.
    /// </summary>
    private const long MinimumFreeBytes = 500L * 1024 * 1024;

    public sealed record Item(
        string Name,
        bool Met,
        bool Required,
        string Detail,
        string? LinkText = null,
        string? LinkUrl = null);

    /// <summary>
    /// Reports every prerequisite. <paramref name="serverUrl"/> only has to be known for the note that
    /// points at the 64-bit build; without it the note still appears, just without a link to it.
    /// </summary>
    public static IReadOnlyList<Item> Check(string? serverUrl)
    {
        var items = new List<Item>();

        var version = Environment.OSVersion.Version;
        // Version compares field by field, so build 19045 passes and build 18363 fails. The
        // supplied minimum has no revision, so 10.0.19041.0 still counts as at least the minimum.
        items.Add(version >= MinimumWindows
            ? new Item("Windows 10 version 2004 or later", true, Required: true,
                $"This PC runs Windows build {version.Build}.")
            : new Item("Windows 10 version 2004 or later", false, Required: true,
                $"This PC runs Windows build {version.Build}. Update Windows, then run setup again.",
                "Open Windows Update", "ms-settings:windowsupdate"));

        var architecture = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "x86" : "x64";
        items.Add(HasVisualCppRuntime()
            ? new Item($"Microsoft Visual C++ Redistributable ({architecture})", true, true,
                "Installed. Needed for the video codec.")
            : new Item($"Microsoft Visual C++ Redistributable ({architecture})", false, true,
                $"Not installed. TaltaVel needs it to show and send the screen. Download and run " +
                $"vc_redist.{architecture}.exe from Microsoft (it asks for administrator approval), then " +
                $"come back to this window.",
                $"Download vc_redist.{architecture}.exe",
                $"https://aka.ms/vs/17/release/vc_redist.{architecture}.exe"));

        var freeBytes = FreeBytes();
        // When the space cannot be measured, the row counts as met, so an unreadable drive never
        // blocks setup. The detail divides by 1,048,576, so 524,288,000 bytes shows as "500 MB".
        items.Add(freeBytes is null or >= MinimumFreeBytes
            ? new Item("500 MB free disk space", true, Required: true,
                freeBytes is { } b ? $"{b / (1024 * 1024):N0} MB free." : "Could not be measured; continuing.")
            : new Item("500 MB free disk space", false, Required: true,
                $"Only {freeBytes / (1024 * 1024):N0} MB free on the system drive. Free up space, then come " +
                $"back to this window.",
                "Open Storage settings", "ms-settings:storagesense"));

        if (!IsScreenCaptureSupported())
        {
            items.Add(new Item("Screen capture", false, Required: false,
                "Windows on this PC does not offer screen capture, so others cannot see this screen. You can " +
                "still connect to other computers."));
        }

        // A 32-bit process on 64-bit Windows: point at the 64-bit build on the chosen server instead
        // of switching silently.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X86 && Environment.Is64BitOperatingSystem)
        {
            items.Add(new Item("64-bit TaltaVel recommended", false, Required: false,
                "This PC runs 64-bit Windows. The 64-bit TaltaVel is faster here, but this 32-bit version " +
                "also works.",
                serverUrl is null ? null : "Download the 64-bit version",
                serverUrl is null ? null : serverUrl.TrimEnd('/') + "/downloads/taltavel"));
        }

        return items;
    }

    /// <summary>The Visual C++ runtime that the codec links against.</summary>
    private static bool HasVisualCppRuntime()
    {
        // Only presence matters. The search is limited to System32, and the handle is released at
        // once so each periodic re-check does not hold another reference.
        if (NativeLibrary.TryLoad("vcruntime140.dll", typeof(SetupRequirements).Assembly, DllImportSearchPath.System32, out var handle))
        {
            NativeLibrary.Free(handle);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Free space on the drive that holds the local application data, or null when it cannot be measured.
    /// </summary>
    private static long? FreeBytes()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // The root of the local application data folder, for example "C:\", selects the drive
            // to measure.
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static bool IsScreenCaptureSupported()
    {
        // Any failure of the query counts as supported, so the optional note only appears when
        // Windows answers no.
        try { return Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported(); }
        catch (Exception) { return true; }
    }

    /// <summary>Opens a link and falls back to the clipboard when Windows has no handler for it.</summary>
    internal static void Open(string url)
    {
        try
        {
            // UseShellExecute hands ms-settings: and https links to their registered handlers;
            // without it the string would be started as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Clipboard.SetText(url);
            MessageBox.Show("The link could not be opened, so it was copied. Paste it into your browser:\n\n" + url,
                "TaltaVel Setup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Shows the checklist and, once everything required is in place, lets the wizard continue.
    ///
    /// The window re-checks every few seconds, so installing Visual C++ or freeing space in Settings
    /// turns the matching row green without the administrator having to press anything.
    /// </summary>
    private sealed class RequirementsWindow : Window
    {
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x5C, 0x5C, 0x5C));
        private static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(0x0E, 0x70, 0x0E));
        private static readonly Brush Missing = new SolidColorBrush(Color.FromRgb(0xB3, 0x1B, 0x1B));
        private static readonly Brush Advice = new SolidColorBrush(Color.FromRgb(0x7A, 0x4A, 0x00));

        private readonly string? _serverUrl;
        private readonly StackPanel _list;
        private readonly TextBlock _summary;
        private readonly Button _continue;
        private readonly DispatcherTimer _timer;
        private bool _hadMissingRequired;

        public RequirementsWindow(string productName, string? serverUrl, IReadOnlyList<Item> items)
        {
            _serverUrl = serverUrl;
            _list = new StackPanel();
            _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Foreground = Muted };
            _continue = new Button { Content = "Continue installation", IsDefault = true, Padding = new Thickness(14, 6, 14, 6), MinWidth = 170 };
            // Each tick runs the full Check again, including the DLL probe and the drive query.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

            Title = productName + " Setup – requirements";
            Width = 600;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = System.Windows.Media.Brushes.White;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 14;
            Foreground = Ink;

            var recheck = new Button { Content = "Check again", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };

            recheck.Click += (_, _) => Refresh(Check(_serverUrl));
            _continue.Click += (_, _) => Finish(true);
            cancel.Click += (_, _) => Finish(false);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            buttons.Children.Add(recheck);
            buttons.Children.Add(_continue);
            buttons.Children.Add(cancel);

            var root = new StackPanel { Margin = new Thickness(24) };
            root.Children.Add(new TextBlock
            {
                Text = "Before installing, this PC needs a few things",
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
            });
            root.Children.Add(_summary);
            root.Children.Add(_list);
            root.Children.Add(buttons);
            Content = root;

            // The first render uses the list passed in, so the window does not sit empty for the
            // first three seconds. It also sets _hadMissingRequired before any tick runs.
            Refresh(items);

            _timer.Tick += (_, _) => Refresh(Check(_serverUrl));
            _timer.Start();
            // Stopping here covers closing through the title bar, which does not go through
            // Finish.
            Closed += (_, _) => _timer.Stop();
        }

        private void Finish(bool result)
        {
            // The timer stops before DialogResult is set. Setting DialogResult closes the modal
            // window, and a later tick must not call Finish on a closed window.
            _timer.Stop();
            DialogResult = result;
        }

        private void Refresh(IReadOnlyList<Item> items)
        {
            // Only required items decide the state; notes never disable Continue.
            var missingRequired = items.Any(i => i.Required && !i.Met);

            // Something required was missing and is now in place: continue without waiting for a click.
            if (_hadMissingRequired && !missingRequired)
            {
                Finish(true);
                return;
            }
            if (missingRequired)
            {
                // This flag is never cleared. The next refresh with nothing required missing
                // finishes the dialog instead.
                _hadMissingRequired = true;
            }

            _continue.IsEnabled = !missingRequired;
            _summary.Text = missingRequired
                ? "Install the missing items using the links below. This window checks again every few " +
                  "seconds and continues the installation as soon as everything is in place."
                : "Everything required is in place. Review the notes below, then continue.";

            // Rows are rebuilt from scratch on each refresh, in the order Check produces them.
            _list.Children.Clear();
            foreach (var item in items)
            {
                _list.Children.Add(Row(item));
            }
        }

        private UIElement Row(Item item)
        {
            // There are three states: met items are OK, unmet required items are Missing, and
            // unmet optional items are Note.
            var (mark, color) = item.Met ? ("OK", Ok)
                : item.Required ? ("Missing", Missing)
                : ("Note", Advice);

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var status = new TextBlock
            {
                Text = (item.Met ? "✓ " : item.Required ? "✗ " : "! ") + mark,
                Foreground = color,
                FontWeight = System.Windows.FontWeights.SemiBold,
            };
            Grid.SetColumn(status, 0);
            grid.Children.Add(status);

            var label = new StackPanel();
            label.Children.Add(new TextBlock
            {
                Text = item.Name,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
            label.Children.Add(new TextBlock
            {
                Text = item.Detail,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });

            // Links only appear while an item is unmet. LinkUrl must be an absolute URI, or the
            // Uri constructor throws.
            if (!item.Met && item.LinkUrl is { } url)
            {
                var link = new Hyperlink(new Run(item.LinkText ?? url)) { NavigateUri = new Uri(url), ToolTip = url };
                // Marking the event handled stops WPF's own navigation, so Open alone decides
                // between the shell and the clipboard.
                link.RequestNavigate += (_, e) => { Open(e.Uri.OriginalString); e.Handled = true; };
                label.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 4, 0, 0) });
            }

            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            return grid;
        }
    }

    /// <summary>
    /// Ensures the prerequisites before the wizard asks anything of the administrator.
    ///
    /// Interactive: shows the checklist and waits until everything required is in place. Cancelled: the
    /// wizard ends without having installed anything. Silent: throws with the missing required items.
    ///
    /// Returns whether setup may continue.
    /// </summary>
    public static bool Ensure(string productName, string? serverUrl, bool quiet)
    {
        var items = Check(serverUrl);
        // Any unmet item, even an optional note, opens the window in an interactive install.
        if (items.All(i => i.Met))
        {
            return true;
        }

        if (quiet)
        {
            // A silent install ignores notes and only counts required items.
            var missing = items.Where(i => i.Required && !i.Met).ToList();
            if (missing.Count == 0)
            {
                // Notes such as the 64-bit-build hint must not stop an unattended rollout.
                return true;
            }

            // For example: "This PC is missing: 500 MB free disk space
            // (ms-settings:storagesense)".
            throw new InvalidOperationException("This PC is missing: " +
                string.Join("; ", missing.Select(m => m.Name + " (" + m.LinkUrl + ")")));
        }

        // ShowDialog returns bool?. Closing without a result gives null, which counts as not
        // continuing.
        return new RequirementsWindow(productName, serverUrl, items).ShowDialog() == true;
    }
}
