/*
 * Installs missing .NET Framework 3.5 and 4.8 prerequisites by running system tools and downloaded
 * installers as child processes, and reports the installer's progress percent and message through
 * a caller callback. Enable35 escalates through DISM attempts while DISM reports a missing source,
 * and Install48 downloads, signature-checks and runs the 4.8 installer. Every external command
 * goes through Run, which stores its duration in a thread-static field that the following log line
 * reads through LastRun. EnsureDesktopRuntime passes this class's downloader setup, signature
 * check and process runner into DesktopRuntime.Ensure.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Dalnerix.OptimaSaaS.Platform;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Installation of missing .NET prerequisites as external steps with a report and a log.
/// DISM enables .NET 3.5, falling back to a local sources\sxs folder, to Windows Update with WSUS temporarily bypassed and finally to fondue.
/// The .NET 4.8 installer is downloaded, its Microsoft signature checked and run with /q /norestart.
/// The Windows Desktop Runtime is handled by <see cref="DesktopRuntime"/>.
/// </summary>
public static class FrameworkSetup
{
    private const string NetFx48Url = "https://go.microsoft.com/fwlink/?linkid=2088631";
    public static readonly TimeSpan DesktopRuntimeTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Used twice: as HttpClient.Timeout and as the cancellation deadline that Download applies to
    /// the whole body read.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Each process timeout is 1,800,000 ms, which is 30 minutes.
    /// </summary>
    private const int DismTimeoutMs = 1_800_000;
    private const int FondueTimeoutMs = 1_800_000;
    private const int NetFx48TimeoutMs = 1_800_000;

    /// <summary>Manual download page of the .NET Framework 4.8.</summary>
    public const string NetFx48Page = "https://dotnet.microsoft.com/download/dotnet-framework/net48";

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Each fallback runs only while the outcome is still SourceUnavailable, so a Done or Failed
    /// result from an earlier step ends the chain.
    /// </summary>
    public static FrameworkStepResult Enable35(Action<int, string> report, Func<bool>? confirmWsusBypass = null)
    {
        report(91, Strings.EnablingNetFx35);
        var dism = Path.Combine(Environment.SystemDirectory, "dism.exe");
        var code = Run(dism, "/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart /Quiet", DismTimeoutMs);
        var outcome = NetFramework.FromDism(code);
        InstallLog.Write($".NET 3.5: DISM kod {Format(code)} -> {outcome}, czas {LastRun}");

        string? sxs;
        // FindLocalSource only scans drives after the online attempt has reported a missing
        // source.
        if (outcome == FrameworkStepResult.SourceUnavailable && (sxs = FindLocalSource()) is not null)
        {
            // /LimitAccess keeps DISM from contacting Windows Update, so only the local sxs folder
            // is tried.
            code = Run(dism, $"/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart /Quiet /Source:\"{sxs}\" /LimitAccess", DismTimeoutMs);
            outcome = NetFramework.FromDism(code);
            InstallLog.Write($".NET 3.5: DISM ze zrodla {sxs} kod {Format(code)} -> {outcome}, czas {LastRun}");
        }
        if (outcome == FrameworkStepResult.SourceUnavailable && UsesWsus())
        {
            // A null callback counts as no consent, and the bypass is skipped.
            if (confirmWsusBypass is not null && confirmWsusBypass())
            {
                InstallLog.Write(".NET 3.5: zgoda na tymczasowe pominiecie WSUS");
                // The DISM duration is captured inside the lambda because the bypass's service
                // callback also goes through Run and overwrites _lastRun.
                var dismTime = "";
                code = MachineWsusBypass().Run(() =>
                {
                    var result = Run(dism, "/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart /Quiet", DismTimeoutMs);
                    dismTime = LastRun;
                    return result;
                });
                outcome = NetFramework.FromDism(code);
                InstallLog.Write($".NET 3.5: DISM z Windows Update z pominieciem WSUS kod {Format(code)} -> {outcome}, czas {dismTime}");
            }
            else InstallLog.Write(".NET 3.5: brak zgody na tymczasowe pominiecie WSUS");
        }
        if (outcome == FrameworkStepResult.SourceUnavailable)
        {
            // The fondue exit code is only logged; the outcome comes from checking whether the
            // feature is now enabled.
            code = Run(Path.Combine(Environment.SystemDirectory, "fondue.exe"), "/enable-feature:NetFx3", FondueTimeoutMs);
            outcome = NetFramework.Net35Enabled() ? FrameworkStepResult.Done : FrameworkStepResult.Failed;
            InstallLog.Write($".NET 3.5: fondue kod {Format(code)} -> {outcome}, czas {LastRun}");
        }
        // Parsed as (Failed or SourceUnavailable) && Net35Enabled(), so a failing code is turned
        // into Done when the feature is enabled anyway.
        return outcome is FrameworkStepResult.Failed or FrameworkStepResult.SourceUnavailable && NetFramework.Net35Enabled()
            ? FrameworkStepResult.Done : outcome;
    }

    /// <summary>Makes sure the Windows Desktop Runtime is present, downloading and installing it when needed.</summary>
    internal static DesktopRuntimeOutcome EnsureDesktopRuntime(Action<int, string> report)
    {
        // The handler is disposed together with the client because disposeHandler is true.
        using var client = new HttpClient(CreateHandler(), true) { Timeout = DownloadTimeout };
        return DesktopRuntime.Ensure(client, SetupCommand.RelaunchDirectory(),
            IsSignedByMicrosoft,
            (file, arguments) => Run(file, arguments, (int)DesktopRuntimeTimeout.TotalMilliseconds),
            InstallLog.Write, null, null, p =>
                report(DesktopRuntimePercent(p), p.Stage == DesktopRuntimeStage.Installing
                    ? Strings.InstallingDesktopRuntime(p.Version)
                    : Strings.DownloadingDesktopRuntime(p.Version, p.Received, p.Total)));
    }

    /// <summary>Progress percent of the Desktop Runtime step: 2 to 4 while downloading, 4 while installing.</summary>
    internal static int DesktopRuntimePercent(DesktopRuntimeProgress progress) => progress.Stage switch
    {
        DesktopRuntimeStage.Installing => 4,
        _ when progress.Total is > 0 => 2 + (int)(2 * Math.Min(progress.Received, progress.Total.Value) / progress.Total.Value),
        _ => 2,
    };

    /// <summary>Downloads the .NET Framework 4.8 installer, checks its Microsoft signature and runs it quietly. The downloaded file is always removed.</summary>
    public static FrameworkStepResult Install48(Action<int, string> report)
    {
        report(88, Strings.DownloadingNetFx48);
        var folder = SetupCommand.RelaunchDirectory();
        // A fresh GUID in the name keeps this download from colliding with a leftover or locked
        // file from an earlier run.
        var installer = Path.Combine(folder, $"ndp48-{Guid.NewGuid():N}.exe");
        try
        {
            Directory.CreateDirectory(folder);
            using (var client = new HttpClient(CreateHandler(), true) { Timeout = DownloadTimeout })
            {
                var watch = Stopwatch.StartNew();
                Download(client, NetFx48Url, installer, DownloadTimeout,
                    (received, total) => report(88, Strings.DownloadingNetFx48Progress(received, total)));
                // Integer division by 1048576, so 115,000,000 bytes is logged as 109 MB.
                InstallLog.Write($".NET 4.8: pobrano ({new FileInfo(installer).Length / 1048576L} MB) w {DesktopRuntime.Duration(watch.Elapsed)}");
            }
            // The check runs before the file is executed, and an unsigned file is reported as
            // Failed rather than SourceUnavailable.
            if (!IsSignedByMicrosoft(installer))
            {
                InstallLog.Write(".NET 4.8: pobrany plik nie ma waznego podpisu Microsoft");
                return FrameworkStepResult.Failed;
            }
            report(89, Strings.InstallingNetFx48);
            var code = Run(installer, "/q /norestart /ChainingPackage \"Dalnerix ERP Optima SaaS\"", NetFx48TimeoutMs);
            var outcome = NetFramework.FromInstaller(code);
            InstallLog.Write($".NET 4.8: instalator kod {Format(code)} -> {outcome}, czas {LastRun}, Release {NetFramework.InstalledRelease()}");
            return outcome;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            InstallLog.Write($".NET 4.8: blad pobierania {e.Message}");
            return FrameworkStepResult.SourceUnavailable;
        }
        finally
        {
            // Runs on success, failure and early return alike, and its result is ignored.
            DeleteDownloaded(installer);
        }
    }

    /// <summary>Deletes a downloaded file; false when it is still there.</summary>
    public static bool DeleteDownloaded(string file)
    {
        try
        {
            File.Delete(file);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            // Must come before the IOException catch because DirectoryNotFoundException derives
            // from IOException. A missing folder means the file is gone, which counts as success.
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            InstallLog.Write($".NET 4.8: nie usunieto pobranego pliku {file}: {e.Message}");
            return false;
        }
    }

    /// <summary>Handler that authenticates to the system proxy with the user's credentials.</summary>
    public static HttpClientHandler CreateHandler() =>
        new() { DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials };

    /// <summary>Streams <paramref name="url"/> into <paramref name="file"/>, reporting progress about every megabyte and once at the end.</summary>
    public static void Download(HttpClient client, string url, string file, TimeSpan timeout, Action<long, long?>? progress = null)
    {
        using var cancel = new CancellationTokenSource(timeout);
        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered in
        // memory first.
        using var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length, and that null is passed through
        // as the progress total.
        var total = response.Content.Headers.ContentLength;
        using var source = response.Content.ReadAsStreamAsync(cancel.Token).GetAwaiter().GetResult();
        using var target = File.Create(file);
        var buffer = new byte[81920];
        // Starting reported at -1 means the final check fires even for an empty body, because 0
        // differs from -1.
        long received = 0, reported = -1;
        int read;
        while ((read = source.ReadAsync(buffer.AsMemory(), cancel.Token).AsTask().GetAwaiter().GetResult()) > 0)
        {
            target.Write(buffer, 0, read);
            received += read;
            // With full 81,920-byte reads the first report comes after 13 reads (1,064,960 bytes),
            // and later reports come about every 1 MB.
            if (received - reported >= 1048576L)
            {
                reported = received;
                progress?.Invoke(received, total);
            }
        }
        // Skipped when the last chunk already produced a report for the same byte count.
        if (received != reported) progress?.Invoke(received, total);
    }

    /// <summary>Finds a Windows installation medium with the .NET 3.5 feature package in sources\sxs.</summary>
    private static string? FindLocalSource()
    {
        // IsReady skips drives such as empty optical drives, whose root cannot be read.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
        {
            var sxs = Path.Combine(drive.RootDirectory.FullName, "sources", "sxs");
            try
            {
                // A folder counts only if it actually contains a NetFx3 on-demand package cab
                // file.
                if (Directory.Exists(sxs) && Directory.EnumerateFiles(sxs, "*netfx3-ondemand-package*.cab").Any()) return sxs;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {   // unreadable drive: try the next one
            }
        }
        return null;
    }

    private static bool UsesWsus()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
        // Only a DWORD value of exactly 1 counts; a missing key or value, or a value of another
        // type, means WSUS is not used.
        return key?.GetValue("UseWUServer") is int value && value == 1;
    }

    /// <summary>Machine-wide WSUS bypass that restarts the Windows Update service around the policy change.</summary>
    public static WsusBypass MachineWsusBypass()
    {
        var net = Path.Combine(Environment.SystemDirectory, "net.exe");
        // The service callback starts or stops wuauserv through Run with a 2-minute timeout and
        // returns net.exe's exit code.
        return new WsusBypass(RegistryHive.LocalMachine, RegistryView.Registry64, WsusBypass.MachinePolicyKeys,
            WsusBypass.MachineServicingKey, new RegistryJournalStore(RegistryJournalStore.WsusBypassValue),
            running => Run(net, running ? "start wuauserv" : "stop wuauserv", 120_000));
    }

    /// <summary>Restores the update policies left behind by an interrupted bypass.</summary>
    public static void RecoverWsusBypass() => MachineWsusBypass().Recover();

    /// <summary>Verifies the Authenticode signature through WinVerifyTrust and requires the signer to be Microsoft Corporation.</summary>
    private static bool IsSignedByMicrosoft(string file)
    {
        // Both unmanaged blocks are freed in the finally block, including when WinVerifyTrust or
        // certificate loading throws.
        var path = Marshal.StringToCoTaskMemUni(file);
        var fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(new WintrustFileInfo { Size = (uint)Marshal.SizeOf<WintrustFileInfo>(), FilePath = path }, fileInfo, false);
            var data = new WintrustData
            {
                Size = (uint)Marshal.SizeOf<WintrustData>(),
                UiChoice = 2,           // WTD_UI_NONE
                RevocationChecks = 0,   // WTD_REVOKE_NONE
                UnionChoice = 1,        // WTD_CHOICE_FILE
                File = fileInfo,
            };
            var action = GenericVerifyV2;
            // Any nonzero status means the signature or chain did not verify, and the publisher is
            // then not inspected.
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            // This is a substring match on the signer certificate's subject, checked only after
            // WinVerifyTrust has succeeded.
            return certificate.Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            Marshal.FreeCoTaskMem(fileInfo);
            Marshal.FreeCoTaskMem(path);
        }
    }

    private static string LastRun => DesktopRuntime.Duration(_lastRun);
    /// <summary>
    /// Thread-static so that each thread reads the duration of its own last Run call.
    /// </summary>
    [ThreadStatic] private static TimeSpan _lastRun;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

    /// <summary>
    /// Field order and sizes must match the native structure, because WinVerifyTrust reads it
    /// through the pointer stored in WintrustData.File.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Size is filled from Marshal.SizeOf so the native side can tell which structure layout it was
    /// given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>Runs a command without a window and records its duration for <see cref="LastRun"/>. Null when it did not start or ran past the timeout.</summary>
    private static int? Run(string exe, string arguments, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        // The finally block records the duration even when starting the process throws.
        try { return RunProcess(exe, arguments, timeoutMs); }
        finally { _lastRun = watch.Elapsed; }
    }

    private static int? RunProcess(string exe, string arguments, int timeoutMs)
    {
        var psi = new ProcessStartInfo(exe, arguments) { CreateNoWindow = true, UseShellExecute = false };
        using var process = Process.Start(psi);
        if (process is null) return null;
        // On timeout the whole process tree is killed, and the caller gets the same null as for a
        // process that never started.
        if (!process.WaitForExit(timeoutMs)) { process.Kill(entireProcessTree: true); return null; }
        return process.ExitCode;
    }

    /// <summary>
    /// Example: 3010 is logged as "3010 (0x00000BC2)", and null is logged as the fixed timeout
    /// text.
    /// </summary>
    private static string Format(int? exitCode) => exitCode is int c ? $"{c} (0x{c:X8})" : "brak (przekroczony czas)";
}
