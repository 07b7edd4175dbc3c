/*
 * Main window of the viewer, which both connects out to remote devices and shows and manages this
 * computer as a host. Events from the auth, app and host-agent services can arrive off the UI
 * thread, so the constructor routes each one through Dispatcher.BeginInvoke to a refresh method
 * that redraws part of the window. On load the window tries a silent sign-in, and a completed
 * sign-in loads the device, session and (for admins) user lists. The server can ask for further
 * sign-in steps; RunStepAsync walks them, keeping the server's challenge token in _challengeToken
 * between calls. Outgoing connections all funnel through ConnectAsync, which _connecting keeps to
 * one attempt at a time; a device number from a browser link is held in PendingConnect until the
 * user confirms it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using TaltaVel.Client.Core;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Security;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Viewer.Services;
using Serilog;

namespace TaltaVel.Viewer.Views;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    /// <summary>
    /// Source of the signed-in user or guest name; its Changed event drives OnAuthChanged.
    /// </summary>
    private readonly AuthService _auth;
    private readonly ViewerAppService _app;
    private readonly ViewerOptions _options;
    /// <summary>
    /// Token the server returned with the last unfinished sign-in step, passed back to
    /// CompleteAsync on the next one. Null means the overlay is at the user-name and password step.
    /// RunStepAsync sets it, and completion, Back and Skip clear it.
    /// </summary>
    private string? _challengeToken;
    /// <summary>
    /// Host side of the app: this computer's enrollment, online status, unattended password and the
    /// sessions other people have open to it.
    /// </summary>
    private readonly HostAgentService _agent;
    private readonly AutoStartService _autoStart;

    public MainWindow(
        AuthService auth,
        ViewerAppService app,
        ViewerOptions options,
        HostAgentService agent,
        AutoStartService autoStart)
    {
        // InitializeComponent creates the named controls, so it has to run before any of them is
        // touched below.
        InitializeComponent();
        _auth = auth;
        _app = app;
        _options = options;
        _agent = agent;
        _autoStart = autoStart;

        ServerText.Text = options.ServerUrl;
        FileRootText.Text = app.FileTransferRoot;
        // Shown for reference only: the log folder under the user's local application data, e.g.
        // %LOCALAPPDATA%\TaltaVel\logs.
        LogDirText.Text = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaVel", "logs");
        VersionText.Text = $"TaltaVel v{new ClientInfo().Version} on {Environment.MachineName}";
        EnrollServerUrl.Text = agent.ServerUrl;
        AutoStartCheck.IsChecked = autoStart.IsEnabled;
        // Needs ThemePanel and the FocusRing resource, both available once InitializeComponent has
        // run.
        BuildThemePicker();

        // BeginInvoke queues the handler on the UI thread without waiting for it, so the service
        // raising the event is never blocked by the window.
        _auth.Changed += () => Dispatcher.BeginInvoke(OnAuthChanged);
        _app.DeviceStatusChanged += status =>
            Dispatcher.BeginInvoke(() => OnDeviceStatus(status.DeviceId, status.IsOnline));
        _app.SignalingStateChanged += () => Dispatcher.BeginInvoke(RefreshConnection);
        _agent.Changed += () => Dispatcher.BeginInvoke(RefreshThisComputer);
        // The agent's Changed event only reports later changes, so the host section is filled once
        // now.
        RefreshThisComputer();

        // Runs once the window is shown. The steps are ordered so the address box and identity
        // display are ready before any network call that might end in a connect prompt.
        Loaded += async (_, _) =>
        {
            RefreshConnection();
            // A browser link hands over the device to connect to.
            if (PendingConnect is { } pending)
            {
                // Only fills the box here; the confirmation and connect happen later in
                // ConnectToPendingLinkAsync.
                DeviceNumberBox.Text = pending.ToString();
            }

            // Shows the guest or signed-out state at once, before the silent sign-in finishes.
            OnAuthChanged();
            DeviceNumberBox.Focus();
            // A saved sign-in is renewed silently; without one, a guest who
            // already gave a name still comes online.
            if (await auth.TrySilentSignInAsync())
            {
                // AfterSignInAsync ends by calling ConnectToPendingLinkAsync itself, so a pending
                // link is offered on both branches.
                await AfterSignInAsync();
            }
            else
            {
                if (_auth.GuestName is not null)
                {
                    // A guest without a name stays offline until EnsureIdentity asks for one at
                    // the first connect.
                    await EnsureSignalingQuietlyAsync();
                }

                await ConnectToPendingLinkAsync();
            }
        };
    }

    /// <summary>
    /// Brings up the signaling connection without throwing: a failure only becomes a message under
    /// the address box. RefreshConnection runs on both outcomes so the status badge matches the
    /// real state.
    /// </summary>
    private async Task EnsureSignalingQuietlyAsync()
    {
        try
        {
            await _app.EnsureSignalingAsync();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Cannot reach the TaltaVel server: " + ex.Message;
        }

        RefreshConnection();
    }

    /// <summary>A guest must say who they are before connecting.</summary>
    private bool EnsureIdentity()
    {
        // Either a signed-in account or a non-blank guest name is enough; a name of spaces counts
        // as missing.
        if (_auth.IsSignedIn || !string.IsNullOrWhiteSpace(_auth.GuestName))
        {
            return true;
        }

        // A null answer means the user cancelled; ConnectAsync then returns without connecting.
        var name = NameDialog.Ask(this, _auth.GuestName);
        if (name is null)
        {
            return false;
        }

        _auth.SetGuestName(name);
        return true;
    }

    /// <summary>
    /// Async void because WPF event handlers return void. After a new name is stored, signaling is
    /// ensured again, as the Loaded handler does for a named guest.
    /// </summary>
    private async void ChangeName_Click(object sender, RoutedEventArgs e)
    {
        var name = NameDialog.Ask(this, _auth.GuestName);
        if (name is not null)
        {
            _auth.SetGuestName(name);
            await EnsureSignalingQuietlyAsync();
        }
    }

    // ------------------------------------------------------------------ sign-in

    private void ShowSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Always opens at the credentials step with no leftover message.
        ShowPanel(CredentialsPanel);
        SignInMessage.Text = "";
        SignInOverlay.Visibility = Visibility.Visible;
        UserNameBox.Focus();
    }

    private void SkipSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Drops any half-finished challenge and its inputs, so reopening the overlay starts clean.
        _challengeToken = null;
        ClearChallengeFields();
        PasswordInput.Clear();
        SignInMessage.Text = "";
        SignInOverlay.Visibility = Visibility.Collapsed;
        DeviceNumberBox.Focus();
    }

    private void SignInField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // KeyEventArgs derives from RoutedEventArgs, so the key event can be forwarded to the
            // click handler as is.
            SignIn_Click(sender, e);
        }
    }

    private void MfaCode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            SubmitMfaCode_Click(sender, e);
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Checked locally so an empty form never costs a server attempt. A blank or whitespace
        // user name fails, while any non-empty password passes.
        if (string.IsNullOrWhiteSpace(UserNameBox.Text) || PasswordInput.Password.Length == 0)
        {
            SignInMessage.Text = "Enter your user name and password.";
            return;
        }

        // A null (indeterminate) RememberCheck counts as not remembered.
        await RunStepAsync(() => _auth.LoginAsync(
            UserNameBox.Text, PasswordInput.Password, RememberCheck.IsChecked == true));
    }

    private async void SubmitNewPassword_Click(object sender, RoutedEventArgs e)
    {
        // A mismatch is caught locally, without a round trip, and the token is kept so the user
        // can retry on the same panel.
        if (NewPasswordInput.Password != ConfirmPasswordInput.Password)
        {
            SignInMessage.Text = "The passwords do not match.";
            return;
        }
        // Uses the token of the step that asked for a password change; null is passed for the code
        // because this step sends no code.
        await RunStepAsync(() => _auth.CompleteAsync(
            _challengeToken!, NewPasswordInput.Password, null));
    }

    private async void SubmitMfaSetup_Click(object sender, RoutedEventArgs e)
    {
        // The code from the authenticator app is sent as typed; the server decides whether it is
        // valid.
        await RunStepAsync(() => _auth.CompleteAsync(_challengeToken!, null, MfaSetupCodeBox.Text));
    }

    private async void SubmitMfaCode_Click(object sender, RoutedEventArgs e)
    {
        await RunStepAsync(() => _auth.CompleteAsync(_challengeToken!, null, MfaCodeBox.Text));
    }

    private void BackToSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Discarding the token means the next submit starts again with LoginAsync rather than
        // continuing the old challenge.
        _challengeToken = null;
        ShowPanel(CredentialsPanel);
        SignInMessage.Text = "";
    }

    /// <summary>Runs one sign-in step and moves to whatever the server asks for next.</summary>
    private async Task RunStepAsync(Func<Task<AuthStep>> step)
    {
        // Disabling the whole window blocks double submits and Enter presses while the step runs;
        // finally re-enables it on every path.
        IsEnabled = false;
        SignInMessage.Text = "Signing in…";
        try
        {
            var result = await step();
            // The password is cleared after any answer from the server, so it does not stay in the
            // box while the user works through later steps.
            PasswordInput.Clear();

            // Sign-in is finished: all challenge state goes before the window switches to the
            // signed-in view.
            if (result.Completed)
            {
                SignInMessage.Text = "";
                _challengeToken = null;
                ClearChallengeFields();
                await AfterSignInAsync();
                return;
            }

            // Not finished: keep the new token for the next CompleteAsync call and show the panel
            // named by result.Required.
            _challengeToken = result.ChallengeToken;
            SignInMessage.Text = "";
            switch (result.Required)
            {
                case "ChangePassword":
                    ShowPanel(ChangePasswordPanel);
                    NewPasswordInput.Focus();
                    break;

                case "EnrollMfa":
                    // The QR image encodes the otpauth URI for scanning; the secret is also shown
                    // so it can be typed in by hand.
                    QrImage.Source = QrCode.Render(result.MfaSetup!.OtpAuthUri);
                    MfaSecretText.Text = result.MfaSetup.Secret;
                    MfaSetupCodeBox.Clear();
                    ShowPanel(MfaSetupPanel);
                    MfaSetupCodeBox.Focus();
                    break;

                case "VerifyMfa":
                    MfaCodeBox.Clear();
                    ShowPanel(MfaCodePanel);
                    MfaCodeBox.Focus();
                    break;

                // An unknown step name leaves the current panel in place and only reports the
                // name.
                default:
                    SignInMessage.Text = "Unsupported sign-in step: " + result.Required;
                    break;
            }
        }
        catch (ApiException ex)
        {
            // 429 is HTTP Too Many Requests, so it gets a fixed wait message in place of the
            // server's text.
            SignInMessage.Text = ex.Status == 429
                ? "Too many attempts. Wait a minute and try again."
                : ex.Message;
            // A 401 with no token can only come from the credentials step, i.e. a wrong user name
            // or password. A 401 on a challenge step leaves that step's panel as it is.
            if (ex.Status == 401 && _challengeToken is null)
            {
                // Wrong password: keep the user name, clear just the password.
                PasswordInput.Clear();
                PasswordInput.Focus();
            }
        }
        catch (Exception ex)
        {
            // Any other exception is shown as a connection problem together with its message.
            SignInMessage.Text = "Cannot reach the server: " + ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Makes exactly one of the four sign-in panels visible. The Back button is shown on every
    /// panel except the credentials one, since that step has nothing to go back to.
    /// </summary>
    private void ShowPanel(FrameworkElement panel)
    {
        foreach (FrameworkElement element in
            new[] { CredentialsPanel, ChangePasswordPanel, MfaSetupPanel, MfaCodePanel })
        {
            element.Visibility = ReferenceEquals(element, panel)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        BackToSignInButton.Visibility = ReferenceEquals(panel, CredentialsPanel)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Ends on the credentials panel, so after clearing, the overlay is back at its first step.
    /// </summary>
    private void ClearChallengeFields()
    {
        NewPasswordInput.Clear();
        ConfirmPasswordInput.Clear();
        MfaSetupCodeBox.Clear();
        MfaCodeBox.Clear();
        MfaSecretText.Clear();
        QrImage.Source = null;
        ShowPanel(CredentialsPanel);
    }

    /// <summary>Set when the window is opened from a browser link.</summary>
    public long? PendingConnect { get; set; }

    /// <summary>A single-instance launch from a browser link: fill the address and connect.</summary>
    public async void OpenLink(long number)
    {
        // Resetting the flag lets a new link be confirmed even if an earlier one was already
        // handled.
        PendingConnect = number;
        _pendingHandled = false;
        // Before the window is loaded the Loaded handler picks the number up, so nothing more is
        // needed here.
        if (IsLoaded)
        {
            await ConnectToPendingLinkAsync();
        }
    }

    /// <summary>
    /// Set once the current PendingConnect has been offered. ConnectToPendingLinkAsync is reached
    /// from Loaded, AfterSignInAsync and OpenLink, and this flag makes sure each link is asked
    /// about only once.
    /// </summary>
    private bool _pendingHandled;

    /// <summary>
    /// A browser link is a request, not a command: the browser can hand us any
    /// string, so the user confirms before anything connects.
    /// </summary>
    private async Task ConnectToPendingLinkAsync()
    {
        // Nothing to do without a number, or when this number was already offered.
        if (PendingConnect is not { } number || _pendingHandled)
        {
            return;
        }

        // Set before the modal prompt, so a second call arriving while the box is open returns
        // early and does not ask twice.
        _pendingHandled = true;
        DeviceNumberBox.Text = number.ToString();

        var confirmed = MessageBox.Show(
            this,
            $"Connect to device {DeviceNumber.Format(number)}?\n\nThis request came from a link in your browser.",
            "TaltaVel",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Answering No leaves the number in the address box for the user to use or edit.
        if (confirmed == MessageBoxResult.Yes)
        {
            await ConnectAsync();
        }
    }

    /// <summary>Refresh everything that depends on who is signed in.</summary>
    private async Task AfterSignInAsync()
    {
        // Order matters: the overlay closes and the signed-in view appears first, then signaling
        // and the lists load, and only then is a pending link offered.
        SignInOverlay.Visibility = Visibility.Collapsed;
        OnAuthChanged();
        try
        {
            // A signaling failure is reported but does not stop the lists loading below.
            await _app.EnsureSignalingAsync();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Signaling connection failed: " + ex.Message;
        }

        RefreshConnection();
        await LoadDevicesAsync();
        await LoadSessionsAsync();
        // The user list is fetched only for admins, matching the Users navigation entry that
        // OnAuthChanged shows only to them.
        if (_auth.User?.IsAdmin == true)
        {
            await LoadUsersAsync();
        }

        DeviceNumberBox.Focus();
        await ConnectToPendingLinkAsync();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The auth service's Changed event redraws the window through OnAuthChanged.
        await _auth.SignOutAsync();
        // Logging out returns to the guest identity, not to an anonymous client.
        if (_auth.GuestName is not null)
        {
            await EnsureSignalingQuietlyAsync();
        }
    }

    private void OnAuthChanged()
    {
        var user = _auth.User;

        var signedIn = user is not null;
        // Shows the account name, else the guest name, else a placeholder.
        UserNameText.Text = user?.DisplayName ?? _auth.GuestName ?? "Not signed in";
        UserRolesText.Text = signedIn ? string.Join(", ", user!.Roles) : "Not signed in";
        NavUsers.Visibility = user?.IsAdmin == true ? Visibility.Visible : Visibility.Collapsed;
        NavDevices.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        NavSessions.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        DashboardLists.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        TechSignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        ChangeNameButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountButtons.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountText.Text = signedIn
            ? $"Signed in as {user!.UserName}. Two-factor authentication is {(user.MfaEnabled ? "on" : "off")}."
            : $"Not signed in. Connecting as \"{_auth.GuestName ?? "(name asked on first connect)"}\"; the other side sees this name marked \"not signed in\".";
        // The set-up button is offered only to a signed-in user whose two-factor authentication is
        // still off.
        SetupMfaButton.Visibility = user is not null && !user.MfaEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Data pages disappear with the account, so leaving one of them selected
        // would point the navigation at a page that is no longer offered.
        if (!signedIn && (NavDevices.IsChecked == true || NavSessions.IsChecked == true || NavUsers.IsChecked == true))
        {
            // Checking the dashboard button fires Nav_Checked, which hides the now-hidden pages.
            NavDashboard.IsChecked = true;
        }
    }

    /// <summary>
    /// Redraws the server connection indicators from _app.IsSignalingConnected.
    /// </summary>
    private void RefreshConnection()
    {
        var connected = _app.IsSignalingConnected;
        ConnText.Text = connected ? "Connected to server" : "Disconnected";
        // SetResourceReference keeps a live link to the brush key, so a later theme change
        // recolours the dot without another refresh.
        ConnDot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty,
            connected ? "OkBrush" : "Fg2Brush");
        AddressStatusBadge.SetResourceReference(Border.BackgroundProperty,
            connected ? "OkBrush" : "Fg2Brush");
        // The two glyph codes pair with the connected and not-connected states.
        AddressStatusGlyph.Text = connected ? "\uE73E" : "\uE711";
        AddressStatusBadge.ToolTip = connected
            ? "Connected to the TaltaVel server"
            : "Not connected to the TaltaVel server";
    }

    private void RefreshThisComputer()
    {
        // Shows a dashed placeholder until this computer is enrolled; the Invite button stays
        // disabled until then.
        MyAddressText.Text = _agent.IsEnrolled ? _agent.DeviceNumberDisplay : "--- --- ---";
        InviteButton.IsEnabled = _agent.IsEnrolled;

        // Arms are tried in order. Online always wins; otherwise any non-blank StatusDetail is
        // shown ahead of the other statuses. E.g. Error with detail "x" shows "x", while
        // Connecting with an empty detail shows "Connecting to the server…".
        HostStatusText.Text = _agent.Status switch
        {
            AgentStatus.Online => "Ready: others can connect to this computer with your permission.",
            _ when !string.IsNullOrWhiteSpace(_agent.StatusDetail) => _agent.StatusDetail!,
            AgentStatus.Connecting => "Connecting to the server…",
            AgentStatus.NotEnrolled => "This computer is not registered with the server yet.",
            _ => "Offline: others cannot connect to this computer right now.",
        };
        // Statuses without a colour of their own, such as NotEnrolled, fall back to the neutral
        // Fg2Brush.
        HostDot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty,
            _agent.Status switch
            {
                AgentStatus.Online => "OkBrush",
                AgentStatus.Connecting => "WarnBrush",
                AgentStatus.Error => "ErrorBrush",
                _ => "Fg2Brush",
            });

        // The enrollment prompt needs both conditions: not enrolled, and the agent reporting
        // NotEnrolled rather than some other state.
        var notEnrolled = !_agent.IsEnrolled && _agent.Status == AgentStatus.NotEnrolled;
        OpenEnrollButton.Visibility = notEnrolled ? Visibility.Visible : Visibility.Collapsed;
        EnrollCard.Visibility = notEnrolled ? Visibility.Visible : Visibility.Collapsed;

        // The list is rebuilt as a new snapshot on every refresh; the session id is kept on each
        // row for EndIncomingSession_Click.
        IncomingSessionsList.ItemsSource = _agent.ActiveSessions.Select(s => new IncomingSessionRow(
            s.SessionId,
            s.TechnicianName,
            $"{s.Mode} session since {s.StartedUtc.ToLocalTime():HH:mm}")).ToList();

        UnattendedStatus.Text = _agent.UnattendedPasswordSet
            ? "A password is set. Technicians with unattended permission can connect without a prompt."
            : "No password set. Only attended sessions (with your approval) are possible.";
        FingerprintText.Text = _agent.KeyFingerprint is { } fingerprint
            ? DevicePublicKey.FormatFingerprint(fingerprint)
            : "(not registered with a server yet)";
        HostFileRootText.Text = _agent.FileTransferRoot;
    }

    /// <summary>
    /// Checking the Security navigation button shows that page through Nav_Checked; focus then goes
    /// to the token field.
    /// </summary>
    private void OpenEnroll_Click(object sender, RoutedEventArgs e)
    {
        NavSecurity.IsChecked = true;
        EnrollToken.Focus();
    }

    private async void Enroll_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while enrolling so a second click cannot start another
        // enrollment; finally re-enables it.
        EnrollButton.IsEnabled = false;
        EnrollMessage.Text = "Enrolling…";
        try
        {
            // The server URL is trimmed, but the token is passed exactly as typed.
            await _agent.EnrollAsync(EnrollServerUrl.Text.Trim(), EnrollToken.Text);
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

    private async void SetUnattendedPassword_Click(object sender, RoutedEventArgs e)
    {
        if (UnattendedPassword1.Password != UnattendedPassword2.Password)
        {
            UnattendedMessage.Text = "Passwords do not match.";
            return;
        }

        try
        {
            // Set before the await, so the message stays visible while the key is derived.
            UnattendedMessage.Text = "Deriving key…";
            await _agent.SetUnattendedPasswordAsync(UnattendedPassword1.Password);
            UnattendedPassword1.Clear();
            UnattendedPassword2.Clear();
            UnattendedMessage.Text = "Password set.";
        }
        catch (Exception ex)
        {
            UnattendedMessage.Text = ex.Message;
        }
    }

    private async void ClearUnattendedPassword_Click(object sender, RoutedEventArgs e)
    {
        await _agent.ClearUnattendedPasswordAsync();
        UnattendedMessage.Text = "Password removed.";
    }

    private async void EndIncomingSession_Click(object sender, RoutedEventArgs e)
    {
        // The Tag of the clicked element has to hold the session Guid; any other sender is
        // ignored.
        if (sender is FrameworkElement { Tag: Guid sessionId })
        {
            await _agent.EndSessionAsync(sessionId, "Ended by host user");
        }
    }

    // ------------------------------------------------------------------ theme

    /// <summary>One radio button per colour theme, each showing its two colours.</summary>
    private void BuildThemePicker()
    {
        // Each theme gets a radio button labelled with two overlapping colour dots and its name.
        foreach (var theme in ThemeManager.Themes)
        {
            var swatches = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The pair that defines the theme, in miniature: primary leads,
            // secondary follows it.
            swatches.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 18,
                Height = 18,
                Fill = new System.Windows.Media.SolidColorBrush(theme.Primary),
            });
            // The negative left margin makes the secondary dot overlap the primary one by 6
            // pixels.
            swatches.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 18,
                Height = 18,
                Fill = new System.Windows.Media.SolidColorBrush(theme.Secondary),
                Margin = new Thickness(-6, 0, 0, 0),
            });

            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(swatches);
            label.Children.Add(new TextBlock { Text = theme.Name, VerticalAlignment = VerticalAlignment.Center });

            // The shared GroupName keeps a single theme checked at a time. IsChecked is set in the
            // initializer before the Checked handler is attached, so building the picker does not
            // apply or save a theme.
            var choice = new RadioButton
            {
                GroupName = "ColourTheme",
                Content = label,
                Tag = theme.Id,
                Margin = new Thickness(0, 4, 24, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                IsChecked = theme.Id == ThemeManager.CurrentId,
                FocusVisualStyle = (Style?)FindResource("FocusRing"),
            };
            // A resource reference, so the label colour follows later theme changes.
            choice.SetResourceReference(Control.ForegroundProperty, "Fg0Brush");

            // The content is a panel rather than text, so screen readers get the theme name from
            // here.
            System.Windows.Automation.AutomationProperties.SetName(choice, theme.Name);
            // Picking a theme applies it straight away and saves the choice, using the theme id
            // kept in Tag.
            choice.Checked += (s, _) => ThemeManager.Apply((string)((RadioButton)s).Tag, save: true);
            ThemePanel.Children.Add(choice);
        }
    }

    private void AutoStart_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any failure is shown in a warning box and does not propagate.
            _autoStart.SetEnabled(AutoStartCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Start with Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ------------------------------------------------------------------ dashboard
    private async void Invite_Click(object sender, RoutedEventArgs e)
    {
        // Uses the address as displayed; the Invite button is only enabled after enrollment, so
        // this normally holds the real number.
        var invite = $"Please connect to my computer with TaltaVel. My address is {MyAddressText.Text}.";
        try
        {
            Clipboard.SetText(invite);
            InviteText.Text = "Copied";
            // The button reads "Copied" for two seconds, then goes back to "Invite".
            await Task.Delay(2000);
            InviteText.Text = "Invite";
        }
        catch (Exception)
        {
            // A locked clipboard is ignored.
        }
    }

    private void DeviceNumberBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only when the box is fully empty; a single space hides it.
        AddressPlaceholder.Visibility = string.IsNullOrEmpty(DeviceNumberBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Shared handler of all navigation radio buttons: shows the page whose button is checked and
    /// hides the others.
    /// </summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Fires while the controls are being created, before the pages exist.
        if (PageDashboard is null)
        {
            return;
        }

        PageDashboard.Visibility = NavDashboard.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageDevices.Visibility = NavDevices.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSessions.Visibility = NavSessions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageUsers.Visibility = NavUsers.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSecurity.Visibility = NavSecurity.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Last fetched device list. Status events update entries in place, and the filter and both
    /// device lists are derived from it.
    /// </summary>
    private List<ApiDevice> _devices = new();

    private async Task LoadDevicesAsync()
    {
        try
        {
            // One page of at most 500 devices is loaded; later pages are not requested.
            var page = await _app.Api.ListDevicesAsync(pageSize: 500);
            _devices = page.Items;
            ApplyDeviceFilter();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Could not load devices: " + ex.Message;
        }
    }

    private void ApplyDeviceFilter()
    {
        // A null search text becomes empty, and an empty filter matches every device.
        var filter = DeviceSearchBox.Text?.Trim() ?? "";
        // Matches name or alias case-insensitively, or digits anywhere in the device number, e.g.
        // "12" matches 512345678. Online devices come first, then sort by alias or, without one,
        // by machine name.
        var filtered = _devices
            .Where(d => filter.Length == 0
                || d.MachineName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || d.Alias?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true
                || d.DeviceNumber.ToString().Contains(filter, StringComparison.Ordinal))
            .OrderByDescending(d => d.IsOnline)
            .ThenBy(d => d.Alias ?? d.MachineName)
            .ToList();

        DevicesList.ItemsSource = filtered.Select(d => new DeviceRow(d)).ToList();
        // The dashboard's online list ignores the search box and always shows every online device.
        OnlineDevicesList.ItemsSource = _devices.Where(d => d.IsOnline)
            .OrderBy(d => d.Alias ?? d.MachineName)
            .Select(d => new DeviceRow(d)).ToList();
    }

    /// <summary>
    /// Updates one device's online state from a signaling event.
    /// </summary>
    private void OnDeviceStatus(Guid id, bool online)
    {
        var index = _devices.FindIndex(d => d.Id == id);
        if (index >= 0)
        {
            // Records are replaced with a modified copy. LastSeenAt is set to this computer's
            // current UTC time whenever any status change arrives.
            _devices[index] = _devices[index] with { IsOnline = online, LastSeenAt = DateTime.UtcNow };
            ApplyDeviceFilter();
        }
        else if (_auth.IsSignedIn)
        {
            // An unknown device means the list is stale, so it is reloaded when signed in. The
            // call is not awaited; LoadDevicesAsync reports its own errors.
            _ = LoadDevicesAsync();
        }
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        await LoadDevicesAsync();
    }

    private void DeviceSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyDeviceFilter();
    }

    private void DeviceList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double-click on an actual row connects; a click on empty space leaves
        // SelectedItem without a DeviceRow.
        if (sender is ListView { SelectedItem: DeviceRow row })
        {
            DeviceNumberBox.Text = row.Device.DeviceNumber.ToString();
            NavDashboard.IsChecked = true;
            // Fire-and-forget, since this handler is synchronous; ConnectAsync catches its own
            // errors and turns away repeat attempts.
            _ = ConnectAsync();
        }
    }

    private async Task LoadSessionsAsync()
    {
        try
        {
            // Only the first 200 sessions the server returns are listed.
            var page = await _app.Api.ListSessionsAsync(pageSize: 200);
            var rows = page.Items.Select(s =>
            {
                // With an alias the label reads "Alias (Machine)"; otherwise it is the machine
                // name alone.
                var device = string.IsNullOrWhiteSpace(s.DeviceAlias) ? s.MachineName : $"{s.DeviceAlias} ({s.MachineName})";
                // Open sessions count up to now, and sessions that never connected get no
                // duration. The hours are whole hours, so 26 hours reads 26:00:00.
                var duration = s.ConnectedAt is { } connected && (s.EndedAt ?? DateTime.UtcNow) - connected is var span
                    ? $@"{(int)span.TotalHours:00}:{span:mm\:ss}"
                    : "";
                return new SessionRow(
                    Started: s.RequestedAt.ToLocalTime().ToString("g"),
                    Device: device + $" ({DeviceNumber.Format(s.DeviceNumber)})",
                    Mode: s.Mode.ToString(),
                    Status: s.Status,
                    Path: s.ConnectionPath.ToString(),
                    Duration: duration,
                    EndReason: s.EndReason ?? "",
                    Title: device,
                    Subtitle: $"{s.RequestedAt.ToLocalTime():g}, {s.Status}{(duration.Length > 0 ? ", " + duration : "")}");
            }).ToList();
            SessionsList.ItemsSource = rows;
            // The dashboard shows the first eight rows, in the order the server returned them.
            RecentSessionsList.ItemsSource = rows.Take(8).ToList();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Could not load sessions: " + ex.Message;
        }
    }

    private async void RefreshSessions_Click(object sender, RoutedEventArgs e)
    {
        await LoadSessionsAsync();
    }

    // ------------------------------------------------------------------ users

    private async Task LoadUsersAsync()
    {
        try
        {
            var users = await _app.Api.ListUsersAsync();
            UsersList.ItemsSource = users.Select(u => new UserRow(u)).ToList();
        }
        catch (Exception ex)
        {
            UsersMessage.Text = ex.Message;
        }
    }

    /// <summary>
    /// Returns the selected user, or writes a hint and returns null; every caller stops on null.
    /// </summary>
    private ApiUser? SelectedUser()
    {
        if (UsersList.SelectedItem is UserRow row)
        {
            return row.User;
        }

        UsersMessage.Text = "Select a user first.";
        return null;
    }

    private async void RefreshUsers_Click(object sender, RoutedEventArgs e)
    {
        await LoadUsersAsync();
    }

    /// <summary>
    /// Shows the message the action returns, then reloads the list so the change is visible. On an
    /// exception only its message is shown and the list is not reloaded.
    /// </summary>
    private async Task AdminActionAsync(Func<Task<string>> action)
    {
        try
        {
            UsersMessage.Text = await action();
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            UsersMessage.Text = ex.Message;
        }
    }

    private async void NewUser_Click(object sender, RoutedEventArgs e)
    {
        // Passing no user opens the editor in create mode.
        var input = UserEditorDialog.Ask(this, null);
        if (input is null)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            var created = await _app.Api.CreateUserAsync(
                input.UserName, input.DisplayName, input.Email, input.Roles);
            // The temporary password from the create response is shown to the admin in a dialog.
            TemporaryPasswordDialog.Show(this, created.User.UserName, created.TemporaryPassword);
            return $"User {created.User.UserName} created.";
        });
    }

    private async void EditUser_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user is null)
        {
            return;
        }

        var input = UserEditorDialog.Ask(this, user);
        if (input is null)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            // A missing email is sent as an empty string, and the enabled flag is left null,
            // unlike ToggleUser_Click, which sends only that flag.
            await _app.Api.UpdateUserAsync(user.Id, input.DisplayName, input.Email ?? "", input.Roles, null);
            return $"User {user.UserName} updated.";
        });
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user is null)
        {
            return;
        }

        // Resetting ends the user's sessions, so it asks for confirmation first; anything but OK
        // cancels.
        if (MessageBox.Show(this, $"Reset the password of {user.UserName}? Their current sessions end and they must choose a new password at next sign-in.",
                "Reset password", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            var reset = await _app.Api.ResetUserPasswordAsync(user.Id);
            TemporaryPasswordDialog.Show(this, user.UserName, reset.TemporaryPassword);
            return $"Password of {user.UserName} reset.";
        });
    }

    private async void ResetMfa_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user is null)
        {
            return;
        }

        if (MessageBox.Show(this, $"Reset two-factor authentication for {user.UserName}? Use this when they lost or replaced their phone.",
                "Reset two-factor", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            await _app.Api.ResetUserMfaAsync(user.Id);
            return $"Two-factor authentication reset for {user.UserName}.";
        });
    }

    private async void UnlockUser_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user is null)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            await _app.Api.UnlockUserAsync(user.Id);
            return $"{user.UserName} unlocked.";
        });
    }

    private async void ToggleUser_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser();
        if (user is null)
        {
            return;
        }

        // The action is the opposite of the current state. Only disabling asks for confirmation,
        // because it signs the user out.
        var enable = !user.IsEnabled;
        if (!enable &&
            MessageBox.Show(this, $"Disable {user.UserName}? They are signed out immediately.",
                "Disable user", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            await _app.Api.UpdateUserAsync(user.Id, null, null, null, enable);
            return $"{user.UserName} {(enable ? "enabled" : "disabled")}.";
        });
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var input = ChangePasswordDialog.Ask(this);
        if (input is null)
        {
            return;
        }

        try
        {
            // The dialog's result is a nullable value, so the inputs are read through Value.
            await _auth.ChangePasswordAsync(input.Value.Current, input.Value.NewPassword);
            MessageBox.Show(this, "Your password was changed. Other signed-in sessions have been ended.",
                "TaltaVel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Change password", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void SetupMfa_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Begins the setup on the server, shows the code dialog and then confirms. Cancelling
            // the dialog returns before ConfirmMfaAsync, so two-factor authentication is not
            // confirmed.
            var setup = await _auth.BeginMfaSetupAsync();
            var code = MfaSetupDialog.Ask(this, setup);
            if (code is null)
            {
                return;
            }
            await _auth.ConfirmMfaAsync(code);
            MessageBox.Show(this, "Two-factor authentication is now on. You will be asked for a code at every sign-in.",
                "TaltaVel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Two-factor authentication", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeviceNumberBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Not awaited, because the key handler is synchronous; the _connecting guard in
            // ConnectAsync turns away repeated Enter presses.
            _ = ConnectAsync();
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAsync();
    }

    /// <summary>
    /// True while a connection attempt runs. The Enter key, a device double-click and a link all
    /// reach ConnectAsync without the disabled Connect button, so they are turned away here.
    /// </summary>
    private bool _connecting;

    /// <summary>
    /// Order of checks: one attempt at a time, a valid number, not this computer, then a known
    /// identity. Only after all of them does any UI change or network call happen.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_connecting)
        {
            return;
        }
        // Parsing is left to DeviceNumber.TryParse; any text it rejects is reported as an invalid
        // ID.
        if (!DeviceNumber.TryParse(DeviceNumberBox.Text, out var number))
        {
            ConnectMessage.Text = "Enter a valid 9-digit Device ID.";
            return;
        }
        // Connecting to this computer's own number is refused before any network call.
        if (_agent.DeviceNumber == number)
        {
            ConnectMessage.Text = "That is this computer's own address. Enter the address shown on the other computer.";
            return;
        }

        // Identification happens before connecting, so a guest never makes the
        // host wait for a name.
        if (!EnsureIdentity())
        {
            return;
        }

        // Only the second entry (index 1) selects unattended; any other selection, including none,
        // means attended.
        var mode = ModeBox.SelectedIndex == 1 ? SessionMode.Unattended : SessionMode.Attended;

        // The button is disabled for mouse users, and _connecting covers the other paths; finally
        // resets both.
        ConnectButton.IsEnabled = false;
        _connecting = true;
        // A remote-control session waits for the person at the other computer
        // to accept.
        ConnectMessage.Text = mode == SessionMode.Attended
            ? "Waiting for the user on the remote computer to accept…"
            : "Connecting…";
        try
        {
            // Two callbacks let the connect logic ask the user for the unattended password and
            // decide on a changed device key.
            var outcome = await _app.ConnectAsync(number, mode,
                // Called on the thread that negotiates, so the prompt has to
                // run on the dispatcher; the negotiator waits for the answer.
                () => Dispatcher.InvokeAsync(
                    () => PasswordDialog.Ask(this, DeviceNumber.Format(number))).Task.Unwrap(),
                // A device whose key differs from the pinned one needs the user's decision.
                (pinned, presented) => Dispatcher.InvokeAsync(
                    () => PinMismatchDialog.Ask(this, DeviceNumber.Format(number), pinned, presented)).Task.Unwrap());

            // No engine means the attempt failed or was refused; outcome.Error carries the reason.
            if (outcome.Engine is null)
            {
                ConnectMessage.Text = outcome.Error;
                return;
            }

            ConnectMessage.Text = "Negotiating secure connection…";
            // StartAsync is awaited, so _connecting stays true and the button disabled until the
            // session window has finished starting.
            var window = new RemoteSessionWindow(outcome.Engine, outcome.Accepted, _options);
            window.Show();
            await window.StartAsync();
            ConnectMessage.Text = "";
            if (_auth.IsSignedIn)
            {
                // Refreshes session history in the background; only signed-in users have it.
                _ = LoadSessionsAsync();
            }

            RefreshConnection();
        }
        catch (Exception ex)
        {
            // The device number is logged as a structured Serilog property.
            Log.Error(ex, "Connecting to device {DeviceNumber} failed", number);
            ConnectMessage.Text = ex.Message;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
            _connecting = false;
        }
    }

    /// <summary>
    /// Grid row adapter around a device, turning its fields into display strings.
    /// </summary>
    public sealed record DeviceRow(TaltaVel.Client.Core.ApiDevice Device)
    {
        public string DisplayName => !string.IsNullOrWhiteSpace(Device.Alias)
            ? $"{Device.Alias} ({Device.MachineName})"
            : Device.MachineName;

        public string DeviceNumberDisplay => Device.DeviceNumberDisplay;

        public string GroupName => Device.GroupName ?? "";

        public string OsVersion => Device.OsVersion ?? "";

        public string Unattended => Device.UnattendedEnabled ? "Yes" : "No";

        /// <summary>
        /// Shown in local time in the short "g" format, or empty when the device has never been
        /// seen.
        /// </summary>
        public string LastSeen => Device.LastSeenAt is { } seen
            ? seen.ToLocalTime().ToString("g") : "";

        /// <summary>
        /// The brush is looked up each time the property is read, so a row shows whatever theme was
        /// active when it was bound.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => Device.IsOnline
            ? (System.Windows.Media.Brush)Application.Current.FindResource("OkBrush")
            : (System.Windows.Media.Brush)Application.Current.FindResource("Fg2Brush");
    }

    /// <summary>
    /// Session row with every column already formatted as text by LoadSessionsAsync.
    /// </summary>
    public sealed record SessionRow(
        string Started,
        string Device,
        string Mode,
        string Status,
        string Path,
        string Duration,
        string EndReason,
        string Title,
        string Subtitle);

    /// <summary>
    /// Grid row adapter around a user account.
    /// </summary>
    public sealed record UserRow(ApiUser User)
    {
        public string UserName => User.UserName;

        public string DisplayName => User.DisplayName;

        public string RolesText => string.Join(", ", User.Roles);

        /// <summary>
        /// Checks run in order, so the first match wins: a disabled and locked user shows
        /// "Disabled". A lock whose time has passed no longer counts.
        /// </summary>
        public string StatusText => !User.IsEnabled ? "Disabled"
            : User.LockedUntil is { } until && until > DateTime.UtcNow ? "Locked"
            : User.MustChangePassword ? "Password change due"
            : "Active";

        public string MfaText => User.MfaEnabled ? "On" : "Off";

        /// <summary>
        /// Shown in local time, or "Never" when the user has not signed in yet.
        /// </summary>
        public string LastLogin => User.LastLoginAt is { } login
            ? login.ToLocalTime().ToString("g") : "Never";
    }

    /// <summary>One connected inbound session, as listed on the dashboard.</summary>
    public sealed record IncomingSessionRow(Guid SessionId, string TechnicianName, string Description);
}
