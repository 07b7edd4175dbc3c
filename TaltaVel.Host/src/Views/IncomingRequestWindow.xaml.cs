using System.Windows;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Host.Agent.Views;

/// <summary>
/// The consent dialog for an incoming session request.
/// </summary>
public partial class IncomingRequestWindow : Window
{
    private readonly TaskCompletionSource<bool> _decision = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    private readonly DateTimeOffset _expiresAt;

    private IncomingRequestWindow(IncomingSessionRequestDto dto)
    {
        InitializeComponent();
        _expiresAt  = dto.ExpiresAt;
        NameText.Text        = dto.TechnicianName;
        UpnText.Text         = dto.TechnicianUpn;
        PermissionsText.Text = Describe(dto.RequestedPermissions);

        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();
        AcceptButton.Focus();
    }

    /// <summary>The user's decision. Also the way a cancelled request withdraws the dialog.</summary>
    public static Task<bool> AskAsync(IncomingSessionRequestDto dto, CancellationToken ct)
    {
        var window = new IncomingRequestWindow(dto);
        // A request that expired before it arrived is declined by the constructor's first Tick,
        // which has closed the window: a closed window cannot be shown.
        if (window._decision.Task.IsCompleted) return window._decision.Task;
        ct.Register(() => window.Dispatcher.BeginInvoke(() => window.Finish(false)));
        window.Show();
        window.Activate();
        return window._decision.Task;
    }

    /// <summary>Names what is being asked for, in terms the user can weigh.</summary>
    private static string Describe(SessionPermissions p)
    {
        var parts = new List<string>();
        if (p.HasFlag(SessionPermissions.Control))  parts.Add("view and control");
        else if (p.HasFlag(SessionPermissions.View)) parts.Add("view only");

        if (p.HasFlag(SessionPermissions.FileTransfer)) parts.Add("file transfer");
        if (p.HasFlag(SessionPermissions.Clipboard))    parts.Add("clipboard");

        return string.Join(", ", parts);
    }

    private void Tick()
    {
        var left = _expiresAt - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            Finish(false);
            return;
        }
        CountdownText.Text = $"in {Math.Ceiling(left.TotalSeconds):0} s";
    }

    private void Accept_Click(object sender, RoutedEventArgs e)  => Finish(true);
    private void Decline_Click(object sender, RoutedEventArgs e) => Finish(false);

    private void Finish(bool accepted)
    {
        if (!_decision.TrySetResult(accepted)) return;
        _timer.Stop();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _decision.TrySetResult(false);
        _timer.Stop();
        base.OnClosed(e);
    }
}
