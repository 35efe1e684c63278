/*
 * Pins the installer's start-up rules with table-driven xUnit cases. The cases cover which
 * command-line switch decides the action, and when setup must relaunch itself because it runs from
 * inside the install directory. They also cover how a legacy updater's process id is found and
 * carried into the relaunch arguments, version downgrade checks, OS support by build, edition and
 * architecture, and what to do about other running installers. Each test passes one case straight
 * to a static helper and compares the result, so the tests share no state and can run in any
 * order.
 */
using System.Runtime.InteropServices;
using Dalnerix.OptimaSaaS.Installer;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class StartRulesTests
{
    /// <summary>
    /// Splits on single spaces and drops empty entries, so "" becomes an empty array and no case
    /// can pass an argument that contains a space.
    /// </summary>
    private static string[] Args(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Switches need their leading dashes ("maintenance" stays Wizard) and match in any letter
    /// case. Order does not matter: Uninstall outranks Repair, Repair outranks Maintenance, and
    /// Wizard is the default.
    /// </summary>
    [Theory]
    [InlineData("", SetupAction.Wizard)]
    [InlineData("maintenance --skip-netfx35", SetupAction.Wizard)]
    [InlineData("--MAINTENANCE", SetupAction.Maintenance)]
    [InlineData("--maintenance --Repair", SetupAction.Repair)]
    [InlineData("--repair --maintenance --UNINSTALL", SetupAction.Uninstall)]
    public void ParsePicksTheStrongestSwitch(string line, SetupAction expected)
        => Assert.Equal(expected, SetupCommand.Parse(Args(line)));

    /// <summary>
    /// A path in the directory or a subfolder must relaunch, whatever the letter case or trailing
    /// separator. A sibling sharing a prefix (App2), a ".." escape, the directory itself or either
    /// input empty must not.
    /// </summary>
    [Theory]
    [InlineData("/opt/App/setup.exe", "/opt/App", true)]
    [InlineData("/opt/App/sub/setup.exe", "/opt/App/", true)]
    [InlineData("/opt/app/setup.exe", "/opt/App", true)]
    [InlineData("/opt/App2/setup.exe", "/opt/App", false)]
    [InlineData("/opt/App/../Other/setup.exe", "/opt/App", false)]
    [InlineData("/opt/App", "/opt/App", false)]
    [InlineData("", "/opt/App", false)]
    [InlineData("/opt/App/setup.exe", "", false)]
    public void MustRelaunchOnlyFromInsideTheInstallDirectory(string processPath, string installDirectory, bool expected)
        => Assert.Equal(expected, SetupCommand.MustRelaunch(processPath, installDirectory));

    /// <summary>
    /// The id comes from the value after --from-51 in any case and position. When the process file
    /// is named like the updater, matched case-insensitively, a leading number is used instead. "9
    /// --from-51 5" gives 5, so the switch wins. A missing, non-numeric or zero value gives null.
    /// </summary>
    [Theory]
    [InlineData("--from-51 1234", "/tmp/setup.exe", 1234)]
    [InlineData("--repair --FROM-51 77", "/tmp/setup.exe", 77)]
    [InlineData("9 --from-51 5", "/tmp/Dalnerix ERP Updater.exe", 5)]
    [InlineData("1234 --repair", "/tmp/dalnerix erp updater.EXE", 1234)]
    [InlineData("1234", "/tmp/setup.exe", null)]
    [InlineData("", "/tmp/Dalnerix ERP Updater.exe", null)]
    [InlineData("--from-51", "/tmp/setup.exe", null)]
    [InlineData("--from-51 abc", "/tmp/setup.exe", null)]
    [InlineData("--from-51 0", "/tmp/setup.exe", null)]
    public void LegacyUpdaterProcessIdReadsOnlyAPositiveId(string line, string processPath, int? expected)
        => Assert.Equal(expected, SetupCommand.LegacyUpdaterProcessId(Args(line), processPath));

    [Fact]
    public void FromLegacyUpdaterPutsTheIdFirstAndKeepsOnlyOtherSwitches()
    {
        // The input holds an old --from-51 pair, a bare path and a repeated switch in other letter
        // case. The expected output drops all of these, keeps --repair and --skip-netfx35 in
        // order, and puts the new id 42 right after --from-51.
        var args = SetupCommand.FromLegacyUpdater(42, ["--from-51", "7", "--repair", "/opt/App", "--skip-netfx35", "--FROM-51"]);

        Assert.Equal(["--from-51", "42", "--repair", "--skip-netfx35"], args);
        // The relaunched copy is not named like the updater, so it must find the id behind the switch.
        Assert.Equal(42, SetupCommand.LegacyUpdaterProcessId(args, "/tmp/copy.exe"));
        // Parse has to skip the --from-51 pair so the carried --repair still decides the action.
        Assert.Equal(SetupAction.Repair, SetupCommand.Parse(args));
    }

    /// <summary>
    /// A downgrade means the installed version is newer than the payload once "+" build metadata is
    /// dropped. So 6.0.0 against 6.0.0+3f2a9c counts as equal, and an empty side gives false rather
    /// than an error.
    /// </summary>
    [Theory]
    [InlineData("6.1.0", "6.0.0", true)]
    [InlineData("6.0.1", "6.0.0+3f2a9c", true)]
    [InlineData("6.0.0", "6.0.0+3f2a9c", false)]
    [InlineData("6.0.0+abc", "6.1.0", false)]
    [InlineData("6.1.0", "", false)]
    [InlineData("", "6.0.0", false)]
    public void IsDowngradeComparesVersionsWithoutMetadata(string installed, string payload, bool expected)
        => Assert.Equal(expected, Versions.IsDowngrade(installed, payload));

    /// <summary>
    /// On x64 a server needs build 17763. An x64 client is Supported from 22000, gets
    /// Windows10EndOfSupport from 14393 to 21999, and is Unsupported below that. Arm64 is Supported
    /// at 22000 and 26100 but not at 21999, and X86 and Arm fail at any build.
    /// </summary>
    [Theory]
    [InlineData(17763, true, Architecture.X64, SystemSupport.Supported)]
    [InlineData(17762, true, Architecture.X64, SystemSupport.Unsupported)]
    [InlineData(22000, false, Architecture.X64, SystemSupport.Supported)]
    [InlineData(21999, false, Architecture.X64, SystemSupport.Windows10EndOfSupport)]
    [InlineData(14393, false, Architecture.X64, SystemSupport.Windows10EndOfSupport)]
    [InlineData(14392, false, Architecture.X64, SystemSupport.Unsupported)]
    [InlineData(22000, false, Architecture.Arm64, SystemSupport.Supported)]
    [InlineData(26100, true, Architecture.Arm64, SystemSupport.Supported)]
    [InlineData(21999, false, Architecture.Arm64, SystemSupport.Unsupported)]
    [InlineData(19045, false, Architecture.X86, SystemSupport.Unsupported)]
    [InlineData(26100, false, Architecture.Arm, SystemSupport.Unsupported)]
    public void EvaluateChecksArchitectureThenBuild(int build, bool server, Architecture architecture, SystemSupport expected)
        => Assert.Equal(expected, SystemRequirements.Evaluate(build, server, architecture));

    // Each letter is one other installer: w = with a window, n = no window, o = other session, no window.
    [Theory]
    [InlineData("", false, InstanceDecision.Wait)]
    [InlineData("", true, InstanceDecision.Wait)]
    [InlineData("n", false, InstanceDecision.Wait)]
    [InlineData("nn", true, InstanceDecision.Stale)]
    [InlineData("w", false, InstanceDecision.Activate)]
    [InlineData("nw", true, InstanceDecision.Activate)]
    [InlineData("o", false, InstanceDecision.OtherUser)]
    [InlineData("wo", true, InstanceDecision.OtherUser)]
    public void DecideAboutOtherInstallers(string others, bool waited, InstanceDecision expected)
    {
        // Each fake installer gets a distinct id from 100. Only 'w' gets a window handle (the
        // value 1), and only 'o' sets OtherSession.
        var processes = others.Select((kind, i) => new InstallerProcess(
            100 + i, kind == 'w' ? [new IntPtr(1)] : [], OtherSession: kind == 'o')).ToList();

        // An installer in another session wins and gives OtherUser, then any window gives
        // Activate. Windowless installers become Stale only after the caller has waited, and with
        // none running the answer is Wait.
        Assert.Equal(expected, InstallerInstances.Decide(processes, waited));
    }
}
