/*
 * Runs the viewer side of a remote session as a WPF window on top of a ViewerSessionEngine. The
 * engine raises state, frame, monitor, clipboard and end events, and the window marshals them onto
 * the UI thread to update status text, the video bitmap and the monitor list. Mouse and keyboard
 * input over the video area is converted to remote pixel coordinates and scan codes and sent back
 * through the engine. Timers drive a once-a-second stats line and a 500 ms clipboard poll. The
 * _ending flag ties together the end button, a remote end and window closing, so the session is
 * ended once and the window closes once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TaltaVel.Client.Core;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;
using TaltaVel.Viewer.Services;
using MouseButton = System.Windows.Input.MouseButton;

namespace TaltaVel.Viewer.Views;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Shared engine; every event handler and UI command goes through it, and OnClosing disposes
    /// it.
    /// </summary>
    private readonly ViewerSessionEngine _engine;
    private readonly SessionAcceptedDto _accepted;
    private readonly ViewerOptions _options;
    /// <summary>
    /// Ticks once a second, so the frame count delta in UpdateStats reads directly as frames per
    /// second.
    /// </summary>
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Keys sent as pressed; ReleaseKeys only signals the host when this set is non-empty.
    /// </summary>
    private readonly HashSet<Key> _keysDown = new();
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Newest decoded frame; later frames overwrite it before Render runs, so only the latest is
    /// drawn.
    /// </summary>
    private DecodedFrame? _latest;
    /// <summary>
    /// 1 while a Render call is queued on the dispatcher, 0 otherwise; changed only with
    /// Interlocked.
    /// </summary>
    private int _renderScheduled;
    private long _framesRendered, _lastFramesRendered;
    /// <summary>
    /// _ending is set by whichever path ends the session first, so EndAsync and the delayed close
    /// each happen at most once.
    /// </summary>
    private bool _ending, _fullScreen;
    /// <summary>
    /// Window state and style saved on entering full screen and restored on leaving it.
    /// </summary>
    private WindowState _prevState;
    private WindowStyle _prevStyle;
    /// <summary>
    /// Last clipboard text known to both sides; comparing against it keeps remote text from being
    /// echoed back.
    /// </summary>
    private string? _lastLocalClipboard;
    private DispatcherTimer? _clipTimer;

    // Keep the viewer's own window out of screen capture, so that a capture of this
    // desktop does not show the session window itself. The native handle exists once
    // OnSourceInitialized runs, hence the call there rather than in the constructor.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    /// <summary>
    /// Maps virtual-key codes to hardware scan codes for the key messages sent to the host.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    /// <summary>
    /// With this mode, extended keys come back with an 0xE0 prefix in the high byte of the result.
    /// </summary>
    private const uint MAPVK_VK_TO_VSC_EX = 4;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // A failure here is only logged; the session still runs, just without the capture
        // exclusion.
        if (!SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE))
        {
            Serilog.Log.Debug("Could not exclude the session window from capture (error {Error})",
                Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Wires engine events and input handlers; all engine events except FrameDecoded are marshalled
    /// with Dispatcher.BeginInvoke, since OnFrame does its own hand-off.
    /// </summary>
    public RemoteSessionWindow(ViewerSessionEngine engine, SessionAcceptedDto accepted, ViewerOptions options)
    {
        InitializeComponent();
        _engine = engine;
        _accepted = accepted;
        _options = options;

        var deviceTitle = string.IsNullOrWhiteSpace(accepted.DeviceAlias)
            ? DeviceNumber.Format(accepted.DeviceNumber)
            : accepted.DeviceAlias + " · " + DeviceNumber.Format(accepted.DeviceNumber);
        Title = "TaltaVel – " + deviceTitle;
        TitleText.Text = deviceTitle;
        // Files may still be null before the engine starts; StartAsync rewrites this line
        // afterwards.
        FileRootText.Text = "Received files: " + (engine.Files?.Root ?? "(not available)");

        _engine.StateChanged += s => Dispatcher.BeginInvoke(() => OnState(s));
        _engine.FrameDecoded += OnFrame;
        _engine.MonitorsChanged += m => Dispatcher.BeginInvoke(() => FillMonitors(m));
        _engine.StreamStarted += s => Dispatcher.BeginInvoke(() =>
        {
            // Syncs the combo box to the monitor the host actually streams; the count check skips
            // indexes the monitor list does not yet contain.
            if (MonitorBox.SelectedIndex != s.MonitorIndex && s.MonitorIndex < MonitorBox.Items.Count)
                MonitorBox.SelectedIndex = s.MonitorIndex;
        });
        _engine.ClipboardReceived += t => Dispatcher.BeginInvoke(() => OnRemoteClipboard(t));
        _engine.Ended += r => Dispatcher.BeginInvoke(() => OnEnded(r));
        _engine.Warning += w => Dispatcher.BeginInvoke(() => StatusText.Text = w);

        VideoHost.MouseMove += Video_MouseMove;
        VideoHost.MouseDown += Video_MouseButton;
        VideoHost.MouseUp += Video_MouseButton;
        VideoHost.MouseWheel += Video_MouseWheel;
        // Focusing the video host on hover is what lets Window_PreviewKey forward keys, since it
        // requires keyboard focus inside VideoHost.
        VideoHost.MouseEnter += (_, _) => VideoHost.Focus();
        PreviewKeyDown += Window_PreviewKey;
        PreviewKeyUp += Window_PreviewKey;
        // A window that loses focus never sees the key-up events, so held keys are released on the
        // host.
        Deactivated += (_, _) => ReleaseKeys();
        _statsTimer.Tick += (_, _) => UpdateStats();
        _statsTimer.Start();
    }

    public async Task StartAsync()
    {
        OverlayTitle.Text = "Connecting…";
        // The relay is mentioned only when some ICE server carries a username, that is,
        // credentials for a relay.
        OverlayText.Text = _accepted.IceServers.Any(s => s.Username != null)
            ? "Negotiating a direct connection, falling back to the relay if needed."
            : "Negotiating a direct connection.";
        try
        {
            await _engine.StartAsync();
            FileRootText.Text = "Received files: " + _engine.Files?.Root;
            if (_engine.Files != null)
                _engine.Files.ProgressChanged += _ => Dispatcher.BeginInvoke(RefreshTransfers);
            // Default bitrate and frame rate are applied only after the engine has started.
            _engine.SetQuality(_options.DefaultKbps, _options.DefaultMaxFps);
            StartClipboardWatch();
        }
        catch (Exception ex)
        {
            OverlayTitle.Text = "Could not connect";
            OverlayText.Text = ex.Message;
            // Leaves the error on the overlay for four seconds; Close then runs OnClosing, which
            // ends and disposes the engine.
            await Task.Delay(4000);
            Close();
        }
    }

    /// <summary>
    /// FrameDecoded is subscribed without dispatcher marshalling, so this only stores the frame and
    /// queues at most one Render at a time.
    /// </summary>
    private void OnFrame(DecodedFrame frame)
    {
        _latest = frame;
        if (Interlocked.Exchange(ref _renderScheduled, 1) == 0)
            Dispatcher.BeginInvoke(Render, DispatcherPriority.Render);
    }

    private void Render()
    {
        // The flag is cleared before drawing, so a frame arriving during WritePixels queues
        // another Render rather than being lost.
        Interlocked.Exchange(ref _renderScheduled, 0);
        if (_latest is not { } frame) return;
        var format = frame.BytesPerPixel == 4 ? PixelFormats.Bgra32 : PixelFormats.Bgr24;
        // A new bitmap is made only when size or pixel format changes, for example after switching
        // to a monitor with another resolution.
        if (_bitmap == null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height || _bitmap.Format != format)
        {
            _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, format, null);
            VideoImage.Source = _bitmap;
        }
        // Stride is Width × BytesPerPixel, e.g. 1920 × 4 = 7680 bytes per row, so Pixels is read
        // as tightly packed rows.
        _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Width * frame.BytesPerPixel, 0);
        _framesRendered++;
        // The first drawn frame hides the connecting or waiting overlay.
        if (OverlayBorder.Visibility == Visibility.Visible)
            OverlayBorder.Visibility = Visibility.Collapsed;
    }

    private void UpdateStats()
    {
        var delta = _framesRendered - _lastFramesRendered;
        _lastFramesRendered = _framesRendered;
        // Bytes become MB in two steps: 5,242,880 / 1024 = 5120, then / 1024.0 = 5.0 MB.
        StatsText.Text = $"{delta} fps · {_engine.RoundTripMs:0} ms · {_engine.Path} · {_engine.BytesReceived / 1024 / 1024.0:0.0} MB received";
    }

    private void OnState(ViewerSessionState state)
    {
        StatusText.Text = state switch
        {
            ViewerSessionState.VerifyingHost => "Verifying host identity…",
            ViewerSessionState.Connected => $"Connected ({_engine.Path}); authenticating…",
            ViewerSessionState.WaitingForPassword => "Waiting for access password…",
            ViewerSessionState.Authenticated => $"Authenticated · {_engine.HostMachineName} · permissions: {_engine.GrantedPermissions}",
            ViewerSessionState.Streaming => $"Streaming from {_engine.HostMachineName} · permissions: {_engine.GrantedPermissions}",
            ViewerSessionState.Ended => "Session ended",
            _ => state.ToString(),
        };
        // Once authenticated, the overlay stays up but now says that video is awaited, until
        // Render hides it.
        if (state == ViewerSessionState.Authenticated)
        {
            OverlayTitle.Text = "Waiting for video…";
            OverlayText.Text = "";
        }
    }

    private void FillMonitors(IReadOnlyList<MonitorInfo> monitors)
    {
        // Clearing can raise SelectionChanged with index -1, which Monitor_Changed ignores.
        MonitorBox.Items.Clear();
        foreach (var m in monitors)
            MonitorBox.Items.Add(new ComboBoxItem { Content = $"{m.Index + 1}: {m.Width}×{m.Height}" + (m.IsPrimary ? " (primary)" : "") });
        // Labels are 1-based, and the selection is clamped, so a stale CurrentMonitor of 5 with
        // two monitors selects index 1.
        if (monitors.Count > 0)
            MonitorBox.SelectedIndex = Math.Clamp(_engine.CurrentMonitor, 0, monitors.Count - 1);
    }

    /// <summary>
    /// Scales from displayed size to bitmap pixels: a 1920-pixel-wide frame shown 960 wide gives
    /// scaleX 2, so p.X 100.4 maps to x 201.
    /// </summary>
    private bool TryMapToRemote(MouseEventArgs e, out int x, out int y)
    {
        x = y = 0;
        if (_bitmap == null || VideoImage.ActualWidth <= 0 || VideoImage.ActualHeight <= 0) return false;
        var p = e.GetPosition(VideoImage);
        var scaleX = _bitmap.PixelWidth / VideoImage.ActualWidth;
        var scaleY = _bitmap.PixelHeight / VideoImage.ActualHeight;
        x = (int)Math.Round(p.X * scaleX);
        y = (int)Math.Round(p.Y * scaleY);
        // Points outside the picture, such as letterbox margins, return false and no input is
        // sent.
        return x >= 0 && y >= 0 && x < _bitmap.PixelWidth && y < _bitmap.PixelHeight;
    }

    private void Video_MouseMove(object? sender, MouseEventArgs e)
    {
        if (TryMapToRemote(e, out var x, out var y))
            _engine.SendMouseMove(_engine.CurrentMonitor, x, y);
    }

    private void Video_MouseButton(object? sender, MouseButtonEventArgs e)
    {
        if (!TryMapToRemote(e, out var x, out var y)) return;
        VideoHost.Focus();
        var button = e.ChangedButton switch
        {
            MouseButton.Left => MouseButtonKind.Left,
            MouseButton.Right => MouseButtonKind.Right,
            MouseButton.Middle => MouseButtonKind.Middle,
            MouseButton.XButton1 => MouseButtonKind.X1,
            _ => MouseButtonKind.X2,
        };
        _engine.SendMouseButton(_engine.CurrentMonitor, x, y, button, e.ButtonState == MouseButtonState.Pressed);
        e.Handled = true;
    }

    /// <summary>
    /// Wheel events carry no position; WPF's delta, usually 120 per notch, is sent unchanged.
    /// </summary>
    private void Video_MouseWheel(object? sender, MouseWheelEventArgs e)
    {
        _engine.SendMouseWheel(e.Delta, 0);
        e.Handled = true;
    }

    private void Window_PreviewKey(object sender, KeyEventArgs e)
    {
        // Keys go to the host only while the video has focus and no overlay is showing; otherwise
        // WPF handles them locally.
        if (!VideoHost.IsKeyboardFocusWithin || OverlayBorder.Visibility == Visibility.Visible) return;
        // Alt and Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.None or Key.ImeProcessed or Key.DeadCharProcessed) return;
        var isDown = (e.IsDown && !e.IsRepeat) || (e.IsRepeat && e.IsDown);
        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        var scanEx = MapVirtualKeyW(vk, MAPVK_VK_TO_VSC_EX);
        // The 0xE0 prefix from MapVirtualKeyW marks an extended key, and IsExtendedKey also sets
        // the flag for the listed keys.
        var extended = (scanEx & 0xFF00) == 0xE000 || IsExtendedKey(key);
        var scan = (ushort)(scanEx & 0xFF);
        // Keys without a scan code are neither tracked nor handled, so they stay local.
        if (scan == 0) return;
        if (isDown) _keysDown.Add(key); else _keysDown.Remove(key);
        _engine.SendKey(scan, extended, isDown, null, (ushort)vk);
        // Marking the event handled stops local actions such as Tab focus moves or the Alt menu.
        e.Handled = true;
    }

    private static bool IsExtendedKey(Key key) => key is Key.RightAlt or Key.RightCtrl or Key.Left or Key.Right or Key.Up or Key.Down
        or Key.Home or Key.End or Key.PageUp or Key.PageDown or Key.Insert or Key.Delete or Key.PrintScreen or Key.NumLock or Key.LWin or Key.RWin or Key.Apps or Key.Divide;

    private void ReleaseKeys()
    {
        if (_keysDown.Count > 0)
        {
            _keysDown.Clear();
            _engine.SendSpecial(SpecialActionKind.ReleaseAllKeys);
        }
    }

    private void StartClipboardWatch()
    {
        // The current clipboard becomes the baseline, so text already present when the session
        // starts is not sent.
        _lastLocalClipboard = SafeGetClipboard();
        _clipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _clipTimer.Tick += (_, _) =>
        {
            // Polling continues while sync is off; it simply sends nothing.
            if (ClipboardSyncCheck.IsChecked != true) return;
            var current = SafeGetClipboard();
            if (current != null && current != _lastLocalClipboard)
            {
                _lastLocalClipboard = current;
                _engine.SendClipboard(current);
            }
        };
        _clipTimer.Start();
    }

    private void OnRemoteClipboard(string text)
    {
        if (ClipboardSyncCheck.IsChecked != true) return;
        // Recording the remote text first keeps the next poll from sending it straight back.
        _lastLocalClipboard = text;
        // Clipboard access can throw when another process holds the clipboard; the update is then
        // dropped.
        try { Clipboard.SetText(text); } catch (Exception) { }
    }

    private static string? SafeGetClipboard()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch (Exception) { return null; }
    }

    private void Monitor_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire during InitializeComponent if the XAML sets an initial
        // selection, before the constructor assigns _engine.
        if (_engine == null) return;
        // Comparing with CurrentMonitor stops programmatic selections from FillMonitors or
        // StreamStarted from requesting the monitor again.
        if (MonitorBox.SelectedIndex >= 0 && MonitorBox.SelectedIndex != _engine.CurrentMonitor)
            _engine.SelectMonitor(MonitorBox.SelectedIndex);
    }

    private void Quality_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_engine == null) return;
        // Index 0 → 1500, 1 → 4000, 2 → 8000 kbps; any other index, including -1, gives 16000.
        var kbps = QualityBox.SelectedIndex switch { 0 => 1500, 1 => 4000, 2 => 8000, _ => 16000 };
        _engine.SetQuality(kbps, _options.DefaultMaxFps);
    }

    private void KeyFrame_Click(object sender, RoutedEventArgs e) => _engine.RequestKeyFrame();
    private void Cad_Click(object sender, RoutedEventArgs e) => _engine.SendSpecial(SpecialActionKind.CtrlAltDel);
    private void Lock_Click(object sender, RoutedEventArgs e) => _engine.SendSpecial(SpecialActionKind.LockWorkstation);

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        if (!_fullScreen)
        {
            // Borderless and maximized together make full screen; the saved values restore the
            // window on the second click.
            _prevState = WindowState; _prevStyle = WindowStyle;
            WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized;
            _fullScreen = true;
        }
        else
        {
            WindowStyle = _prevStyle; WindowState = _prevState;
            _fullScreen = false;
        }
    }

    private async void End_Click(object sender, RoutedEventArgs e)
    {
        // Set before awaiting, so OnEnded schedules no extra close and OnClosing does not end the
        // session again.
        _ending = true;
        await _engine.EndAsync("Ended by technician");
        Close();
    }

    // File manager

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the files panel between hidden and 340 pixels wide; opening it reloads the
        // remote listing and transfers.
        FilesColumn.Width = FilesColumn.Width.Value > 0 ? new GridLength(0) : new GridLength(340);
        if (FilesColumn.Width.Value > 0)
        {
            // Fire-and-forget is acceptable because RefreshRemoteAsync catches its own errors.
            _ = RefreshRemoteAsync();
            RefreshTransfers();
        }
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.Files == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Send file to host", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // Files are sent one after another; a failure shows in the status bar and the loop
        // continues with the next file.
        foreach (var path in dialog.FileNames)
        {
            try { await _engine.Files.SendFileAsync(path); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
    }

    private async void RefreshRemote_Click(object sender, RoutedEventArgs e) => await RefreshRemoteAsync();

    private async Task RefreshRemoteAsync()
    {
        if (_engine.Files == null) return;
        try
        {
            // Lists the host's root with a ten-second timeout; an error becomes one row, and
            // directories are left out.
            var listing = await _engine.Files.ListRemoteAsync("", TimeSpan.FromSeconds(10));
            RemoteFilesList.ItemsSource = listing.Error != null
                ? new[] { new RemoteFileRow(listing.Error, "", false) }
                : listing.Entries.Where(x => !x.IsDirectory).Select(x => new RemoteFileRow(x.Name, $"{x.Size / 1024.0:0.#} KB", false)).ToList();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void RemoteFile_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RemoteFilesList.SelectedItem is RemoteFileRow row && !row.IsDirectory && _engine.Files != null)
        {
            try { await _engine.Files.RequestFileAsync(row.Name); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
    }

    /// <summary>
    /// Row bound to the remote file list; Size is display text such as 1536 bytes → "1.5 KB".
    /// </summary>
    public sealed record RemoteFileRow(string Name, string Size, bool IsDirectory);

    private void RefreshTransfers()
    {
        if (_engine.Files == null) return;
        // Active transfers sort first because true orders above false; the arrow shows direction,
        // → outgoing and ← incoming.
        TransfersList.ItemsSource = _engine.Files.Transfers
            .OrderByDescending(t => t.State == TransferState.Active)
            .Select(t => new TransferRow((t.IsOutgoing ? "→" : "←") + " " + t.FileName, t.Percent, $"{t.State} · {t.Transferred / 1024.0:0.#} / {t.Size / 1024.0:0.#} KB {t.Error}"))
            .ToList();
    }

    public sealed record TransferRow(string Title, double Percent, string Detail);

    /// <summary>
    /// Stops both timers and puts the reason on the overlay, which also blocks further key
    /// forwarding.
    /// </summary>
    private void OnEnded(string reason)
    {
        _statsTimer.Stop();
        _clipTimer?.Stop();
        StatusText.Text = "Session ended: " + reason;
        OverlayTitle.Text = "Session ended";
        OverlayText.Text = reason;
        OverlayBorder.Visibility = Visibility.Visible;
        // Only an end not started by this window, such as one from the host, leaves the message up
        // 2.5 seconds before closing.
        if (!_ending)
        {
            _ending = true;
            Task.Delay(2500).ContinueWith(_ => Dispatcher.BeginInvoke(Close));
        }
    }

    /// <summary>
    /// The handler returns at its first await, so the window closes without waiting for EndAsync or
    /// DisposeAsync to finish.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        _statsTimer.Stop();
        _clipTimer?.Stop();
        // Unsubscribing stops further Render calls being queued for a closing window.
        _engine.FrameDecoded -= OnFrame;
        if (!_ending)
        {
            _ending = true;
            await _engine.EndAsync("Window closed");
        }
        await _engine.DisposeAsync();
    }
}
