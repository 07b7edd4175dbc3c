/*
 * Starts the Viewer process. The self-installer first gets a chance to consume setup arguments.
 * Then a daily rolling file log is set up under the data directory, and the generic host is built
 * with options, a named HTTP client and two singleton services. The link scheme is registered for
 * the current user, and the main window opens with any device number parsed from a link argument.
 * OnExit disposes the app service, stops the host and flushes the log before the process ends.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Xaml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TaltaVel.Viewer.Services;
using TaltaVel.Viewer.Views;
using Serilog;

namespace TaltaVel.Viewer;

/// <summary>
/// Bootstraps the Viewer: logging, hosting, then the main window.
/// </summary>
public partial class App : Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // If the installer handled the arguments, the app exits before any logging or host is set
        // up.
        if (Setup.SelfInstaller.HandleStartup(SetupProduct, e.Args))
        {
            Shutdown();
            return;
        }

        var logs = System.IO.Path.Combine(AuthService.DataDirectory, "logs");
        System.IO.Directory.CreateDirectory(logs);

        // Writes one file per day under a viewer- prefix and keeps 14 of them, each capped at
        // 1024³ = 1,073,741,824 bytes.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.File(
                System.IO.Path.Combine(logs, "viewer-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // Later sources override earlier ones, so variables with the TALTAVEL_ prefix beat
        // appsettings.json. With the prefix removed, TALTAVEL_Viewer__ServerUrl maps to
        // Viewer:ServerUrl.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables(prefix: "TALTAVEL_"))
            .UseSerilog()
            .ConfigureServices((ctx, services) =>
            {
                services.Configure<ViewerOptions>(ctx.Configuration.GetSection("Viewer"));
                services.AddHttpClient("api", c =>
                {
                    c.Timeout = TimeSpan.FromSeconds(30);
                    c.DefaultRequestHeaders.UserAgent.ParseAdd(TaltaVel.Core.Protocol.ClientUserAgent.Value);
                });
                services.AddSingleton<AuthService>();
                services.AddSingleton<ViewerAppService>();
            })
            .Build();

        // Unhandled UI exceptions are logged and shown, then marked handled, so the app keeps
        // running.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            MessageBox.Show(args.Exception.Message, "TaltaVel",
                MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // The host is started before the window is built, because the window takes services from
        // it.
        await _host.StartAsync();
        RegisterLinkProtocol();

        var options = _host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<ViewerOptions>>().Value;
        var main = new MainWindow(
            _host.Services.GetRequiredService<AuthService>(),
            _host.Services.GetRequiredService<ViewerAppService>(),
            options)
        {
            PendingConnect = ParseLink(e.Args),
        };
        MainWindow = main;
        main.Show();
    }

    /// <summary>
    /// Registers taltavel:// so links can open this Viewer.
    /// The URL carries only the device number.
    /// </summary>
    private static void RegisterLinkProtocol()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }

            // The key is written under the current user's Classes, so no elevation is needed. The
            // command passes the clicked link as %1, which ParseLink reads on the next start.
            // Every start rewrites the key with the current executable path.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\taltavel");
            key.SetValue("", "URL:TaltaVel Protocol");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not register the taltavel:// link handler");
        }
    }

    private static long? ParseLink(string[] args)
    {
        var link = args.FirstOrDefault(a => a.StartsWith("taltavel://", StringComparison.OrdinalIgnoreCase));
        if (link is null || !Uri.TryCreate(link, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Host, "connect", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Core.Identity.DeviceNumber.TryParse(uri.AbsolutePath.Trim('/'), out var number) ? number : null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Waited for here, off the UI thread that this call holds: the process ends when OnExit
            // returns, so the services stop and the log is flushed before then.
            var host = _host;
            // The work runs on the thread pool and is waited for here, so its continuations never
            // need the UI thread that is blocked.
            Task.Run(async () =>
            {
                await host.Services.GetRequiredService<ViewerAppService>().DisposeAsync();
                await host.StopAsync(TimeSpan.FromSeconds(3));
            }).GetAwaiter().GetResult();
            // The host is disposed only after the app service is disposed and the host has
            // stopped.
            _host.Dispose();
        }

        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// The self-installer's description of this app. It lists the link key that
    /// RegisterLinkProtocol writes and gives no startup value.
    /// </summary>
    public static readonly Setup.SelfInstaller.Product SetupProduct = new(
        Id: "TaltaVel.Viewer",
        DisplayName: "TaltaVel Viewer",
        Role: "Viewer",
        ExecutableName: "TaltaVel.Viewer.exe",
        StartupValueName: null,
        AdditionalRegistrySubKeys: new[] { @"Software\Classes\taltavel" });
}
