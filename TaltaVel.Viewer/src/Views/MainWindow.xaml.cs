/*
 * Drives the main window: a sign-in overlay, a dashboard with the machine's own address and a
 * connect box, and device, session and user pages. Service events are queued onto the UI thread.
 * On load the window shows the own address, tries a silent sign-in, otherwise brings up signaling
 * for a named guest, and then offers any pending link. Every sign-in step goes through
 * RunStepAsync, which keeps the challenge token between steps and shows the panel the server asks
 * for. Lists load from the API and are filtered locally. ConnectAsync blocks reentry, makes sure
 * the user has a name, opens the session window and asks for passwords or pin decisions through
 * dialogs on the UI thread.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using TaltaVel.Client.Core;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Protocol;
using TaltaVel.Viewer.Services;

namespace TaltaVel.Viewer.Views;

/// <summary>Console Viewer main window: direct address, username/password sign-in with
/// two-factor authentication, dashboard, device list, session history and user management.</summary>
public partial class MainWindow : Window
{
    private readonly AuthService _auth;
    private readonly ViewerAppService _app;
    private readonly ViewerOptions _options;
    /// <summary>
    /// The full device list from the last load. Filtering and status updates work on it, and
    /// LoadDevicesAsync replaces it as a whole.
    /// </summary>
    private List<ApiDevice> _devices = [];

    /// <summary>Challenge token while an authentication code is still pending.</summary>
    private string? _challengeToken;

    public MainWindow(AuthService auth, ViewerAppService app, ViewerOptions options)
    {
        InitializeComponent();
        _auth = auth;
        _app = app;
        _options = options;

        ServerText.Text = options.ServerUrl;
        FileRootText.Text = app.FileTransferRoot;
        LogDirText.Text = Path.Combine(AuthService.DataDirectory, "logs");

        // These events can be raised off the UI thread, so each handler is queued with
        // BeginInvoke, which also does not block the code that raised it.
        _auth.Changed += () => Dispatcher.BeginInvoke(OnAuthChanged);
        _app.DeviceStatusChanged += s => Dispatcher.BeginInvoke(() => OnDeviceStatus(s.DeviceId, s.IsOnline));
        _app.SignalingStateChanged += () => Dispatcher.BeginInvoke(RefreshConnection);

        // The address is read again on every activation, so a host agent installed while the
        // window was open shows up.
        Activated += (_, _) => LoadMyAddress();
        Loaded += async (_, _) =>
        {
            LoadMyAddress();
            RefreshConnection();
            // The link's number fills the box at once, but the prompt to connect waits until
            // sign-in has been tried.
            if (PendingConnect is { } pending)
            {
                DeviceNumberBox.Text = pending.ToString();
            }

            OnAuthChanged();
            DeviceNumberBox.Focus();
            // A successful silent sign-in runs AfterSignInAsync, which offers the pending link
            // itself, hence the return. A guest without a name gets no signaling until the first
            // connect asks for one.
            if (await _auth.TrySilentSignInAsync())
            {
                await AfterSignInAsync();
                return;
            }

            if (_auth.GuestName is not null)
            {
                await EnsureSignalingQuietlyAsync();
            }

            await ConnectToPendingLinkAsync();
        };
    }

    private async Task EnsureSignalingQuietlyAsync()
    {
        try
        {
            // Errors are shown in the connect message instead of thrown, and the status indicator
            // is refreshed either way.
            await _app.EnsureSignalingAsync();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Cannot reach the TaltaVel server: " + ex.Message;
        }

        RefreshConnection();
    }

    /// <summary>A guest chooses a name the first time something needs one.
    /// Returns false if the user cancelled, in which case a guest name stays unset.</summary>
    private bool EnsureIdentity()
    {
        // A signed-in user or a guest who already has a name needs no dialog.
        if (_auth.IsSignedIn || !string.IsNullOrWhiteSpace(_auth.GuestName))
        {
            return true;
        }

        var name = NameDialog.Ask(this, _auth.GuestName);
        if (name is null)
        {
            return false;
        }

        _auth.SetGuestName(name);
        return true;
    }

    private async void ChangeName_Click(object sender, RoutedEventArgs e)
    {
        // Unlike EnsureIdentity, this always asks, then makes sure signaling is up.
        var name = NameDialog.Ask(this, _auth.GuestName);
        if (name is not null)
        {
            _auth.SetGuestName(name);
            await EnsureSignalingQuietlyAsync();
        }
    }

    // -------- sign in --------

    private void ShowSignIn_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel(CredentialsPanel);
        SignInMessage.Text = "";
        SignInOverlay.Visibility = Visibility.Visible;
        UserNameBox.Focus();
    }

    private void SkipSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Throws away any half-finished challenge, the typed password and the challenge inputs,
        // then returns to the credentials panel.
        _challengeToken = null;
        ClearChallengeFields();
        PasswordInput.Clear();
        SignInMessage.Text = "";
        SignInOverlay.Visibility = Visibility.Collapsed;
        DeviceNumberBox.Focus();
    }

    private void SignInField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SignIn_Click(sender, e);
        }
    }

    private void MfaCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SubmitMfaCode_Click(sender, e);
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Only the password's length is checked, so a password made of spaces is still sent.
        if (string.IsNullOrWhiteSpace(UserNameBox.Text) || PasswordInput.Password.Length == 0)
        {
            SignInMessage.Text = "Enter your user name and password.";
            return;
        }

        await RunStepAsync(() => _auth.LoginAsync(
            UserNameBox.Text, PasswordInput.Password, RememberCheck.IsChecked == true));
    }

    private async void SubmitNewPassword_Click(object sender, RoutedEventArgs e)
    {
        // Only equality is checked here; the server decides what passwords it accepts.
        if (NewPasswordInput.Password != ConfirmPasswordInput.Password)
        {
            SignInMessage.Text = "The passwords do not match.";
            return;
        }

        // These buttons sit on panels that RunStepAsync shows only after it has stored a challenge
        // token, which is why the token is treated as non-null.
        await RunStepAsync(() => _auth.CompleteAsync(_challengeToken!, NewPasswordInput.Password, null));
    }

    private async void SubmitMfaSetup_Click(object sender, RoutedEventArgs e)
    {
        await RunStepAsync(() => _auth.CompleteAsync(_challengeToken!, null, MfaSetupCodeBox.Text));
    }

    private async void SubmitMfaCode_Click(object sender, RoutedEventArgs e)
    {
        await RunStepAsync(() => _auth.CompleteAsync(_challengeToken!, null, MfaCodeBox.Text));
    }

    private void BackToSignIn_Click(object sender, RoutedEventArgs e)
    {
        _challengeToken = null;
        ShowPanel(CredentialsPanel);
        SignInMessage.Text = "";
    }

    /// <summary>
    /// The window is disabled during the call so no second step can start. A completed result
    /// clears the challenge and finishes sign-in. Otherwise the token is stored and the Required
    /// string picks the panel: ChangePassword, EnrollMfa or VerifyMfa; any other value is only
    /// reported.
    /// </summary>
    private async Task RunStepAsync(Func<Task<AuthStep>> step)
    {
        IsEnabled = false;
        SignInMessage.Text = "Signing in…";
        try
        {
            var result = await step();
            // The password is cleared after any server answer, not only on success.
            PasswordInput.Clear();
            if (result.Completed)
            {
                SignInMessage.Text = "";
                _challengeToken = null;
                ClearChallengeFields();
                await AfterSignInAsync();
                return;
            }

            _challengeToken = result.ChallengeToken;
            SignInMessage.Text = "";
            switch (result.Required)
            {
                case "ChangePassword":
                    ShowPanel(ChangePasswordPanel);
                    NewPasswordInput.Focus();
                    break;
                case "EnrollMfa":
                    // The QR image is rendered from the otpauth URI, and the secret is also shown
                    // as text for manual entry.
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
                default:
                    SignInMessage.Text = $"Unsupported sign-in step: {result.Required}";
                    break;
            }
        }
        catch (ApiException ex)
        {
            // A 429 asks the user to wait. A 401 on the first step, when no challenge is held yet,
            // clears the password for another try. A 401 during a later step keeps the token.
            SignInMessage.Text = ex.Status == 429 ? "Too many attempts. Wait a minute and try again."
                : ex.Message;
            if (ex.Status == 401 && _challengeToken is null)
            {
                PasswordInput.Clear();
                PasswordInput.Focus();
            }
        }
        catch (Exception ex)
        {
            // Any other failure is reported as the server being unreachable.
            SignInMessage.Text = "Cannot reach the server: " + ex.Message;
        }
        finally
        {
            // Re-enabled on every path, including after errors.
            IsEnabled = true;
        }
    }

    private void ShowPanel(FrameworkElement panel)
    {
        // Exactly one of the four panels is visible at a time; the back button is hidden only on
        // the credentials panel.
        foreach (FrameworkElement candidate in new FrameworkElement[]
                 { CredentialsPanel, ChangePasswordPanel, MfaSetupPanel, MfaCodePanel })
        {
            candidate.Visibility = ReferenceEquals(candidate, panel) ? Visibility.Visible : Visibility.Collapsed;
        }

        BackToSignInButton.Visibility = ReferenceEquals(panel, CredentialsPanel)
            ? Visibility.Collapsed : Visibility.Visible;
    }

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

    // -------- pending one-click connection --------

    public long? PendingConnect { get; init; }
    /// <summary>
    /// Both Loaded and AfterSignInAsync call ConnectToPendingLinkAsync, so this flag makes sure the
    /// prompt appears at most once.
    /// </summary>
    private bool _pendingHandled;

    private async Task ConnectToPendingLinkAsync()
    {
        if (PendingConnect is not long pending || _pendingHandled)
        {
            return;
        }

        _pendingHandled = true;
        DeviceNumberBox.Text = pending.ToString();
        // The user confirms before connecting because the request came from outside the app.
        var answer = MessageBox.Show(this,
            $"Connect to device {DeviceNumber.Format(pending)}?\n\nThis request came from a link in your browser.",
            "TaltaVel", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            await ConnectAsync();
        }
    }

    // -------- auth state --------

    private async Task AfterSignInAsync()
    {
        SignInOverlay.Visibility = Visibility.Collapsed;
        OnAuthChanged();
        // A signaling failure is reported but does not stop the lists from loading. The user list
        // loads only for admins.
        try
        {
            await _app.EnsureSignalingAsync();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Signaling connection failed: " + ex.Message;
        }

        RefreshConnection();
        await LoadDevicesAsync();
        await LoadSessionsAsync();
        if (_auth.User?.IsAdmin == true)
        {
            await LoadUsersAsync();
        }

        DeviceNumberBox.Focus();
        await ConnectToPendingLinkAsync();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // After signing out, a guest who has a name gets signaling back.
        await _auth.SignOutAsync();
        if (_auth.GuestName is not null)
        {
            await EnsureSignalingQuietlyAsync();
        }
    }

    private void OnAuthChanged()
    {
        // A signed-in user sees the account pages. A guest sees a name button and a note that the
        // other side marks them as not signed in.
        var user = _auth.User;
        bool signedIn = user is not null;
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
            ? $"Signed in as {user!.UserName} · two-factor authentication {(user.MfaEnabled ? "on" : "off")}"
            : $"Not signed in. Connecting as \"{_auth.GuestName ?? "(name asked on first connect)"}\"; the other side sees this name marked \"not signed in\".";
        // Offered only to a signed-in user whose two-factor authentication is off.
        SetupMfaButton.Visibility = user is { MfaEnabled: false } ? Visibility.Visible : Visibility.Collapsed;

        // If a page that is now hidden was selected, the view falls back to the dashboard.
        if (!signedIn && (NavDevices.IsChecked == true || NavSessions.IsChecked == true || NavUsers.IsChecked == true))
        {
            NavDashboard.IsChecked = true;
        }
    }

    private void RefreshConnection()
    {
        // Reads the service's current state each time; no state is stored in the window.
        bool online = _app.IsSignalingConnected;
        ConnText.Text = online ? "Connected to server" : "Disconnected";
        ConnDot.Fill = (Brush)FindResource(online ? "OkBrush" : "Fg2Brush");
        AddressStatusBadge.Background = (Brush)FindResource(online ? "OkBrush" : "Fg2Brush");
        AddressStatusGlyph.Text = online ? "\uE73E" : "\uE711";
        AddressStatusBadge.ToolTip = online ? "Connected to the TaltaVel server" : "Not connected to the TaltaVel server";
    }

    /// <summary>This computer's own TaltaVel address, read from the local Host Agent's state file.</summary>
    private static string HostStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaVel", "Host", "state.json");

    /// <summary>
    /// Reads DeviceNumber from the host agent's JSON. A missing file, a read or parse error, a
    /// non-number value or an invalid number all hide the address and show the no-host text. Other
    /// exception types still propagate.
    /// </summary>
    private void LoadMyAddress()
    {
        long? deviceNumber = null;
        try
        {
            if (File.Exists(HostStatePath))
            {
                using var state = JsonDocument.Parse(File.ReadAllText(HostStatePath));
                if (state.RootElement.TryGetProperty("DeviceNumber", out var value) &&
                    value.ValueKind == JsonValueKind.Number)
                {
                    deviceNumber = value.GetInt64();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Serilog.Log.Debug(ex, "Could not read the Host Agent state");
        }

        if (deviceNumber is { } number && DeviceNumber.IsValid(number))
        {
            MyAddressText.Text = DeviceNumber.Format(number);
            MyAddressPanel.Visibility = Visibility.Visible;
            NoHostText.Visibility = Visibility.Collapsed;
        }
        else
        {
            MyAddressPanel.Visibility = Visibility.Collapsed;
            NoHostText.Visibility = Visibility.Visible;
        }
    }

    private async void Invite_Click(object sender, RoutedEventArgs e)
    {
        // A clipboard failure is ignored. Otherwise the label shows Copied for two seconds and
        // then returns to Invite.
        var text = $"Please connect to my computer with TaltaVel. My address is {MyAddressText.Text}.";
        try
        {
            Clipboard.SetText(text);
            InviteText.Text = "Copied";
            await Task.Delay(2000);
            InviteText.Text = "Invite";
        }
        catch (Exception)
        {
            // Clipboard can be unavailable briefly; ignore.
        }
    }

    private void DeviceNumberBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AddressPlaceholder.Visibility = string.IsNullOrEmpty(DeviceNumberBox.Text) ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // -------- navigation --------

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the page elements exist; the
        // null check skips that call.
        if (PageDashboard is null)
        {
            return;
        }

        PageDashboard.Visibility = NavDashboard.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageDevices.Visibility = NavDevices.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSessions.Visibility = NavSessions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageUsers.Visibility = NavUsers.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // -------- devices --------

    private async Task LoadDevicesAsync()
    {
        try
        {
            // Only the first page of up to 500 devices is loaded.
            var page = await _app.Api.ListDevicesAsync(null, null, 1, 500);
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
        // The search term matches machine name or alias without regard to case, or any run of
        // digits in the number; 12 matches 123456789. Online devices sort first, then by alias or
        // name. The online list ignores the term.
        var term = DeviceSearchBox.Text?.Trim() ?? "";
        var filtered = _devices
            .Where(d => term.Length == 0
                        || d.MachineName.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || (d.Alias?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                        || d.DeviceNumber.ToString().Contains(term, StringComparison.Ordinal))
            .OrderByDescending(d => d.IsOnline)
            .ThenBy(d => d.Alias ?? d.MachineName)
            .ToList();

        DevicesList.ItemsSource = filtered.Select(d => new DeviceRow(d)).ToList();
        OnlineDevicesList.ItemsSource = _devices
            .Where(d => d.IsOnline)
            .OrderBy(d => d.Alias ?? d.MachineName)
            .Select(d => new DeviceRow(d))
            .ToList();
    }

    private void OnDeviceStatus(Guid id, bool online)
    {
        // A known device is updated in place with the current UTC time as last seen. An unknown id
        // triggers a full reload that is not awaited.
        var index = _devices.FindIndex(d => d.Id == id);
        if (index >= 0)
        {
            _devices[index] = _devices[index] with { IsOnline = online, LastSeenAt = DateTime.UtcNow };
            ApplyDeviceFilter();
        }
        else
        {
            _ = LoadDevicesAsync();
        }
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync();

    private void DeviceSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ApplyDeviceFilter();

    private void DeviceList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Fills the connect box, returns to the dashboard and starts connecting without awaiting;
        // ConnectAsync's flag blocks double starts.
        if ((sender as System.Windows.Controls.ListView)?.SelectedItem is DeviceRow row)
        {
            DeviceNumberBox.Text = row.Device.DeviceNumber.ToString();
            NavDashboard.IsChecked = true;
            _ = ConnectAsync();
        }
    }

    // -------- sessions --------

    private async Task LoadSessionsAsync()
    {
        try
        {
            // Takes the first 200 sessions. The recent list shows the first 8 in the order the
            // server returned them.
            var page = await _app.Api.ListSessionsAsync(1, 200);
            var rows = page.Items.Select(s =>
            {
                var device = string.IsNullOrWhiteSpace(s.DeviceAlias)
                    ? s.MachineName : $"{s.DeviceAlias} ({s.MachineName})";
                // Whole hours, so a session of a day or more keeps its days.
                var duration = s.ConnectedAt is { } connected && (s.EndedAt ?? DateTime.UtcNow) - connected is var span
                    ? $@"{(int)span.TotalHours:00}:{span:mm\:ss}" : "";
                // Duration is empty when the session never connected and runs to now while it is
                // ongoing; 26 hours, 3 minutes and 4 seconds shows as 26:03:04.
                return new SessionRow(
                    Started: s.RequestedAt.ToLocalTime().ToString("g"),
                    Device: device + " · " + DeviceNumber.Format(s.DeviceNumber),
                    Mode: s.Mode.ToString(),
                    Status: s.Status,
                    Path: s.ConnectionPath.ToString(),
                    Duration: duration,
                    EndReason: s.EndReason ?? "",
                    Title: device,
                    Subtitle: $"{s.RequestedAt.ToLocalTime():g} · {s.Status}" +
                              (duration.Length > 0 ? $" · {duration}" : ""));
            }).ToList();
            SessionsList.ItemsSource = rows;
            RecentSessionsList.ItemsSource = rows.Take(8).ToList();
        }
        catch (Exception ex)
        {
            ConnectMessage.Text = "Could not load sessions: " + ex.Message;
        }
    }

    private async void RefreshSessions_Click(object sender, RoutedEventArgs e) => await LoadSessionsAsync();

    // -------- users (admin) --------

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

    private ApiUser? SelectedUser()
    {
        // With nothing selected, the user gets a prompt and callers stop.
        if (UsersList.SelectedItem is UserRow row)
        {
            return row.User;
        }

        UsersMessage.Text = "Select a user first.";
        return null;
    }

    private async void RefreshUsers_Click(object sender, RoutedEventArgs e) => await LoadUsersAsync();

    private async Task AdminActionAsync(Func<Task<string>> action)
    {
        try
        {
            // The list reloads only after the action succeeds; any failure's message replaces the
            // status text.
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
        var input = UserEditorDialog.Ask(this, null);
        if (input is null)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            var created = await _app.Api.CreateUserAsync(input.UserName, input.DisplayName, input.Email, input.Roles);
            // The temporary password is shown in its dialog before the status message is set.
            TemporaryPasswordDialog.Show(this, created.User.UserName, created.TemporaryPassword);
            return $"User {created.User.UserName} created.";
        });
    }

    private async void EditUser_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedUser() is not { } user)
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
            await _app.Api.UpdateUserAsync(user.Id, input.DisplayName, input.Email ?? "", input.Roles, null);
            return $"User {user.UserName} updated.";
        });
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedUser() is not { } user)
        {
            return;
        }

        if (MessageBox.Show(this,
                $"Reset the password of {user.UserName}? Their current sessions end and they must choose a new password at next sign-in.",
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
        if (SelectedUser() is not { } user)
        {
            return;
        }

        if (MessageBox.Show(this,
                $"Reset two-factor authentication for {user.UserName}? Use this when they lost or replaced their phone.",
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
        if (SelectedUser() is not { } user)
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
        if (SelectedUser() is not { } user)
        {
            return;
        }

        // Only disabling asks for confirmation; enabling goes straight through.
        bool enable = !user.IsEnabled;
        if (!enable && MessageBox.Show(this, $"Disable {user.UserName}? They are signed out immediately.",
                "Disable user", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        await AdminActionAsync(async () =>
        {
            // Null is passed for display name, email and roles, and only the enabled flag is
            // given.
            await _app.Api.UpdateUserAsync(user.Id, null, null, null, enable);
            return $"{user.UserName} {(enable ? "enabled" : "disabled")}.";
        });
    }

    // -------- own account --------

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var input = ChangePasswordDialog.Ask(this);
        if (input is null)
        {
            return;
        }

        try
        {
            // Failures are shown in a warning box instead of propagating from the async void
            // handler.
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
            // Setup starts on the server before the dialog opens. Cancelling the dialog returns
            // null, and the code is then never confirmed.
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

    // -------- connect --------

    private void DeviceNumberBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _ = ConnectAsync();
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    // True while a connection attempt runs: Enter and a device double-click reach ConnectAsync
    // without the disabled Connect button.
    private bool _connecting;

    /// <summary>
    /// The flag guards against reentry, because Enter and double-click bypass the disabled button.
    /// Mode index 1 means unattended, and any other index means attended.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_connecting)
        {
            return;
        }
        if (!DeviceNumber.TryParse(DeviceNumberBox.Text, out var number))
        {
            ConnectMessage.Text = "Enter a valid 9-digit Device ID.";
            return;
        }

        // Asked here rather than automatically at app start, so opening the client never
        // pops a name box out of nowhere.
        if (!EnsureIdentity())
        {
            return;
        }

        var mode = ModeBox.SelectedIndex == 1 ? SessionMode.Unattended : SessionMode.Attended;
        ConnectButton.IsEnabled = false;
        _connecting = true;
        ConnectMessage.Text = mode == SessionMode.Attended
            ? "Waiting for the user on the remote computer to accept…"
            : "Connecting…";

        try
        {
            // The service may ask for a password or a pin decision from another thread. Each
            // dialog runs through Dispatcher.InvokeAsync, and Unwrap turns the nested task into
            // the dialog's own result.
            var outcome = await _app.ConnectAsync(number, mode,
                passwordProvider: () => Dispatcher.InvokeAsync(() =>
                    PasswordDialog.Ask(this, DeviceNumber.Format(number))).Task.Unwrap(),
                pinMismatchHandler: (pinned, presented) => Dispatcher.InvokeAsync(() =>
                    PinMismatchDialog.Ask(this, DeviceNumber.Format(number), pinned, presented)).Task.Unwrap());

            // A missing engine means the attempt failed without throwing; its error text is shown.
            if (outcome.Engine is null)
            {
                ConnectMessage.Text = outcome.Error;
                return;
            }

            ConnectMessage.Text = "Negotiating secure connection…";
            var window = new RemoteSessionWindow(outcome.Engine, outcome.Accepted, _options);
            window.Show();
            // The connect state lasts until the session window finishes StartAsync. Session
            // history is then refreshed without awaiting, and only for signed-in users.
            await window.StartAsync();
            ConnectMessage.Text = "";
            if (_auth.IsSignedIn)
            {
                _ = LoadSessionsAsync();
            }
            RefreshConnection();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Connecting to device {DeviceNumber} failed", number);
            ConnectMessage.Text = ex.Message;
        }
        finally
        {
            // Always restored, so a failed attempt never leaves connecting blocked.
            ConnectButton.IsEnabled = true;
            _connecting = false;
        }
    }

    /// <summary>A device row joined with liveness for display.</summary>
    public sealed record DeviceRow(ApiDevice Device)
    {
        /// <summary>
        /// Shows the alias followed by the machine name in brackets, or the machine name alone when
        /// there is no alias.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Device.Alias)
            ? Device.MachineName : Device.Alias + " (" + Device.MachineName + ")";

        public string DeviceNumberDisplay => Device.DeviceNumberDisplay;
        public string GroupName => Device.GroupName ?? "";
        public string OsVersion => Device.OsVersion ?? "";
        public string Unattended => Device.UnattendedEnabled ? "Yes" : "No";
        /// <summary>
        /// Last seen is converted to local time and is empty if never seen.
        /// </summary>
        public string LastSeen => Device.LastSeenAt is { } t ? t.ToLocalTime().ToString("g") : "";
        public Brush StatusBrush => Device.IsOnline
            ? (Brush)Application.Current.FindResource("OkBrush")
            : (Brush)Application.Current.FindResource("Fg2Brush");
    }

    /// <summary>A session row for the history lists.</summary>
    public sealed record SessionRow(
        string Started, string Device, string Mode, string Status, string Path, string Duration,
        string EndReason, string Title, string Subtitle);

    /// <summary>A user row for the management list.</summary>
    public sealed record UserRow(ApiUser User)
    {
        public string UserName => User.UserName;
        public string DisplayName => User.DisplayName;
        public string RolesText => string.Join(", ", User.Roles);

        /// <summary>
        /// Checked in order: disabled, then locked if the lock ends after the current UTC time,
        /// then a password change is due, then active. A disabled and locked user shows Disabled.
        /// </summary>
        public string StatusText => !User.IsEnabled ? "Disabled"
            : User.LockedUntil is { } until && until > DateTime.UtcNow ? "Locked"
            : User.MustChangePassword ? "Password change due" : "Active";

        public string MfaText => User.MfaEnabled ? "On" : "Off";
        /// <summary>
        /// Never is shown when no login is recorded.
        /// </summary>
        public string LastLogin => User.LastLoginAt is { } t ? t.ToLocalTime().ToString("g") : "Never";
    }
}
