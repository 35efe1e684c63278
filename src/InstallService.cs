using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Dalnerix.OptimaSaaS.Core;
using Dalnerix.OptimaSaaS.Platform;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// The installer's engine: reads what is installed, and installs, updates, repairs and uninstalls
/// the program with its drivers, shortcuts and entry in Windows' app list.
/// </summary>
public static class InstallService
{
    /// <summary>The program's files, zipped into the installer at build time.</summary>
    private const string PayloadResource = "payload.zip";

    /// <summary>Folder of the program's COM drivers; it is kept across updates.</summary>
    private const string DriversFolder = "Drivers";

    /// <summary>Name of the installer's own copy in the program folder, which the app list entry runs.</summary>
    private const string SetupFileName = "Dalnerix ERP Optima SaaS - instalator.exe";

    /// <summary>The 5.1 installer wrote its entry in either registry view.</summary>
    private static readonly RegistryView[] LegacyViews = [RegistryView.Registry64, RegistryView.Registry32];

    /// <summary>Where the update journal is kept between runs.</summary>
    public static IUpdateJournalStore JournalStore { get; } = new RegistryJournalStore();

    /// <summary>
    /// The 6.0 entry's version and folder, else those of the 5.1 entry; false with empty strings
    /// when neither exists.
    /// </summary>
    public static bool TryGetInstalled(out string version, out string location)
    {
        var entry = ReadEntry(Product.UninstallKey, RegistryView.Registry64)
            ?? LegacyViews.Select(view => ReadEntry(Product.LegacyUninstallKey, view)).FirstOrDefault(e => e is not null);
        version = entry?.Version ?? "";
        location = entry?.Location ?? "";
        return entry is not null;
    }

    /// <summary>The folder of the 6.0 installation, "" when there is none; the folder itself may be missing.</summary>
    public static string CurrentLocation() => ReadEntry(Product.UninstallKey, RegistryView.Registry64)?.Location ?? "";

    /// <summary>The version of the program in this installer, "" when the build carries none.</summary>
    public static string PayloadVersion() =>
        typeof(InstallService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>Free bytes on the folder's drive, 0 when they cannot be read.</summary>
    public static long FreeSpace(string directory)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The unpacked payload, plus the previous installation when its backup lands on the same drive
    /// as the folder.
    /// </summary>
    public static long RequiredSpace(string directory)
    {
        var previous = TryGetInstalled(out _, out var location) && location.Length > 0 && Directory.Exists(location)
            ? new[] { (location, DiskRequirement.DirectorySize(location)) }
            : [];
        return DiskRequirement.Total(PayloadSize.Value, directory, previous);
    }

    /// <summary>Read once: the summary asks for the required space every two seconds.</summary>
    private static readonly Lazy<long> PayloadSize = new(() =>
    {
        using var payload = OpenPayload();
        if (payload is null) return 0L;
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        return archive.Entries.Sum(e => e.Length);
    });

    /// <summary>Whether the program runs in this session.</summary>
    public static bool IsAppRunning() => AppSessions().Own.Count > 0;

    /// <summary>How many copies of the program run in other sessions.</summary>
    public static int AppRunningForOtherUsers() => AppSessions().Other.Count;

    /// <summary>
    /// Closes the program in every session: asks its windows to close, waits up to
    /// <paramref name="wait"/> and ends what is left. True when no copy runs any more.
    /// </summary>
    public static bool CloseRunningApp(TimeSpan wait)
    {
        var processes = AppProcesses();
        try
        {
            foreach (var process in processes)
            {
                try { process.CloseMainWindow(); }
                catch (InvalidOperationException) { }   // already gone
            }
            var deadline = DateTime.UtcNow + wait;
            foreach (var process in processes)
            {
                try
                {
                    var left = deadline - DateTime.UtcNow;
                    if (process.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero)) continue;
                    InstallLog.Write($"Program PID {process.Id} nie zamknal sie w {wait.TotalSeconds:0} s - konczenie procesu");
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(wait);
                }
                // Kill reports a process of the tree it could not end as an AggregateException.
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException)
                {
                    InstallLog.Write($"Nie zamknieto programu PID {process.Id}: {e.Message}");
                }
            }
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
        var (own, other) = AppSessions();
        return own.Count + other.Count == 0;
    }

