using System.Runtime.InteropServices;
using Dalnerix.OptimaSaaS.Platform;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Another running process of the same installer build.</summary>
/// <param name="Id">Process identifier.</param>
/// <param name="VisibleWindows">Visible top-level windows of the process.</param>
/// <param name="OtherSession">The process runs in another session than this one.</param>
public sealed record InstallerProcess(int Id, IReadOnlyList<IntPtr> VisibleWindows, bool OtherSession = false);

/// <summary>Single installer instance for the whole computer: a machine-wide lock together with detection of other running copies of the same build.</summary>
public static class InstallerInstances
{
    /// <summary>Kernel object name shared by every account and session; the handle dies with its process, so there is no stale state to clean up.</summary>
    public const string LockName = "Global\\Dalnerix.OptimaSaaS.Installer";

    private const int RestoreWindow = 9; // SW_RESTORE

    /// <summary>Decides what to do about the other running copies.</summary>
    /// <param name="others">The other processes of the same build.</param>
    /// <param name="waited">This copy has already waited for the lock.</param>
    public static InstanceDecision Decide(IReadOnlyList<InstallerProcess> others, bool waited)
    {
        // A window in another session cannot be brought to the front from here.
        if (others.Any(p => p.OtherSession)) return InstanceDecision.OtherUser;

        // A windowed copy is brought forward rather than waited for.
        if (others.Any(p => p.VisibleWindows.Count > 0)) return InstanceDecision.Activate;
        // Still running without a window after the wait: the other copies are treated as stale.
        if (others.Count > 0 && waited) return InstanceDecision.Stale;
        return InstanceDecision.Wait;
    }

    /// <summary>Creates and owns the shared lock; null when it already exists. The caller holds the handle for as long as the installer runs.</summary>
    public static Mutex? TryAcquire(string name = LockName)
    {
        // Ownership is requested at creation, so only the creator holds it; an opener of an
        // existing mutex gets createdOwner false.
        var mutex = new Mutex(true, name, out var createdOwner);
        if (createdOwner) return mutex;
        // The handle to someone else's mutex is released at once so it does not keep the object
        // alive.
        mutex.Dispose();
        return null;
    }

    /// <summary>Polls for the lock every 250 ms until it can be acquired or the timeout passes; null on timeout.</summary>
    public static Mutex? WaitForRelease(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Do-while makes at least one attempt even for a zero or negative timeout.
        do
        {
            if (TryAcquire(LockName) is { } mutex) return mutex;
            System.Threading.Thread.Sleep(250);
        } while (DateTime.UtcNow < deadline);
        return null;
    }

    /// <summary>Finds other processes whose executable has the same company, product and original file name as this one.</summary>
    public static IReadOnlyList<InstallerProcess> FindOthers()
    {
        var selfId = Environment.ProcessId;
        var session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        var identity = Identity(Environment.ProcessPath);
        if (identity is null) return [];   // no version resource: nothing to distinguish an installer from anything else
        var found = new List<InstallerProcess>();
        foreach (var candidate in System.Diagnostics.Process.GetProcesses())
        {
            using (candidate)
            {
                // Processes whose path cannot be read get a null identity and are never matched.
                if (candidate.Id == selfId || Identity(PathOf(candidate)) != identity) continue;
                found.Add(new InstallerProcess(candidate.Id, VisibleWindows(candidate.Id), candidate.SessionId != session));
            }
        }
        return found;
    }

    /// <summary>Brings the window to the front; a minimized one is restored first.</summary>
    public static void Activate(IntPtr window)
    {
        if (IsIconic(window)) ShowWindow(window, RestoreWindow);
        SetForegroundWindow(window);
    }

    /// <summary>Ends the other copies together with the processes they started.</summary>
    public static void Terminate(IEnumerable<InstallerProcess> others)
    {
        foreach (var other in others)
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(other.Id);
                // Logged before the kill so the path is still queryable.
                InstallLog.Write($"Zamykam poprzedni instalator bez okna, PID {other.Id}: {PathOf(process)}");
                process.Kill(entireProcessTree: true);
                // Waits at most 5 seconds; a copy still exiting after that is not rechecked here.
                process.WaitForExit(5_000);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {   // already gone or not accessible
                InstallLog.Write($"Nie zamknieto PID {other.Id}: {e.Message}");
            }
        }
    }

    private static string? Identity(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // The company and product name are part of the key, so another vendor's file with the
            // same original name does not match.
            return string.IsNullOrEmpty(info.OriginalFilename) ? null
                : $"{info.CompanyName}|{info.ProductName}|{info.OriginalFilename}";
        }
        catch (FileNotFoundException)
        {   // gone between the enumeration and the query
            return null;
        }
    }

    private static string? PathOf(System.Diagnostics.Process process)
    {
        try { return process.MainModule?.FileName; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {   // path not queryable: skip the process, never kill on a guess
            return null;
        }
    }

    private static List<IntPtr> VisibleWindows(int processId)
    {
        var windows = new List<IntPtr>();
        // The callback returns true to keep enumerating all top-level windows.
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if (owner == processId && IsWindowVisible(window)) windows.Add(window);
            return true;
        }, nint.Zero);
        return windows;
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
}
