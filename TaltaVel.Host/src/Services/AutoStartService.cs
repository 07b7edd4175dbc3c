using System.Reflection;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace TaltaVel.Host.Agent.Services;

/// <summary>
/// Starting with Windows: the program's value under the current user's Run key, as the installer
/// writes it (SelfInstaller.Product.StartupValueName). TaltaVel.Host.exe has "TaltaVelHost",
/// TaltaVel.exe "TaltaVel".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppValue = "TaltaVel";
    private const string HostValue = "TaltaVelHost";

    private readonly string _valueName =
        Assembly.GetEntryAssembly()?.GetName().Name == "TaltaVel.Host" ? HostValue : AppValue;

    public bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(_valueName) is not null;
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            run.SetValue(_valueName, $"\"{Environment.ProcessPath}\" --minimized");
        }
        else
        {
            run.DeleteValue(_valueName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// TaltaVel.exe replaces the standalone host: its start-with-Windows value goes, and the app's
    /// takes its place when it was set.
    /// </summary>
    public void MigrateLegacy()
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (run.GetValue(HostValue) is null)
        {
            return;
        }
        run.DeleteValue(HostValue);
        SetEnabled(true);
    }
}