    /// <summary>The main window of the program running in this session, or zero.</summary>
    public static nint RunningWindow()
    {
        var processes = AppProcesses();
        var own = AppInstances.Split(processes.Select(p => (p.Id, p.SessionId)), CurrentSession()).Own.ToHashSet();
        var window = nint.Zero;
        foreach (var process in AppInstances.Keep(processes, p => p.Id, own, p => p.Dispose()))
        {
            using (process)
            {
                if (window == nint.Zero) window = process.MainWindowHandle;
            }
        }
        return window;
    }

    /// <summary>Whether the program's shortcut is on the common desktop.</summary>
    public static bool DesktopShortcutExists() => File.Exists(DesktopShortcut);

    /// <summary>Whether the program's shortcut is in the common Start menu.</summary>
    public static bool StartMenuShortcutExists() => File.Exists(StartMenuShortcut);

    /// <summary>The journal's backup folders, for <see cref="Strings.RollbackFailed"/>.</summary>
    public static string BackupPaths(UpdateJournal journal) => string.Join(", ", journal.Backups.Select(b => b.Backup));

    /// <summary>
    /// Puts the system back as the journal found it, after its files are back: the driver
    /// registrations, the 5.1 entry (dropping a 6.0 entry the failed run wrote) and the shortcuts.
    /// </summary>
    public static void RestoreSystem(UpdateJournal journal)
    {
        foreach (var library in journal.Registrations)
        {
            Register(library, unregister: false);
        }
        if (journal.LegacyEntry is { } legacy)
        {
            RegistrySnapshot.FromData(legacy).Restore();
            InstallLog.Write("Przywrocono wpis wersji 5.1 w rejestrze");
            DeleteEntry();
        }
        // The first backup is the program folder the journal was written for.
        if (journal.Backups.Count > 0)
        {
            SetShortcuts(journal.Backups[0].Directory, journal.DesktopShortcut, journal.StartMenuShortcut);
        }
    }

