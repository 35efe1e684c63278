/*
 * Reads the .NET Framework 4.x release number and the 3.5 state from the 64-bit registry view and
 * turns them, together with the caller's flags, into a FrameworkPlan. It also maps the exit codes
 * of the two setup steps to FrameworkStepResult values.
 */
using Microsoft.Win32;

namespace Dalnerix.OptimaSaaS.Installer;

public sealed record FrameworkPlan(bool Install48, bool Enable35);

public static class NetFramework
{
    /// <summary>
    /// Lowest Release value counted as 4.8. Has48 is false for null or for any value below it.
    /// </summary>
    public const int Release48 = 528040;
    public const int MaxNetFx35Retries = 2;

    /// <summary>
    /// Exit codes that FromDism reports as SourceUnavailable rather than Failed.
    /// </summary>
    private static readonly int[] SourceErrors = [unchecked((int)0x800F0954), unchecked((int)0x800F081F), unchecked((int)0x800F0906)];

    public static bool CanRetryNetFx35(int failedRetries) => failedRetries < MaxNetFx35Retries;

    public static bool Has48(int? release) => release is { } value && value >= Release48;

    /// <summary>
    /// True only when there is no legacy install and either no version is recorded or the trimmed,
    /// non-blank payload version matches the current one ignoring case. For example, " 1.2 "
    /// against "1.2" passes, but a blank payload fails.
    /// </summary>
    public static bool ChecksFrameworks(bool legacyInstalled, string? currentVersion, string payloadVersion) => !legacyInstalled
        && (currentVersion is null
            || payloadVersion.Trim().Length > 0 && string.Equals(currentVersion.Trim(), payloadVersion.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// With release null and skip48 false, Install48 is true. Enable35 is true only when 3.5 is
    /// wanted and not already on.
    /// </summary>
    public static FrameworkPlan Decide(int? release, bool net35Enabled, bool wantNet35, bool skip48) => new(!skip48 && !Has48(release), wantNet35 && !net35Enabled);

    public static FrameworkStepResult FromDism(int? exitCode) => exitCode switch
    {
        0 => FrameworkStepResult.Done,
        3010 => FrameworkStepResult.RestartRequired,
        { } value when SourceErrors.Contains(value) => FrameworkStepResult.SourceUnavailable,
        _ => FrameworkStepResult.Failed,
    };

    public static FrameworkStepResult FromInstaller(int? exitCode) => exitCode switch
    {
        0 => FrameworkStepResult.Done,
        1641 or 3010 => FrameworkStepResult.RestartRequired,
        _ => FrameworkStepResult.Failed,
    };

    public static int? InstalledRelease()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var full = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");

        return full?.GetValue("Release") as int?;
    }

    public static bool Net35Enabled()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var net35 = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5");

        // A missing key yields false and short-circuits before net35 is read again. Both Install
        // equal to 1 and SP of at least 1 are required.
        return net35?.GetValue("Install") as int? == 1 && net35.GetValue("SP") as int? >= 1;
    }
}
