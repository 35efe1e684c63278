using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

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

    /// <summary>Where the update journal is kept between runs.</summary>
    public static IUpdateJournalStore JournalStore { get; } = new RegistryJournalStore();

    /// <summary>
    /// The 6.0 entry's version and folder, else those of the 5.1 entry; false with empty strings
    /// when neither exists.
    /// </summary>
    public static bool TryGetInstalled(out string version, out string location)
    {
        var entry = ReadEntry(Product.UninstallKey, RegistryView.Registry64)
            ?? ReadEntry(Product.LegacyUninstallKey, RegistryView.Registry64)
            ?? ReadEntry(Product.LegacyUninstallKey, RegistryView.Registry32);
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
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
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

    /// <summary>Installs, repairs or updates the program in <paramref name="directory"/>.</summary>
    public static InstallResult Install(string directory, InstallOptions options, Action<int, string> report,
        Action<string> log, CancellationToken token) => throw new NotSupportedException();

    /// <summary>Removes the program with its drivers, shortcuts, entry and folder.</summary>
    public static UninstallResult Uninstall(Action<int, string> report, Action<string> log) => throw new NotSupportedException();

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
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            shortcut.IconLocation = target + ",0";
            shortcut.Save();
            Marshal.FinalReleaseComObject(shortcut);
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