    /// <summary>
    /// Installs, repairs or updates the program in <paramref name="directory"/>, from 6.x or 5.1,
    /// with its prerequisites. A failure after the first change rolls the previous version back.
    /// </summary>
    public static InstallResult Install(string directory, InstallOptions options, Action<int, string> report,
        Action<string> log, CancellationToken token)
    {
        var result = new InstallResult();
        void Done(string line)
        {
            result.Done.Add(line);
            log(line);
        }

        report(0, Strings.CheckingApplication);
        EnsureAppClosed();
        if (SetupCommand.MustRelaunch(Environment.ProcessPath ?? "", directory)) throw new PermanentInstallException(Strings.RunFromInstallFolder);
        using var payload = OpenPayload() ?? throw new PermanentInstallException(Strings.MissingPayload);

        var installed = TryGetInstalled(out var installedVersion, out var installedLocation);
        // An entry with no 6.0 location is the 5.1 layout.
        var legacy = installed && CurrentLocation().Length == 0;
        var previous = installed && installedLocation.Length > 0 && Directory.Exists(installedLocation) ? installedLocation : "";
        InstallLog.Write($"Instalacja {PayloadVersion()} w {directory}; zainstalowana: {(installed ? $"{installedVersion} w {installedLocation}{(legacy ? " (5.1)" : "")}" : "brak")}");

        report(1, Strings.CheckingDesktopRuntime);
        var runtime = FrameworkSetup.EnsureDesktopRuntime(report);
        if (!runtime.Succeeded) throw new InvalidOperationException(Strings.DesktopRuntimeFailed);
        if (runtime.Step == DesktopRuntimeStep.UpToDateUnverified)
        {
            Done(Strings.InstallDesktopRuntimeUnverified(runtime.Installed!));
            result.Warnings.Add(Strings.DesktopRuntimeUnverified(runtime.Installed!));
        }
        else
        {
            var installedNow = runtime.Step is DesktopRuntimeStep.Installed or DesktopRuntimeStep.RestartRequired;
            Done(Strings.InstallDesktopRuntime(installedNow ? runtime.Latest! : runtime.Installed ?? runtime.Latest!, installedNow));
        }
        result.RestartRequired |= runtime.Step == DesktopRuntimeStep.RestartRequired;

        var required = RequiredSpace(directory);
        if (FreeSpace(directory) < required)
            throw new InvalidOperationException(Strings.NotEnoughSpace(Path.GetPathRoot(Path.GetFullPath(directory)) ?? directory, required));

        var work = Path.Combine(SetupCommand.RelaunchDirectory(), $"payload-{Guid.NewGuid():N}");
        try
        {
            var (count, bytes) = ExtractPayload(payload, work, (number, total) => report(5 + 25 * number / total, Strings.ExtractingFiles(number, total)));
            Done(Strings.InstallExtracted(count, bytes));
            // Checked before anything changes, so files in use leave the installed copy as it was.
            var inUse = FileLocks.PrepareOverwrite(work, directory);
            if (inUse.Count > 0)
            {
                InstallLog.Write($"Pliki w uzyciu: {string.Join(", ", inUse)}");
                throw new FilesInUseException(inUse);
            }
            if (token.IsCancellationRequested) throw new InstallCanceledException(Strings.InstallCanceledUnchanged(installed));

            var journal = previous.Length > 0 ? BeginUpdate(previous, legacy, installedVersion, report) : null;
            var created = false;
            var removedPrevious = false;
            try
            {
                // A stop confirmed during the backup rolls back here, before anything is removed.
                token.ThrowIfCancellationRequested();
                if (installed)
                {
                    report(35, Strings.RemovingPrevious);
                }
                if (legacy)
                {
                    result.RestartRequired |= RemoveLegacy(installedVersion, installedLocation);
                    removedPrevious = true;
                    Done(Strings.InstallLegacyRemoved(installedVersion));
                    if (options.FailAfterLegacyForTest) throw new InvalidOperationException("Blad testowy po odinstalowaniu 5.1 (--test-fail-after-legacy)");
                }
                else if (previous.Length > 0)
                {
                    var (deleted, _, kept) = FolderTree.DeleteAllExcept(previous, Kept(previous));
                    removedPrevious = true;
                    InstallLog.Write($"Usunieto {deleted} plikow poprzedniej wersji; pozostawiono {kept.Count}");
                }
                token.ThrowIfCancellationRequested();

                created = !Directory.Exists(directory);
                FolderTree.Copy(work, directory, overwrite: true);
                if (created)
                {
                    FolderAccess.GrantUsersFullControl(directory);
                    // A folder the 5.1 uninstaller removed gets back the rights it had.
                    if (journal is not null) FolderAccess.CopyExplicit(journal.Backups[0].Backup, directory);
                }
                InstallLog.Write($"Skopiowano pliki programu do {directory}");
                token.ThrowIfCancellationRequested();

                if (journal is not null)
                {
                    MoveSettings(journal.Backups[0].Backup, directory, legacy);
                    Done(Strings.InstallSettingsMoved);
                    MoveDrivers(journal, directory, legacy, report, Done);
                    token.ThrowIfCancellationRequested();
                }

                report(80, Strings.CreatingShortcuts);
                SetShortcuts(directory, options.DesktopShortcut, options.StartMenuShortcut);
                Done(Strings.InstallShortcuts(options.DesktopShortcut, options.StartMenuShortcut));
                token.ThrowIfCancellationRequested();

                report(84, Strings.SavingInstallInfo);
                var setup = Path.Combine(directory, SetupFileName);
                File.Copy(Environment.ProcessPath!, setup, overwrite: true);
                WriteEntry(directory, setup);
                Done(Strings.InstallEntry);
                foreach (var leftover in UpdateFolders.Leftovers(directory)) FolderTree.TryDelete(leftover);

                if (journal is not null) InterruptedUpdate.Finish(JournalStore, journal);
            }
            catch (Exception e)
            {
                var canceled = e is OperationCanceledException;
                InstallLog.Write(canceled ? "Instalacja przerwana w trakcie zmian - wycofywanie" : $"Blad w trakcie zmian - wycofywanie: {e}");
                if (journal is not null)
                {
                    report(50, Strings.RestoringPrevious);
                    try
                    {
                        InterruptedUpdate.Restore(journal, RestoreSystem, JournalStore);
                    }
                    catch (Exception restoreError)
                    {
                        // The journal stays, so the next start tries the restore again.
                        InstallLog.Write($"Nie przywrocono poprzedniej wersji: {restoreError}");
                        throw new PermanentInstallException(Strings.RollbackFailed(BackupPaths(journal)), restoreError);
                    }
                    InterruptedUpdate.Clear(JournalStore);
                    InstallLog.Write($"Przywrocono poprzednia wersje {journal.PreviousVersion}");
                    // A 5.1 uninstaller that failed keeps its own message: 5.1 is back and has to be removed by hand.
                    throw canceled ? new InstallCanceledException(Strings.InstallCanceledRestored)
                        : legacy && !removedPrevious ? e : new InvalidOperationException(Strings.UpdateRolledBack, e);
                }
                if (removedPrevious) throw new InvalidOperationException(Strings.InstallFailedAfterRemoval, e);
                if (!installed) RemoveFirstInstall(directory, created);
                if (canceled) throw new InstallCanceledException(Strings.InstallCanceledUnchanged(installed));
                throw;
            }
        }
        finally
        {
            FolderTree.TryDelete(work);
        }

        if (NetFramework.ChecksFrameworks(legacy, installed ? installedVersion : null, PayloadVersion()))
        {
            if (token.IsCancellationRequested)
            {
                InstallLog.Write(".NET Framework 4.8 i 3.5 pominiete po przerwaniu");
                result.Warnings.Add(Strings.FrameworksSkippedAfterCancel);
            }
            else
            {
                var plan = NetFramework.Decide(NetFramework.InstalledRelease(), NetFramework.Net35Enabled(), options.EnableNetFx35, options.SkipNetFx48);
                if (plan.Install48)
                {
                    var outcome = FrameworkSetup.Install48(report);
                    var ok = outcome is FrameworkStepResult.Done or FrameworkStepResult.RestartRequired;
                    Done(Strings.InstallNetFx48(ok));
                    if (!ok) result.Warnings.Add(Strings.NetFx48Failed);
                    result.RestartRequired |= outcome == FrameworkStepResult.RestartRequired;
                }
                if (plan.Enable35)
                {
                    var outcome = FrameworkSetup.Enable35(report, options.ConfirmWsusBypass);
                    var ok = outcome is FrameworkStepResult.Done or FrameworkStepResult.RestartRequired;
                    Done(Strings.InstallNetFx35(ok));
                    if (!ok) result.Warnings.Add(Strings.NetFx35Failed);
                    result.NetFx35Failed = !ok;
                    result.RestartRequired |= outcome == FrameworkStepResult.RestartRequired;
                }
            }
        }

        InstallLog.Write($"Instalacja zakonczona: {directory}");
        report(100, Strings.Done);
        return result;
    }

