using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace TaltaVel.Setup;

/// <summary>
/// Managed deployment without an installer package: the program installs and removes itself for
/// the current user, without administrator rights.
///
///   --install [--quiet]     checks the prerequisites (SetupRequirements), removes the programs it
///                           replaces, copies itself to %LOCALAPPDATA%\Programs\&lt;Id&gt;, registers
///                           the uninstall entry and the startup value, then starts the installed copy
///                           (not when quiet)
///   --uninstall [--quiet]   asks first (not when quiet), then removes the folder, the startup
///                           value, the uninstall entry and the product's additional registry keys
///
/// A quiet run that fails writes the error to the error stream and ends the process with exit
/// code 1; otherwise the error is shown.
/// </summary>
public static class SelfInstaller
{
    /// <summary>A deployable program. <paramref name="StartupValueName"/> is its value under the
    /// current user's Run key, when it starts with Windows; <paramref name="AdditionalRegistrySubKeys"/>
    /// are HKCU keys it writes at run time (for example its link handler) and that go with it.</summary>
    public sealed record Product(
        string Id,
        string DisplayName,
        string Role,
        string ExecutableName,
        string? StartupValueName = null,
        string[]? AdditionalRegistrySubKeys = null)
    {
        /// <summary>Programs this one takes the place of: installing it removes them.</summary>
        public Product[] Replaces { get; init; } = [];
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>Carries out a deployment verb; false when the arguments hold none.</summary>
    public static bool HandleStartup(Product product, string[] args)
    {
        bool Has(string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);
        var install = Has("--install");
        if (!install && !Has("--uninstall"))
            return false;

        var quiet = Has("--quiet");
        try
        {
            if (install)
                Install(product, quiet);
            else
                Uninstall(product, quiet);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception or System.Security.SecurityException)
        {
            if (quiet)
            {
                // Reaches a deployment tool that redirects the error stream.
                Console.Error.WriteLine(e.Message);
                Environment.Exit(1);
            }
            MessageBox.Show(e.Message, product.DisplayName + " Setup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return true;
    }

    static string InstallDirectory(Product product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", product.Id);

    static void Install(Product product, bool quiet)
    {
        // Cancelled in the requirements window: nothing is installed.
        if (!SetupRequirements.Ensure(product.DisplayName, null, quiet))
            return;

        foreach (var old in product.Replaces)
            Remove(old, scheduleIfRunning: false);

        var target = InstallDirectory(product);
        var source = AppContext.BaseDirectory;
        if (!string.Equals(Path.GetFullPath(source).TrimEnd('\\'), target, StringComparison.OrdinalIgnoreCase))
        {
            Stop(product);
            // A single-file build is the executable alone (its folder may be Downloads); otherwise
            // the whole folder is the program.
            var files = string.IsNullOrEmpty(typeof(SelfInstaller).Assembly.Location)
                ? [Environment.ProcessPath!]
                : Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite: true);
            }
        }

        var exe = Path.Combine(target, product.ExecutableName);
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + product.Id))
        {
            key.SetValue("DisplayName", product.DisplayName);
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", target);
            key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
        }
        if (product.StartupValueName is { } startup)
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            run.SetValue(startup, $"\"{exe}\" --minimized");
        }

        if (!quiet)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = target });
    }

    static void Uninstall(Product product, bool quiet)
    {
        if (!quiet && MessageBox.Show($"Remove {product.DisplayName} from this computer?", product.DisplayName + " Setup",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Remove(product, scheduleIfRunning: true);
    }

    /// <summary>Ends the product's running instances other than this process: a running copy keeps
    /// its folder locked.</summary>
    static void Stop(Product product)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(product.ExecutableName)))
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId)
                    continue;
                try { process.Kill(); process.WaitForExit(5000); }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            }
        }
    }

    /// <summary>Stops the product, then removes what it left: its startup value, uninstall entry,
    /// additional registry keys and folder.</summary>
    static void Remove(Product product, bool scheduleIfRunning)
    {
        Stop(product);
        if (product.StartupValueName is { } startup)
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue(startup, throwOnMissingValue: false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + product.Id, throwOnMissingSubKey: false);
        foreach (var subKey in product.AdditionalRegistrySubKeys ?? [])
            Registry.CurrentUser.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);

        var folder = InstallDirectory(product);
        if (!Directory.Exists(folder))
            return;
        // The running executable cannot delete its own folder: cmd does it once this process has
        // exited.
        if (scheduleIfRunning && Path.GetFullPath(AppContext.BaseDirectory)
                .StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak > nul & rmdir /s /q \"{folder}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            return;
        }
        Directory.Delete(folder, recursive: true);
    }
}
