/*
 * Runs the host agent and the viewer in one WPF process around a single dependency-injection host.
 * Startup goes in a fixed order: deployment verbs end the run at once, then logging starts, and a
 * single-instance check forwards the arguments to any running copy and exits. After that the host
 * is built and started, the agent is initialised or enrolled, and the viewer window, tray icon and
 * link handler are set up. The _exiting flag is shared state: it switches off close-to-tray and
 * banner syncing, and ExitApplication sets it so that teardown runs only once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;
using TaltaVel.Desktop.Services;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Host.Agent.Views;
using TaltaVel.Setup;
using TaltaVel.Viewer.Services;
using TaltaVel.Viewer.Views;
using Serilog;
using Application = System.Windows.Application;
using ViewerWindow = TaltaVel.Viewer.Views.MainWindow;

namespace TaltaVel.Desktop;

/// <summary>
/// The whole product: one process that hosts both the host agent and
/// the viewer, composed around a single service host, the tray icon and
/// its own link handler registration.
/// </summary>
public partial class App : Application
{
    /// <summary>The managed-deployment description of this product and
    /// of the separate applications it replaces.</summary>
    public static readonly SelfInstaller.Product SetupProduct = new(
        "TaltaVel", "TaltaVel", "App", "TaltaVel.exe", "TaltaVel",
        ["Software\\Classes\\taltavel"])
    {
        Replaces =
        [
            new SelfInstaller.Product("TaltaVel.Host", "TaltaVel Host", "Host",
                "TaltaVel.Host.exe", "TaltaVelHost"),
            new SelfInstaller.Product("TaltaVel.Viewer", "TaltaVel Viewer", "Viewer",
                "TaltaVel.Viewer.exe")
        ]
    };

    IHost? _host;
    TrayIcon? _tray;
    ViewerWindow? _mainWindow;
    SingleInstance? _instance;
    /// <summary>
    /// Set only by ExitApplication; once true, closing the window really closes it and banner
    /// syncing stops.
    /// </summary>
    bool _exiting;
    /// <summary>
    /// Open control banners keyed by agent session id, kept in step with
    /// HostAgentService.ActiveSessions by SyncControlBanners.
    /// </summary>
    readonly Dictionary<Guid, ControlBanner> _banners = [];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A deployment verb is the whole visit: it does its work and
        // nothing else is started.
        if (SelfInstaller.HandleStartup(SetupProduct, e.Args))
        {
            // Returns before logging or the single-instance check, so a deployment verb never
            // takes the instance mutex.
            Shutdown();
            return;
        }

        ThemeManager.ApplySaved();

        var logs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaVel", "logs");
        // The log folder must exist before the file sink writes; this call does nothing if the
        // folder is already there.
        Directory.CreateDirectory(logs);

        // Daily rolling file with a 1 GiB cap per file (1024 * 1024 * 1024 = 1,073,741,824 bytes)
        // and the newest 14 files kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(logs, "taltavel-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // A null result means another process already owns the session and has been handed these
        // arguments, so this one only exits.
        _instance = SingleInstance.TryAcquire(e.Args);
        if (_instance is null)
        {
            Log.Information("TaltaVel is already running; passed the request to it");
            // Flushed here because this return skips ExitApplication, the other place that
            // flushes.
            Log.CloseAndFlush();
            Shutdown();
            return;
        }

        // One host for both halves: the agent and the viewer share the
        // same HTTP client and services.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables("TALTAVEL_"))
            .UseSerilog()
            .ConfigureServices((ctx, services) =>
            {
                services.Configure<HostAgentOptions>(ctx.Configuration.GetSection("Agent"));
                services.Configure<ViewerOptions>(ctx.Configuration.GetSection("Viewer"));
                // Named client "api", which the agent and the viewer both use, with a 30-second
                // timeout per request.
                services.AddHttpClient("api", c =>
                {
                    c.Timeout = TimeSpan.FromSeconds(30);
                    c.DefaultRequestHeaders.UserAgent.ParseAdd(ClientUserAgent.Value);
                });
                services.AddSingleton<HostAgentService>();
                services.AddSingleton<AutoStartService>();
                services.AddSingleton<AuthService>();
                services.AddSingleton<ViewerAppService>();
            })
            .Build();

        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            System.Windows.MessageBox.Show(args.Exception.Message, "TaltaVel",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the process running after the message box
            // instead of letting WPF terminate it.
            args.Handled = true;
        };

        // The host must be started before services are resolved and used below.
        await _host.StartAsync();

        var services = _host.Services;
        var agent = services.GetRequiredService<HostAgentService>();
        var autoStart = services.GetRequiredService<AutoStartService>();
        autoStart.MigrateLegacy();

        // The approval dialog is shown on the UI thread on the agent's
        // behalf.
        agent.ApprovalHandler = (dto, ct) =>
            Dispatcher.InvokeAsync(() => IncomingRequestWindow.AskAsync(dto, ct)).Task.Unwrap();

        // Scripted enrollment needs two values after --enroll; for ["--enroll","A","B"] the index
        // is 0 and the length 3 > 2, but ["--enroll","A"] has length 2 and falls back to automatic
        // initialisation.
        var enrollIndex = Array.FindIndex(e.Args, a => string.Equals(
            a, "--enroll", StringComparison.OrdinalIgnoreCase));
        var scripted = enrollIndex >= 0 && e.Args.Length > enrollIndex + 2;
        await agent.InitializeAsync(automatic: !scripted);
        // An already enrolled agent ignores the scripted values; a failed enrollment falls back to
        // registration without a token.
        if (scripted && !agent.IsEnrolled)
        {
            try
            {
                await agent.EnrollAsync(e.Args[enrollIndex + 1], e.Args[enrollIndex + 2]);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Scripted enrollment failed; registering without a token");
                agent.StartAutoRegistration();
            }
        }

        RegisterLinkProtocol();

        var window = new ViewerWindow(
            services.GetRequiredService<AuthService>(),
            services.GetRequiredService<ViewerAppService>(),
            services.GetRequiredService<IOptions<ViewerOptions>>().Value,
            agent, autoStart)
        {
            PendingConnect = ParseLink(e.Args)
        };
        // Closing only hides the window and leaves the process in the tray, unless ExitApplication
        // has started.
        window.Closing += (_, args) =>
        {
            if (!_exiting)
            {
                args.Cancel = true;
                window.Hide();
            }
        };
        _mainWindow = window;

        _tray = new TrayIcon(agent, ShowMainWindow, ExitApplication);

        // Control banners follow the agent's active sessions.
        agent.Changed += () => Dispatcher.BeginInvoke(() => SyncControlBanners(agent));

        // Forwarded arguments arrive on the pipe listener's background task, so they are moved
        // onto the UI thread first.
        _instance.Listen(args => Dispatcher.BeginInvoke(() => OnSecondStart(args)));

        // With --minimized the process starts with only the tray icon visible.
        if (!e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            ShowMainWindow();
    }

    void SyncControlBanners(HostAgentService agent)
    {
        if (_exiting)
            return;

        var active = agent.ActiveSessions.ToDictionary(s => s.SessionId);

        // The stale keys are copied with ToList first, because removing entries while enumerating
        // the dictionary's keys would throw.
        foreach (var id in _banners.Keys.Where(id => !active.ContainsKey(id)).ToList())
        {
            // The session is gone; the banner describes a thing that no
            // longer exists and must not call EndSessionAsync for it.
            _banners[id].CloseForSessionEnd();
            _banners.Remove(id);
        }

        foreach (var info in active.Values.Where(s => !_banners.ContainsKey(s.SessionId)))
        {
            // _banners.Count is read before the new banner is added, so the first new banner gets
            // 0, the next 1, and so on. The callback lets the host user end that session from the
            // banner.
            var banner = new ControlBanner(
                info.TechnicianName, info.Mode, info.StartedUtc, _banners.Count,
                () => agent.EndSessionAsync(info.SessionId, "Ended by host user"));
            _banners[info.SessionId] = banner;
            banner.Show();
        }
    }

    void OnSecondStart(string[] args)
    {
        // A second start that asks to be minimized does nothing, because the running window stays
        // as it is.
        if (args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            return;

        ShowMainWindow();
        // The link is opened only if the forwarded arguments contain a valid connect link.
        if (ParseLink(args) is { } device) _mainWindow?.OpenLink(device);
    }

    /// <summary>
    /// Brings the viewer forward.
    /// </summary>
    public void ShowMainWindow()
    {
        if (_mainWindow is null) return;
        _mainWindow.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate.
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    /// <summary>
    /// The only clean exit path. Takes precedence over the
    /// close-to-tray rule.
    /// </summary>
    public async void ExitApplication()
    {
        // Guards against a second call from the tray while the asynchronous teardown is still
        // running.
        if (_exiting) return;
        _exiting = true;

        // CloseForSessionEnd closes the banner without calling EndSessionAsync, so exiting leaves
        // the sessions to the agent's own disposal.
        foreach (var banner in _banners.Values)
            banner.CloseForSessionEnd();
        _banners.Clear();

        _tray?.Dispose();
        if (_host is not null)
        {
            // The viewer and then the agent are disposed before the host stops, and the stop has a
            // 5-second limit.
            await _host.Services.GetRequiredService<ViewerAppService>().DisposeAsync();
            await _host.Services.GetRequiredService<HostAgentService>().DisposeAsync();
            await _host.StopAsync(TimeSpan.FromSeconds(5));
            _host.Dispose();
        }
        // Releasing the instance mutex lets a later process become the owner.
        _instance?.Dispose();
        Log.CloseAndFlush();
        Shutdown();
    }

    /// <summary>
    /// Registers the taltavel:// link handler for the current user.
    /// </summary>
    static void RegisterLinkProtocol()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // ProcessPath can be null, and then there is nothing to register.
            if (string.IsNullOrEmpty(exe)) return;

            using var key = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\Classes\taltavel")!;
            // The empty name sets the key's default value, and an empty "URL Protocol" value marks
            // the key as a URL scheme; the command passes the clicked link as the quoted %1
            // argument.
            key.SetValue("", "URL:TaltaVel Protocol");
            key.SetValue("URL Protocol", "");
            using var cmd = key.CreateSubKey(@"shell\open\command")!;
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex)
        {
            // A registry failure is only logged, and startup goes on without the handler.
            Log.Warning(ex, "Could not register the taltavel:// link handler");
        }
    }

    static long? ParseLink(string[] args)
    {
        var arg = args.FirstOrDefault(a => a.StartsWith(
            "taltavel://", StringComparison.OrdinalIgnoreCase));
        return arg is not null
            && Uri.TryCreate(arg, UriKind.Absolute, out var uri)
            && string.Equals(uri.Host, "connect", StringComparison.OrdinalIgnoreCase)
            && DeviceNumber.TryParse(uri.AbsolutePath.Trim('/'), out var device)
            ? device : null;
    }
}
