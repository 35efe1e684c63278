/*
 * Holds the product's fixed names and uninstall registry keys, and decides how to open the
 * installed program. The program is either brought to the front if already running, started
 * through SystemTools.Explorer, or reported missing. Each outcome is logged and the chosen
 * LaunchAction is returned.
 */
using System.Diagnostics;
using System.IO;

namespace Dalnerix.OptimaSaaS.Installer;

public static class Product
{
    public const string Name = "Dalnerix ERP Optima SaaS";
    public const string Publisher = "Dalnerix sp. z o.o.";

    /// <summary>Klucz deinstalacji nie zależy od miejsca instalacji.</summary>
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{4DA3FD51-9FBF-4939-BABC-DE74FB1D0EFA}";

    /// <summary>Klucz z poprzedniej wersji instalatora, nazwany nazwą produktu.</summary>
    public const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dalnerix ERP Optima SaaS";

    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Name);

    public const string Exe = "Dalnerix ERP Optima SaaS.exe";
}

public static class ProgramLauncher
{
    /// <summary>
    /// Missing when the executable is absent; otherwise Activate for a nonzero window handle and
    /// Start for a zero one.
    /// </summary>
    public static LaunchAction Choose(bool exeExists, nint runningWindow) => exeExists
        ? runningWindow == nint.Zero ? LaunchAction.Start : LaunchAction.Activate
        : LaunchAction.Missing;

    /// <summary>Start przez Eksplorator, bez uprawnień administratora.</summary>
    public static ProcessStartInfo StartInfo(string exe) => new(SystemTools.Explorer, $"\"{exe}\"") { UseShellExecute = false };

    public static LaunchAction Open(string installDirectory)
    {
        var exe = Path.Combine(installDirectory, Product.Exe);
        var exists = File.Exists(exe);
        // The running window is looked up only when the executable exists, so a missing file
        // always gives Missing.
        var window = exists ? InstallService.RunningWindow() : nint.Zero;
        var action = Choose(exists, window);
        switch (action)
        {
            case LaunchAction.Activate:
                InstallLog.Write("Uruchom program: program juz dziala - pokazuje jego okno");
                InstallerInstances.Activate(window);
                break;
            case LaunchAction.Start:
                InstallLog.Write($"Uruchom program: uruchamiam {exe} bez uprawnien administratora");
                // Process.Start may return null, hence the conditional dispose; no process handle
                // is kept.
                Process.Start(StartInfo(exe))?.Dispose();
                break;
            default:
                InstallLog.Write($"Uruchom program: brak {exe}");
                break;
        }

        return action;
    }
}
