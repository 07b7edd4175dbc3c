/*
 * Shows the host agent's state and turns user clicks into calls on HostAgentService and
 * AutoStartService. Refresh re-reads every displayed value from the agent. It runs once in the
 * constructor and again on each Changed event, which is marshalled onto the UI thread with
 * Dispatcher.BeginInvoke. Action handlers report their outcome in the page's message text blocks.
 * Closing the window hides it, so the single instance created by App stays alive for the tray's
 * Open command.
 */
using System.IO;
using System.Windows;
using TaltaVel.Client.Core;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Host.Capture;

namespace TaltaVel.Host.Agent.Views;

/// <summary>
/// Agent UI: the user can see the device ID, the connection state and who is
/// connected, and can end a session with one click.
/// </summary>
public partial class MainWindow : Window
{
    private readonly HostAgentService _agent;
    private readonly AutoStartService _autoStart;

    public MainWindow(HostAgentService agent, AutoStartService autoStart)
    {
        InitializeComponent();
        _agent = agent;
        _autoStart = autoStart;
        // Changed may be raised off the UI thread. BeginInvoke queues Refresh asynchronously
        // instead of touching controls from that thread.
        _agent.Changed += () => Dispatcher.BeginInvoke(Refresh);

        VersionText.Text = $"v{new ClientInfo().Version} · {Environment.MachineName}";
        EnrollServerUrl.Text = _agent.ServerUrl;
        // The registry is read once here. A Run value changed later by another process is not
        // reflected in the checkbox.
        AutoStartCheck.IsChecked = _autoStart.IsEnabled;
        LogDirText.Text = Path.Combine(HostAgentState.DefaultDirectory, "logs");

        Refresh();
    }

    /// <summary>
    /// Recomputes every field from the agent on each call, so it does not matter which change
    /// triggered it.
    /// </summary>
    private void Refresh()
    {
        DeviceIdText.Text = _agent.DeviceNumberDisplay;
        StatusDetailText.Text = _agent.StatusDetail;
        // The default arm covers NotEnrolled and any other unlisted status.
        StatusText.Text = _agent.Status switch
        {
            AgentStatus.Online => "Online",
            AgentStatus.Connecting => "Connecting…",
            AgentStatus.Offline => "Offline",
            AgentStatus.Error => "Error",
            _ => "Not registered",
        };
        // Offline has no arm of its own, so it shares the neutral Fg2Brush with the not-registered
        // state; only the text differs.
        StatusDot.Fill = _agent.Status switch
        {
            AgentStatus.Online => (System.Windows.Media.Brush)FindResource("OkBrush"),
            AgentStatus.Connecting => (System.Windows.Media.Brush)FindResource("WarnBrush"),
            AgentStatus.Error => (System.Windows.Media.Brush)FindResource("AccentBrush"),
            _ => (System.Windows.Media.Brush)FindResource("Fg2Brush"),
        };

        // Both conditions must hold. For example, an unenrolled agent whose status is Connecting
        // keeps the card hidden.
        EnrollCard.Visibility = !_agent.IsEnrolled
            && _agent.Status == AgentStatus.NotEnrolled
            ? Visibility.Visible
            : Visibility.Collapsed;
        CopyIdButton.IsEnabled = _agent.IsEnrolled;

        // Start times are converted to local time. For example, a StartedUtc of 13:05 on a UTC+2
        // machine shows "since 15:05".
        var rows = _agent.ActiveSessions
            .Select(s => new SessionRow(
                s.SessionId,
                s.TechnicianName,
                $"{s.Mode} session · since {s.StartedUtc.ToLocalTime():HH:mm}"))
            .ToList();
        SessionsList.ItemsSource = rows;
        NoSessionsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        UnattendedStatus.Text = _agent.UnattendedPasswordSet
            ? "A password is set. Technicians with unattended permission can connect without a prompt."
            : "No password set. Only attended sessions (with your approval) are possible.";
        // A null fingerprint shows the placeholder text; otherwise it is formatted by
        // DevicePublicKey.FormatFingerprint.
        FingerprintText.Text = _agent.KeyFingerprint is null
            ? "(not registered with a server yet)"
            : Core.Security.DevicePublicKey.FormatFingerprint(
                _agent.KeyFingerprint);
        ServerText.Text = _agent.ServerUrl;
        FileRootText.Text = _agent.FileTransferRoot;
    }

    /// <summary>
    /// Every event sets all three pages, so exactly the page whose nav button is checked stays
    /// visible.
    /// </summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (PageHome is null)
        {
            return;   // fires while the window XAML is still building
        }
        PageHome.Visibility = NavHome.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        PageSecurity.Visibility = NavSecurity.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        // DeviceNumber is nullable. When it has no value, the clipboard is left untouched.
        if (_agent.DeviceNumber is { } n)
        {
            Clipboard.SetText(n.ToString());
        }
    }

    /// <summary>
    /// The button is disabled while the await runs so a second click cannot start a parallel
    /// enrollment, and finally re-enables it whether the call succeeds or fails. The server URL is
    /// trimmed; the token is passed as typed.
    /// </summary>
    private async void Enroll_Click(object sender, RoutedEventArgs e)
    {
        EnrollButton.IsEnabled = false;
        EnrollMessage.Text = "Enrolling…";
        try
        {
            await _agent.EnrollAsync(
                EnrollServerUrl.Text.Trim(),
                EnrollToken.Text);
            EnrollMessage.Text = "Enrolled.";
            EnrollToken.Clear();
        }
        catch (Exception ex)
        {
            EnrollMessage.Text = ex.Message;
        }
        finally
        {
            EnrollButton.IsEnabled = true;
        }
    }

    private async void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        // Only equality is checked here. Any strength rule is applied by whatever
        // SetUnattendedPasswordAsync calls.
        if (Password1.Password != Password2.Password)
        {
            PasswordMessage.Text = "Passwords do not match.";
            return;
        }
        try
        {
            // Set before the await, so it stays visible while the key is derived. Both boxes are
            // cleared only on success, so after a failure the user can edit what they typed.
            PasswordMessage.Text = "Deriving key…";
            await _agent.SetUnattendedPasswordAsync(Password1.Password);
            Password1.Clear();
            Password2.Clear();
            PasswordMessage.Text = "Password set.";
        }
        catch (Exception ex)
        {
            PasswordMessage.Text = ex.Message;
        }
    }

    private async void ClearPassword_Click(object sender, RoutedEventArgs e)
    {
        // Nothing catches a failure here, so an exception reaches App's
        // DispatcherUnhandledException handler and "Password removed." is not shown.
        await _agent.ClearUnattendedPasswordAsync();
        PasswordMessage.Text = "Password removed.";
    }

    private async void EndSession_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the clicked element's Tag holds a Guid session id; any other sender is
        // ignored.
        if (sender is FrameworkElement { Tag: Guid id })
        {
            await _agent.EndSessionAsync(id, "Ended by host user");
        }
    }

    private void AutoStart_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            // A registry failure is reported in a warning box, and the checkbox keeps the state
            // the user just gave it.
            _autoStart.SetEnabled(AutoStartCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                ex.Message,
                "Auto-start",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>Closing hides the window instead of quitting.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling keeps the window object alive so ShowMainWindow can show it again. The
        // process ends through ExitApplication instead.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Row model for SessionsList. Description is prebuilt in Refresh with the mode and the local
    /// start time.
    /// </summary>
    public sealed record SessionRow(
        Guid SessionId,
        string TechnicianName,
        string Description);
}
