/*
 * Starts the installer, handles every case where it must stop early, and then opens the main
 * window. OnStartup first applies the theme and parses the command line. It may then relaunch
 * itself from a temporary copy and exit. Otherwise it takes the single-instance lock, recovers any
 * interrupted update, checks the operating system and blocks downgrades. The order matters: a
 * process that relaunches exits before it takes the lock, so its copy can take it. _mutex is the
 * one piece of state shared with OnExit, which releases it and schedules removal of the temporary
 * copy's folder.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace Dalnerix.OptimaSaaS.Installer;

public partial class App
{
    /// <summary>
    /// Time AcquireInstance keeps polling a held lock before it treats the wait as over; at 250 ms
    /// per poll this is about 20 attempts.
    /// </summary>
    static readonly TimeSpan InstanceWait = TimeSpan.FromSeconds(5);

    /// Prefiks kopii instalatora uruchamianej z folderu tymczasowego (kasowana przy wyjściu).
    const string TempCopyPrefix = "Dalnerix ERP Optima SaaS - instalator-";

    /// <summary>
    /// Set only when AcquireInstance succeeds; it stays null on every early exit before that, so
    /// OnExit disposes it with a null check.
    /// </summary>
    Mutex? _mutex;

    /// Czy ten proces jest instalatorem.
    public static bool IsInstallerProcess(Assembly? entry) => entry == typeof(App).Assembly;

    protected override void OnStartup(StartupEventArgs e)
    {
        // When another assembly is the entry point, startup does nothing at all: no base handler,
        // no error hook, no window.
        if (!IsInstallerProcess(Assembly.GetEntryAssembly())) { return; }
        base.OnStartup(e);
        UnhandledErrors.Attach(this);

        Environment.CurrentDirectory = SystemTools.WorkingDirectory;
        Wpf.Ui.Appearance.ApplicationThemeManager.ApplySystemTheme();
        // Runs after ApplySystemTheme so BrandTheme receives the resolved light or dark theme,
        // along with the high-contrast flag.
        BrandTheme.Apply(Resources, Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme(), SystemParameters.HighContrast);
        // Parsed before any branch, because the action decides the relaunch, the uninstall check,
        // the system check and the downgrade check.
        var action = SetupCommand.Parse(e.Args);

        // A null ProcessPath becomes an empty string, so the checks below receive "" rather than
        // null.
        var exe = Environment.ProcessPath ?? "";
        InstallLog.Write($"Start instalatora PID {Environment.ProcessId}: {exe} {string.Join(" ", e.Args)} (administrator {Environment.IsPrivilegedProcess})");

        if (SetupCommand.IsLegacyUpdater(exe))
        {
            var pid = SetupCommand.LegacyUpdaterProcessId(e.Args, exe);
            InstallLog.Write($"Instalator uruchomiony przez aktualizator 5.1 (PID programu {pid?.ToString() ?? "-"}) z {exe}");
            // Arguments are rewritten by FromLegacyUpdater only when a program PID was found in
            // them; otherwise the original arguments are passed on unchanged.
            RelaunchFromTemp(pid is { } p ? SetupCommand.FromLegacyUpdater(p, e.Args) : e.Args);
            Shutdown();
            return;
        }

        // Any action other than Wizard restarts from a temporary copy when MustRelaunch says so
        // for the installed location, and this process then exits.
        if (action != SetupAction.Wizard && SetupCommand.MustRelaunch(Environment.ProcessPath ?? "", InstallService.CurrentLocation()))
        {
            // Exits without taking the instance lock, so the relaunched copy can acquire it.
            RelaunchFromTemp(e.Args);
            Shutdown();
            return;
        }

        // Null means the user chose not to go on, or another user's installer holds the lock.
        _mutex = AcquireInstance();
        if (_mutex == null) { Shutdown(); return; }

        FrameworkSetup.RecoverWsusBypass();

        // An empty CurrentLocation means nothing is installed, so uninstall stops here before any
        // recovery or system check.
        if (action == SetupAction.Uninstall && InstallService.CurrentLocation().Length == 0)
        {
            Dialogs.Info(Strings.NotInstalledTitle, Strings.NothingToUninstall, Strings.Ok);
            Shutdown();
            return;
        }

        // Runs for every action, including uninstall, and before the system check, so an
        // interrupted update is dealt with first.
        if (!RecoverInterruptedUpdate()) { Shutdown(); return; }

        /* Przy odinstalowaniu systemu nie sprawdza: instalacja musi móc się wycofać na nowszym Windowsie. */
        if (action != SetupAction.Uninstall && !CheckSystem()) { Shutdown(); return; }

        // The downgrade guard is skipped for uninstall, and also when TryGetInstalled finds no
        // installed version.
        if (action != SetupAction.Uninstall && InstallService.TryGetInstalled(out var installed, out _))
        {
            var payload = InstallService.PayloadVersion();
            if (Versions.IsDowngrade(installed, payload))
            {
                Dialogs.Info(Strings.NewerInstalledTitle, Strings.NewerInstalled(installed, payload), Strings.Ok);
                Shutdown();
                return;
            }
        }

        var window = new MainWindow(action, e.Args);
        // Closing the main window ends the process, which then passes through OnExit.
        window.Closed += (_, _) => Shutdown();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the lock taken in AcquireInstance so the next installer can acquire it.
        _mutex?.Dispose();

        var exe = Environment.ProcessPath ?? "";
        var dir = SetupCommand.RelaunchDirectory();
        // Only a temporary copy, recognised by its file name prefix, cleans up its relaunch
        // folder. Removal is deferred because the running copy's own exe lives in that folder.
        if (Path.GetFileName(exe).StartsWith(TempCopyPrefix, StringComparison.OrdinalIgnoreCase)
            && SetupCommand.MustRelaunch(exe, dir))
        {
            InstallService.DeleteFolderLater(dir);
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Copies the running exe into RelaunchDirectory under a fresh name and starts it with the
    /// given arguments; the caller then shuts this process down. With the "N" format the name is
    /// the prefix, 32 hex digits, then ".exe", so earlier copies still in that folder never
    /// collide.
    /// </summary>
    static void RelaunchFromTemp(string[] args)
    {
        var dir = SetupCommand.RelaunchDirectory();
        Directory.CreateDirectory(dir);
        var copy = Path.Combine(dir, $"{TempCopyPrefix}{Guid.NewGuid():N}.exe");
        File.Copy(Environment.ProcessPath!, copy, overwrite: true);
        InstallLog.Write($"Instalator uruchomiony z folderu programu ({string.Join(" ", args)}) - kopia {copy}");
        // The started process is not awaited; only its handle is released.
        System.Diagnostics.Process.Start(SetupCommand.RelaunchInfo(copy, args))?.Dispose();
    }

    /// <summary>
    /// Runs two recoveries in turn: the journal-based one, then the self-update one. Restored shows
    /// a notice and continues, while Blocked and Failed show a dialog and return false so startup
    /// stops. Any other outcome passes silently.
    /// </summary>
    static bool RecoverInterruptedUpdate()
    {
        // Counts the program as running if it runs in this session or in any other user's session;
        // both recoveries receive this as a callback.
        bool ServiceRunning() => InstallService.IsAppRunning() || InstallService.AppRunningForOtherUsers() > 0;

        var recovery = InterruptedUpdate.Recover(
            InstallService.JournalStore, InstallService.RestoreSystem, ServiceRunning);
        switch (recovery.Outcome)
        {
            case RecoveryOutcome.Restored:
                Dialogs.Info(Strings.InterruptedUpdateRestoredTitle,
                    Strings.InterruptedUpdateRestored(recovery.Journal!.PreviousVersion), Strings.Ok);
                break;
            case RecoveryOutcome.Blocked:
                Dialogs.Info(Strings.InterruptedUpdateBlockedTitle, Strings.InterruptedUpdateBlocked, Strings.Ok);
                return false;
            case RecoveryOutcome.Failed:
                Dialogs.Error(Strings.RollbackFailed(InstallService.BackupPaths(recovery.Journal!)),
                    recovery.Error?.ToString() ?? "", title: Strings.RollbackFailedTitle);
                return false;
        }

        var recoveredSelf = InterruptedSelfUpdate.Recover(InstallService.CurrentLocation(), ServiceRunning);
        switch (recoveredSelf.Outcome)
        {
            case RecoveryOutcome.Restored:
                Dialogs.Info(Strings.InterruptedUpdateRestoredTitle,
                    Strings.InterruptedUpdateRestored(InstallService.TryGetInstalled(out var current, out _) ? current : ""),
                    Strings.Ok);
                break;
            case RecoveryOutcome.Blocked:
                Dialogs.Info(Strings.InterruptedUpdateBlockedTitle, Strings.InterruptedUpdateBlocked, Strings.Ok);
                return false;
            case RecoveryOutcome.Failed:
                Dialogs.Error(Strings.RollbackFailed(recoveredSelf.Backup!),
                    recoveredSelf.Error?.ToString() ?? "", title: Strings.RollbackFailedTitle);
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a descriptor such as "Windows 10.0.20348.0 X64", or with "Windows Server" when
    /// IsServer is true, and logs it with the verdict. Supported continues, Windows10EndOfSupport
    /// leaves the choice to the user, and every other verdict shows the requirement and returns
    /// false.
    /// </summary>
    static bool CheckSystem()
    {
        var build = Environment.OSVersion.Version.Build;
        var architecture = RuntimeInformation.OSArchitecture;
        var server = IsServer();
        var support = SystemRequirements.Evaluate(build, server, architecture);
        var descriptor = $"{(server ? "Windows Server" : "Windows")} {Environment.OSVersion.Version} {architecture}";
        InstallLog.Write($"System: {descriptor}, ocena {support}");
        switch (support)
        {
            case SystemSupport.Supported:
                return true;
            case SystemSupport.Windows10EndOfSupport:
                return Dialogs.ContinueOnWindows10();
            default:
                Dialogs.Info(Strings.OsUnsupportedTitle, Strings.OsRequirement(descriptor), Strings.Ok);
                return false;
        }
    }

    /// <summary>
    /// A missing key, a missing value or any value other than "Server" (compared without regard to
    /// case) gives false.
    /// </summary>
    static bool IsServer()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return string.Equals(key?.GetValue("InstallationType") as string, "Server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the lock in a loop, and while it is held, lets Decide choose using the processes found
    /// and whether InstanceWait has run out. Every branch except the default one returns, either
    /// with the lock or with null, and null means this process exits.
    /// </summary>
    static Mutex? AcquireInstance()
    {
        var deadline = DateTime.UtcNow + InstanceWait;
        while (true)
        {
            var mutex = InstallerInstances.TryAcquire(InstallerInstances.LockName);
            if (mutex != null) { return mutex; }

            var others = InstallerInstances.FindOthers();
            var waited = DateTime.UtcNow >= deadline;
            switch (InstallerInstances.Decide(others, waited))
            {
                case InstanceDecision.OtherUser:
                    // Logs only the PIDs of processes running in another session.
                    InstallLog.Write("Instalator uruchomiony przez innego uzytkownika tego komputera: PID "
                        + string.Join(", ", others.Where(p => p.OtherSession).Select(p => p.Id)));
                    Dialogs.Info(Strings.InstallerRunningTitle, Strings.InstallerRunningOtherUser, Strings.Ok);
                    return null;
                case InstanceDecision.Activate:
                    // Both buttons return null, so this process exits either way; the first button
                    // (index 0) also brings forward the first visible window of the first process
                    // that has one.
                    if (Dialogs.Show(Strings.InstallerRunningTitle, Strings.AlreadyRunning,
                            [Strings.GoToInstaller, Strings.CloseWindow], 0, null, DialogKind.Information) == 0)
                    {
                        InstallerInstances.Activate(others.First(p => p.VisibleWindows.Count > 0).VisibleWindows[0]);
                    }
                    return null;
                case InstanceDecision.Stale:
                    InstallLog.Write("Poprzedni instalator bez okna: PID "
                        + string.Join(", ", others.Select(p => p.Id)));
                    if (!Dialogs.Confirm(Strings.StaleInstallerTitle, Strings.StaleInstaller,
                            Strings.CloseAndContinue, Strings.CloseWindow)) { return null; }
                    // Kills the windowless installers and waits up to 10 s for the lock. Each
                    // retry searches for the processes again, because the set may have changed.
                    // The result is the lock, or null once the user closes the dialog.
                    InstallerInstances.Terminate(others);
                    var released = InstallerInstances.WaitForRelease(TimeSpan.FromSeconds(10));
                    while (released == null && Dialogs.OfferRetry(Strings.StaleInstallerTitle, Strings.StaleInstallerFailed, Strings.CloseWindow))
                    {
                        InstallLog.Write("Ponowna proba zamkniecia poprzedniego instalatora");
                        InstallerInstances.Terminate(InstallerInstances.FindOthers());
                        released = InstallerInstances.WaitForRelease(TimeSpan.FromSeconds(10));
                    }
                    return released;
                default:
                    // The lock is still held after the wait, yet no installer process is visible,
                    // so this instance gives up instead of polling forever.
                    if (waited && others.Count == 0)
                    {
                        InstallLog.Write("Blokada instalatora zajeta przez nierozpoznany proces - ten "
                            + "instalator konczy dzialanie");
                        Dialogs.Info(Strings.InstallerRunningTitle, Strings.AlreadyRunning, Strings.Ok);
                        return null;
                    }
                    Thread.Sleep(250);
                    continue;
            }
        }
    }
}
