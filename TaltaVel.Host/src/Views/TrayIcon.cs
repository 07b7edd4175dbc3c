using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using TaltaVel.Host.Agent.Services;

namespace TaltaVel.Host.Agent.Views;

/// <summary>
/// The notification-area icon: opens the window, exits the program, and shows the agent's status
/// in its tooltip.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    readonly HostAgentService _agent;
    readonly NotifyIcon _icon;
    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    public TrayIcon(HostAgentService agent, Action show, Action exit)
    {
        _agent = agent;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => show());
        menu.Items.Add("Exit", null, (_, _) => exit());
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) show(); };
        _agent.Changed += OnChanged;
        Update();
    }

    // Changed may come from any thread; the icon is updated on the one that made it.
    void OnChanged() => _dispatcher.BeginInvoke(Update);

    void Update()
    {
        var status = _agent.Status switch
        {
            AgentStatus.Online => "Online",
            AgentStatus.Connecting => "Connecting…",
            AgentStatus.Offline => "Offline",
            AgentStatus.Error => "Error",
            _ => "Not registered",
        };
        var text = string.IsNullOrWhiteSpace(_agent.StatusDetail)
            ? $"TaltaVel: {status}"
            : $"TaltaVel: {status}. {_agent.StatusDetail}";
        // NotifyIcon refuses a tooltip longer than 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    public void Dispose()
    {
        _agent.Changed -= OnChanged;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
