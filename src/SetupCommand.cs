/*
 * Turns installer command-line switches into a setup action and flags, and builds the arguments
 * and start info for relaunching the installer from a copy. It decides whether the running
 * executable lies inside the install directory, and recovers the legacy updater's process id from
 * the --from-51 switch or, under the legacy updater's file name, from the first argument.
 */
using System.Diagnostics;
using System.IO;

namespace Dalnerix.OptimaSaaS.Installer;

public static class SetupCommand
{
    public const string MaintenanceArgument = "--maintenance";
    public const string RepairArgument = "--repair";
    public const string UninstallArgument = "--uninstall";
    public const string FromLegacyArgument = "--from-51";
    public const string LegacyUpdaterFileName = "Dalnerix ERP Updater.exe";

    public static SetupAction Parse(IReadOnlyList<string> args)
    {
        // Precedence is uninstall, then repair, then maintenance, else the wizard; "--repair
        // --uninstall" yields Uninstall.
        if (Has(args, UninstallArgument)) return SetupAction.Uninstall;
        if (Has(args, RepairArgument)) return SetupAction.Repair;
        return Has(args, MaintenanceArgument) ? SetupAction.Maintenance : SetupAction.Wizard;
    }

    public static bool SkipNetFx35(IReadOnlyList<string> args) => Has(args, "--skip-netfx35");
    public static bool SkipNetFx48(IReadOnlyList<string> args) => Has(args, "--skip-netfx48");

    public static bool FailAfterLegacyForTest(IReadOnlyList<string> args) =>
        Has(args, "--test-fail-after-legacy");

    public static bool MustRelaunch(string processPath, string installDirectory)
    {
        // An empty path on either side means no relaunch is needed.
        if (processPath.Length == 0 || installDirectory.Length == 0)
        {
            return false;
        }

        // Ending the directory with exactly one separator keeps a sibling such as "C:\App2" from
        // matching "C:\App".
        var directory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(processPath).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLegacyUpdater(string processPath) =>
        processPath.Length > 0 && string.Equals(Path.GetFileName(processPath), LegacyUpdaterFileName, StringComparison.OrdinalIgnoreCase);

    public static int? LegacyUpdaterProcessId(IReadOnlyList<string> args, string processPath)
    {
        var index = args.ToList().FindIndex(a => a.Equals(FromLegacyArgument, StringComparison.OrdinalIgnoreCase));
        // Without --from-51, only a process carrying the legacy updater's file name reads its id
        // from the first argument.
        var value = index >= 0 ? args.ElementAtOrDefault(index + 1)
            : IsLegacyUpdater(processPath) ? args.FirstOrDefault() : null;
        // Missing, non-numeric, zero or negative values give null.
        return int.TryParse(value, out var id) && id > 0 ? id : null;
    }

    public static string[] FromLegacyUpdater(int processId, IReadOnlyList<string> args)
    {
        var result = new List<string> { FromLegacyArgument, processId.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        // Only "--" switches are copied, so an old --from-51 and its numeric value both drop out
        // and the new id pair stays first.
        result.AddRange(args.Where(a => a.StartsWith("--", StringComparison.Ordinal) && !a.Equals(FromLegacyArgument, StringComparison.OrdinalIgnoreCase)));
        return result.ToArray();
    }

    public static string RelaunchDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Dalnerix ERP Optima SaaS - instalator");

    public static ProcessStartInfo RelaunchInfo(string copy, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(copy) { UseShellExecute = false, WorkingDirectory = SystemTools.WorkingDirectory };
        // Sends single-file bundle extraction to a ".net" folder beside the copy.
        info.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = Path.Combine(Path.GetDirectoryName(copy)!, ".net");
        foreach (var argument in args)
        {
            info.ArgumentList.Add(argument);
        }
        return info;
    }

    private static bool Has(IReadOnlyList<string> args, string argument) => args.Any(a => a.Equals(argument, StringComparison.OrdinalIgnoreCase));
}
