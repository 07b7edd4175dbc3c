/*
 * Starts the host agent's WPF process. It first lets SelfInstaller act on the command line and
 * quits if that handled it. Next it configures daily rolling Serilog files, builds a generic host
 * with JSON and environment configuration and DI registrations, and starts it. It then wires the
 * agent's consent prompt onto the UI dispatcher, initializes the agent, optionally runs scripted
 * enrollment, and finally creates the main window and tray icon. ExitApplication tears everything
 * down in reverse.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TaltaVel.Core.Signaling;
using TaltaVel.Host.Agent.Services;
using TaltaVel.Host.Agent.Views;
using TaltaVel.Host.Capture;
using TaltaVel.Setup;
using Serilog;

namespace TaltaVel.Host.Agent;

public partial class App : System.Windows.Application
{
    /// <summary>Self-install descriptor.</summary>
    public static readonly SelfInstaller.Product SetupProduct = new(
        Id: "TaltaVel.Host",
        DisplayName: "TaltaVel Host",
        Role: "Host",
        ExecutableName: "TaltaVel.Host.exe",
        StartupValueName: "TaltaVelHost",
        AdditionalRegistrySubKeys: null);

    /// <summary>
    /// Null until OnStartup builds it. The static Services accessor dereferences it with '!', so
    /// any use before then throws NullReferenceException.
    /// </summary>
    private IHost? _host;
    private TrayIcon? _tray;
    private MainWindow? _mainWindow;

    public static IServiceProvider Services => ((App)Current)._host!.Services;

    /// <summary>
    /// This is async void, so an exception after the first await is posted to the WPF dispatcher.
    /// The DispatcherUnhandledException handler, registered before the first await, logs it and
    /// shows a message box.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // When this returns true, the process shuts down before any logging, host or window
        // exists.
        if (SelfInstaller.HandleStartup(SetupProduct, e.Args))
        {
            Shutdown();
            return;
        }

        var logDir = Path.Combine(HostAgentState.DefaultDirectory, "logs");
        Directory.CreateDirectory(logDir);
        // Logs roll daily, the newest 14 files are kept, and each file is capped at 1 << 30 =
        // 1,073,741,824 bytes. Serilog's file sink stops writing to a file once it reaches that
        // cap, because file-size rolling is not enabled.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(logDir, "host-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1 << 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // Later configuration sources override earlier ones, so TALTAVEL_-prefixed environment
        // variables win over appsettings.json. For example, TALTAVEL_Agent__X maps to Agent:X once
        // the prefix is stripped.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables("TALTAVEL_"))
            .UseSerilog()
            .ConfigureServices((ctx, services) =>
            {
                services.Configure<HostAgentOptions>(ctx.Configuration.GetSection("Agent"));
                services.AddHttpClient("api", c =>
                {
                    c.Timeout = TimeSpan.FromSeconds(30);
                    c.DefaultRequestHeaders.UserAgent.ParseAdd(TaltaVel.Core.Protocol.ClientUserAgent.Value);
                });
                services.AddSingleton<HostAgentService>();
                services.AddSingleton<AutoStartService>();
            })
            .Build();

        // Marks every UI exception as handled, so the process keeps running after the message box
        // instead of terminating.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            System.Windows.MessageBox.Show(args.Exception.Message, "TaltaVel Host", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // ConfigureAwait(true) resumes on the UI thread. That is required because the code below
        // sets Dispatcher callbacks and creates WPF windows.
        await _host.StartAsync().ConfigureAwait(true);

        var agent = _host.Services.GetRequiredService<HostAgentService>();

        // The consent dialog owns a window and therefore lives in the shell.
        // Marshalling keeps the agent free of WPF.
        agent.ApprovalHandler = (dto, ct) =>
            Dispatcher.InvokeAsync(() => IncomingRequestWindow.AskAsync(dto, ct)).Task.Unwrap();

        // `--enroll <server> <token>`: scripted enrollment. When present,
        // registration waits until the enrollment below has been attempted.
        var enrollAt = Array.FindIndex(e.Args,
            a => string.Equals(a, "--enroll", StringComparison.OrdinalIgnoreCase));
        // Scripted mode needs two arguments after --enroll. For example, ["--enroll","srv","tok"]
        // gives enrollAt 0 and Length 3 > 2, so it is true. ["--enroll","srv"] gives Length 2, so
        // it is false and startup proceeds as if the flag were absent.
        var scripted = enrollAt >= 0 && e.Args.Length > enrollAt + 2;

        // In scripted mode automatic registration is turned off, so the enrollment below can run
        // first.
        await agent.InitializeAsync(automatic: !scripted);

        // An agent that is already enrolled skips the scripted token entirely, even when --enroll
        // was given.
        if (scripted && !agent.IsEnrolled)
        {
            try
            {
                await agent.EnrollAsync(e.Args[enrollAt + 1], e.Args[enrollAt + 2]);
            }
            catch (Exception ex)
            {
                // A stale installer token must not cost the whole install:
                // fall back to registration without one.
                Log.Error(ex, "Scripted enrollment failed; registering without a token");
                agent.StartAutoRegistration();
            }
        }

        // Both objects are created only after the agent has been initialized and enrolled, so the
        // window's first Refresh and the tray's first tooltip read settled state.
        _mainWindow = new MainWindow(agent, _host.Services.GetRequiredService<AutoStartService>());
        _tray = new TrayIcon(agent, ShowMainWindow, ExitApplication);

        // The window stays hidden only when --minimized is present and the agent is enrolled. An
        // unenrolled agent always shows it, so the user can reach the enroll card.
        if (!e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase)
            || !agent.IsEnrolled)
        {
            ShowMainWindow();
        }
    }

    /// <summary>
    /// Returns quietly when called before OnStartup has created the window.
    /// </summary>
    public void ShowMainWindow()
    {
        if (_mainWindow is null) return;
        _mainWindow.Show();
        // A minimized window has to be restored first, or Activate would leave it sitting in the
        // taskbar.
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    /// <summary>
    /// Teardown order: the tray icon goes first so it leaves the notification area, then the agent
    /// is disposed before the host stops with a 5-second limit, then logs are flushed, and Shutdown
    /// comes last.
    /// </summary>
    public async void ExitApplication()
    {
        _tray?.Dispose();
        if (_host is not null)
        {
            await _host.Services.GetRequiredService<HostAgentService>().DisposeAsync();
            await _host.StopAsync(TimeSpan.FromSeconds(5));
            _host.Dispose();
        }
        Log.CloseAndFlush();
        Shutdown();
    }
}