    /// <summary>
    /// Removes the program: its drivers' registrations, shortcuts, files, entry and folder, then
    /// lists what is left. Each step can run again after an error.
    /// </summary>
    public static UninstallResult Uninstall(Action<int, string> report, Action<string> log)
    {
        var done = new List<string>();
        void Done(string line)
        {
            done.Add(line);
            log(line);
        }

        report(0, Strings.CheckingApplication);
        EnsureAppClosed();
        // As at the start: no location, nothing to uninstall (a relative path would point into the system folder).
        var directory = CurrentLocation();
        if (directory.Length == 0) throw new PermanentInstallException(Strings.NothingToUninstall);
        var drivers = Path.Combine(directory, DriversFolder);
        InstallLog.Write($"Deinstalacja z {directory}");

        report(5, Strings.UnregisteringDrivers);
        var registrations = DriverRegistrations.Read(drivers);
        var unregistered = 0;
        for (var i = 0; i < registrations.Count; i++)
        {
            report(5 + 20 * i / registrations.Count, Strings.UnregisteringDriver(Path.GetFileName(registrations[i].Path), i + 1, registrations.Count));
            if (Register(registrations[i], unregister: true)) unregistered++;
        }
        Done(registrations.Count > 0 ? Strings.UninstallDrivers(unregistered, registrations.Count) : Strings.UninstallNoDrivers);

        report(25, Strings.RemovingShortcuts);
        var shortcuts = new[] { DesktopShortcutExists(), StartMenuShortcutExists() }.Count(exists => exists);
        SetShortcuts(directory, desktop: false, startMenu: false);
        Done(Strings.UninstallShortcuts(shortcuts));

        report(30, Strings.RemovingFiles);
        // The running installer cannot delete itself; its folder goes once it has exited.
        var self = Environment.ProcessPath ?? "";
        var later = SetupCommand.MustRelaunch(self, directory);
        var (deleted, bytes, kept) = FolderTree.DeleteAllExcept(directory, later ? [self] : [],
            (number, count) => report(30 + 40 * number / count, Strings.RemovingFilesProgress(number, count)));
        if (kept.Count > 0)
        {
            InstallLog.Write($"Nie usunieto plikow: {string.Join(", ", kept)}");
            throw new InvalidOperationException(Strings.UninstallIncomplete(directory));
        }
        Done(Strings.UninstallFiles(deleted, bytes));

        report(75, Strings.RemovingEntry);
        DeleteEntry();
        InstallLog.Write("Usunieto wpis programu z listy aplikacji Windows");
        Done(Strings.UninstallEntry);

        report(80, Strings.RemovingFolder);
        foreach (var leftover in UpdateFolders.Leftovers(directory)) FolderTree.TryDelete(leftover);
        if (later)
        {
            RemoveAfterExit(directory);
            Done(Strings.UninstallFolderLater(directory));
        }
        else
        {
            FolderTree.TryDelete(directory);
            if (!Directory.Exists(directory)) Done(Strings.UninstallFolder(directory));
        }

        report(90, Strings.VerifyingUninstall);
        var leftovers = new List<string>();
        var registered = DriverRegistrations.Read(drivers).Count;
        if (registered > 0) leftovers.Add(Strings.LeftoverRegistrations(registered));
        if (ReadEntry(Product.UninstallKey, RegistryView.Registry64) is not null) leftovers.Add(Strings.LeftoverEntry);
        if (DesktopShortcutExists() || StartMenuShortcutExists()) leftovers.Add(Strings.LeftoverShortcuts);
        InstallLog.Write($"Deinstalacja zakonczona; pozostalo: rejestracje {registered}, elementy {leftovers.Count}");
        report(100, Strings.Done);
        return new UninstallResult(done, leftovers);
    }

    /// <summary>
    /// Unpacks the payload into <paramref name="work"/>, reporting the first file, every twentieth
    /// and the last. Returns the count and size of its files.
    /// </summary>
    internal static (int Count, long Bytes) ExtractPayload(Stream payload, string work, Action<int, int> progress)
    {
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: true);
        // Folder entries have no name and hold nothing to extract.
        var files = archive.Entries.Where(e => e.Name.Length > 0).ToList();
        long bytes = 0;
        for (var i = 0; i < files.Count; i++)
        {
            if (i % 20 == 0 || i == files.Count - 1) progress(i + 1, files.Count);
            var target = Path.Combine(work, files[i].FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            files[i].ExtractToFile(target, overwrite: true);
            bytes += files[i].Length;
        }
        return (files.Count, bytes);
    }

    private static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Product.Name + ".lnk");

    private static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Product.Name + ".lnk");

    /// <summary>The payload embedded in this installer, or null when the build has none.</summary>
    private static Stream? OpenPayload() => typeof(InstallService).Assembly.GetManifestResourceStream(PayloadResource);

    private static (string Version, string Location)? ReadEntry(string subKey, RegistryView view)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var key = root.OpenSubKey(subKey);
        return key is null ? null : (key.GetValue("DisplayVersion") as string ?? "", key.GetValue("InstallLocation") as string ?? "");
    }

    private static string? ReadValue(string subKey, RegistryView view, string name)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var key = root.OpenSubKey(subKey);
        return key?.GetValue(name) as string;
    }

    /// <summary>Removes the 6.0 entry from Windows' app list; a missing entry is fine.</summary>
    private static void DeleteEntry()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        root.DeleteSubKeyTree(Product.UninstallKey, throwOnMissingSubKey: false);
    }

    private static Process[] AppProcesses() => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Product.Exe));

    private static int CurrentSession()
    {
        using var self = Process.GetCurrentProcess();
        return self.SessionId;
    }

    /// <summary>The first step of install and uninstall: the program must not run in any session.</summary>
    private static void EnsureAppClosed()
    {
        var (own, other) = AppSessions();
        if (other.Count > 0) throw new InvalidOperationException(Strings.AppRunningForOtherUsers);
        if (own.Count > 0) throw new InvalidOperationException(Strings.AppRunning);
    }

    private static (IReadOnlyList<int> Own, IReadOnlyList<int> Other) AppSessions()
    {
        var processes = AppProcesses();
        try
        {
            return AppInstances.Split(processes.Select(p => (p.Id, p.SessionId)), CurrentSession());
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>Creates or removes the program's shortcuts so that they match the flags.</summary>
    private static void SetShortcuts(string directory, bool desktop, bool startMenu)
    {
        var exe = Path.Combine(directory, Product.Exe);
        foreach (var (link, wanted) in new[] { (DesktopShortcut, desktop), (StartMenuShortcut, startMenu) })
        {
            if (wanted)
            {
                WriteShortcut(link, exe);
                InstallLog.Write($"Utworzono skrot {link}");
            }
            else if (File.Exists(link))
            {
                File.Delete(link);
                InstallLog.Write($"Usunieto skrot {link}");
            }
        }
    }

    /// <summary>Writes a .lnk through the Windows Script Host's shell object.</summary>
    private static void WriteShortcut(string link, string target)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!;
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            var shortcut = shell.CreateShortcut(link);
            try
            {
                shortcut.TargetPath = target;
                shortcut.WorkingDirectory = Path.GetDirectoryName(target);
                shortcut.IconLocation = target + ",0";
                shortcut.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Registers or unregisters a driver: regsvr32 for a native library, RegAsm /codebase for a
    /// .NET one, each in the bitness of the library. False when the tool reports a failure.
    /// </summary>
    private static bool Register(RegisteredLibrary library, bool unregister)
    {
        try
        {
            var is32Bit = library.Managed ? library.Is32Bit : PortableExecutable.Is32Bit(library.Path);
            var (tool, arguments) = library.Managed
                ? (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET",
                        is32Bit ? "Framework" : "Framework64", "v4.0.30319", "RegAsm.exe"),
                    $"{(unregister ? "/u" : "/codebase")} \"{library.Path}\" /silent")
                : (Path.Combine(Environment.GetFolderPath(is32Bit ? Environment.SpecialFolder.SystemX86 : Environment.SpecialFolder.System), "regsvr32.exe"),
                    $"{(unregister ? "/u " : "")}/s \"{library.Path}\"");
            var code = RunHidden(tool, arguments);
            InstallLog.Write($"{(unregister ? "Wyrejestrowanie" : "Rejestracja")} {library.Path}: {Path.GetFileName(tool)} kod {code?.ToString() ?? "brak"}");
            return code == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            InstallLog.Write($"Nie {(unregister ? "wyrejestrowano" : "zarejestrowano")} {library.Path}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Backs up the previous installation and saves the journal that can restore it, before any of
    /// its files change.
    /// </summary>
    private static UpdateJournal BeginUpdate(string previous, bool legacy, string version, Action<int, string> report)
    {
        report(31, Strings.BackingUpPrevious);
        string backup;
        try
        {
            backup = FolderBackup.Create(previous);
        }
        catch (Exception e)
        {
            InstallLog.Write($"Nie utworzono kopii zapasowej {previous}: {e.Message}");
            throw new InvalidOperationException(Strings.BackupFailed, e);
        }
        var drivers = Path.Combine(previous, DriversFolder);
        var journal = new UpdateJournal([new JournalBackup(previous, backup)], DriverRegistrations.Read(drivers), drivers,
            legacy ? RegistrySnapshot.Capture(RegistryHive.LocalMachine, LegacyViews, Product.LegacyUninstallKey)?.ToData() : null,
            DesktopShortcutExists(), StartMenuShortcutExists(), version);
        InterruptedUpdate.Begin(JournalStore, journal);
        return journal;
    }

    /// <summary>Files an update keeps in place: the drivers and the logs.</summary>
    private static IEnumerable<string> Kept(string directory)
    {
        var drivers = Path.Combine(directory, DriversFolder);
        return (Directory.Exists(drivers) ? FileLocks.Files(drivers) : [])
            .Concat(FileLocks.Files(directory).Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Uninstalls 5.1 with its own registered uninstaller. When that is Windows Installer and it no
    /// longer knows the product, the entry and the folder are removed instead. True when the
    /// uninstaller asks for a restart.
    /// </summary>
    private static bool RemoveLegacy(string version, string location)
    {
        var command = UninstallCommand.Parse(LegacyViews.Select(view => ReadValue(Product.LegacyUninstallKey, view, "UninstallString"))
            .FirstOrDefault(v => v is not null) ?? "");
        if (command is null)
        {
            InstallLog.Write("Wpis 5.1 bez polecenia deinstalacji");
            throw new InvalidOperationException(Strings.LegacyUninstallFailed(version));
        }
        if (Path.GetFileNameWithoutExtension(command.File).Equals("msiexec", StringComparison.OrdinalIgnoreCase)
            && System.Text.RegularExpressions.Regex.Match(command.Arguments, @"\{[0-9A-Fa-f-]{36}\}") is { Success: true } product
            && !LegacyRemoval.UninstallerCanRemove(MsiQueryProductState(product.Value)))
        {
            InstallLog.Write($"Instalator Windows nie zna produktu {product.Value} - usuwam wpis i folder 5.1 bez deinstalatora");
            foreach (var view in LegacyViews)
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                root.DeleteSubKeyTree(Product.LegacyUninstallKey, throwOnMissingSubKey: false);
            }
            if (location.Length > 0) FolderTree.TryDelete(location);
            return false;
        }
        int? code;
        try
        {
            code = RunHidden(command.File, command.Arguments);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            InstallLog.Write($"Nie uruchomiono deinstalatora 5.1 {command.File}: {e.Message}");
            throw new InvalidOperationException(Strings.LegacyUninstallFailed(version), e);
        }
        InstallLog.Write($"Deinstalator 5.1: {command.File} {command.Arguments} - kod {code?.ToString() ?? "brak"}");
        // 3010 and 1641 are Windows Installer's "removed, restart needed".
        if (code is not (0 or 1641 or 3010)) throw new InvalidOperationException(Strings.LegacyUninstallFailed(version));
        return code is 1641 or 3010;
    }

    /// <summary>
    /// Carries the previous appsettings.json into the fresh one; from 5.1, config.xml is migrated
    /// as well. A 5.1 service address is moved to 6.0.
    /// </summary>
    private static void MoveSettings(string backup, string directory, bool legacy)
    {
        var settings = Path.Combine(directory, ProgramSettingsFile.Name);
        var carried = ProgramSettingsFile.CarryOver(Path.Combine(backup, ProgramSettingsFile.Name), settings);
        var config = Path.Combine(backup, ProgramSettingsFile.LegacyConfigFile);
        if (legacy && File.Exists(config) && File.Exists(settings)
            && !(ProgramSettingsFile.Parse(File.ReadAllText(settings)) is { } root && ProgramSettingsFile.IsMigrated51(root)))
        {
            var changed = LegacySettings.Migrate(settings, File.ReadAllText(config));
            InstallLog.Write($"Przeniesiono ustawienia z config.xml: {string.Join(", ", changed ?? [])}");
        }
        var moved = LegacySettings.FixProduction51(settings);
        InstallLog.Write($"Ustawienia poprzedniej wersji przeniesione: {carried}, adres uslugi 5.1 zmieniony: {moved}");
    }

    /// <summary>
    /// Brings the previous drivers into the new folder (from 5.1 they are copied from the backup)
    /// and registers them again there.
    /// </summary>
    private static void MoveDrivers(UpdateJournal journal, string directory, bool legacy, Action<int, string> report, Action<string> done)
    {
        var drivers = Path.Combine(directory, DriversFolder);
        var backupDrivers = Path.Combine(journal.Backups[0].Backup, DriversFolder);
        if (legacy && Directory.Exists(backupDrivers))
        {
            // Files the new version brings win over those of 5.1.
            FolderTree.Copy(backupDrivers, drivers, overwrite: false);
            done(Strings.InstallDriversMoved(FileLocks.Files(backupDrivers).Count()));
        }
        if (journal.Registrations.Count == 0) return;
        report(75, Strings.RegisteringDrivers);
        var registered = journal.Registrations.Count(library =>
            Register(library with { Path = Path.Combine(drivers, Path.GetRelativePath(journal.Drivers, library.Path)) }, unregister: false));
        done(Strings.InstallDriversRegistered(registered, journal.Registrations.Count));
    }

    /// <summary>Takes back what a failed first install wrote: its shortcuts, its entry and the folder it made.</summary>
    private static void RemoveFirstInstall(string directory, bool created)
    {
        try
        {
            SetShortcuts(directory, desktop: false, startMenu: false);
            DeleteEntry();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            InstallLog.Write($"Nie wycofano skrotow lub wpisu pierwszej instalacji: {e.Message}");
        }
        if (created) FolderTree.TryDelete(directory);
    }

    /// <summary>Writes the 6.0 entry in Windows' app list; it runs the installer's copy in the folder.</summary>
    private static void WriteEntry(string directory, string setup)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.CreateSubKey(Product.UninstallKey);
        key.SetValue("DisplayName", Product.Name);
        key.SetValue("DisplayVersion", PayloadVersion());
        key.SetValue("Publisher", Product.Publisher);
        key.SetValue("InstallLocation", directory);
        key.SetValue("DisplayIcon", Path.Combine(directory, Product.Exe));
        key.SetValue("UninstallString", $"\"{setup}\" {SetupCommand.UninstallArgument}");
        key.SetValue("ModifyPath", $"\"{setup}\" {SetupCommand.MaintenanceArgument}");
        // Windows reads the size in kilobytes.
        key.SetValue("EstimatedSize", (int)(DiskRequirement.DirectorySize(directory) / 1024), RegistryValueKind.DWord);
    }

    /// <summary>Removes the folder once this process has ended, the way App.OnExit removes a temporary copy.</summary>
    private static void RemoveAfterExit(string directory) => AppDomain.CurrentDomain.ProcessExit += (_, _) => DeleteFolderLater(directory);

    /// <summary>
    /// Deletes a folder that holds the running exe: a detached cmd waits about 3 seconds, so the
    /// exe has exited, and then deletes the whole folder.
    /// </summary>
    public static void DeleteFolderLater(string directory)
    {
        var cleanup = new ProcessStartInfo(SystemTools.Cmd, $"/c timeout /t 3 /nobreak > nul & rd /s /q \"{directory}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = SystemTools.WorkingDirectory,
        };
        Process.Start(cleanup)?.Dispose();
    }

    /// <summary>The product's state as Windows Installer knows it; -1 for a product it does not know.</summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);

    /// <summary>Runs a tool without a window from the system folder and waits for it; null when it did not start.</summary>
    private static int? RunHidden(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = SystemTools.WorkingDirectory,
        };
        using var process = Process.Start(info);
        if (process is null) return null;
        process.WaitForExit();
        return process.ExitCode;
    }
}
