/*
 * Checks the move from a 5.1 installation: turning uninstall command strings into a file and
 * silent arguments, copying values from the legacy XML configuration into the user section of
 * appsettings under per-key rules, reading the interface language from that configuration, and
 * copying old drivers without overwriting new ones. Each instance writes the payload's appsettings
 * into its own temp folder, so Migrate and LanguageIn run against the shipped defaults.
 */
using System.Text.Json.Nodes;
using Dalnerix.OptimaSaaS.Core;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class LegacyUpdateTests : IDisposable
{
    /// <summary>
    /// A braced product code, attached straight after /I or /X as these command strings write it.
    /// </summary>
    private const string Guid51 = "{6C2F1E2A-8B1D-4C7E-9F3A-0D5B2E7C1A94}";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "legacy-" + Guid.NewGuid().ToString("N"));

    public LegacyUpdateTests()
    {
        // The payload is read before the folder is made, so if reading throws nothing is left
        // behind; Dispose is not called when the constructor fails.
        var settings = Payload.Settings();
        Directory.CreateDirectory(_root);
        File.WriteAllText(Settings, settings);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private string Settings => Path.Combine(_root, ProgramSettingsFile.Name);

    private JsonObject Root() => ProgramSettingsFile.Parse(File.ReadAllText(Settings))!;

    private JsonObject User() => (JsonObject)Root()[ProgramSettingsFile.UserSection]!;

    /// <summary>
    /// Passing an unclosed element through this wrapper gives invalid XML for the negative cases.
    /// </summary>
    private static string Config(string elements) => $"<?xml version=\"1.0\" encoding=\"utf-8\"?><Configuration>{elements}</Configuration>";

    /// <summary>
    /// Known starting values let a test tell a kept value from a replaced one.
    /// </summary>
    private void Preset(Action<JsonObject> change)
    {
        var root = Root();
        change((JsonObject)root[ProgramSettingsFile.UserSection]!);
        File.WriteAllText(Settings, root.ToJsonString());
    }

    /// <summary>
    /// The file is the quoted part, else the text up to .exe, else up to the first space; an
    /// unclosed quote makes the whole rest the file. /s is appended unless an argument is already
    /// /s in any case, and /SILENT does not count.
    /// </summary>
    [Theory]
    [InlineData(@"""C:\Program Files (x86)\Optima 5.1\unins000.exe"" /SILENT", @"C:\Program Files (x86)\Optima 5.1\unins000.exe", "/SILENT /s")]
    [InlineData(@"C:\Program Files (x86)\Optima 5.1\uninstall.exe /log", @"C:\Program Files (x86)\Optima 5.1\uninstall.exe", "/log /s")]
    [InlineData(@"C:\Optima\uninstall /log", @"C:\Optima\uninstall", "/log /s")]
    [InlineData(@"  ""C:\Optima 5.1\uninst.exe""  ", @"C:\Optima 5.1\uninst.exe", "/s")]
    [InlineData(@"""C:\Optima 5.1\uninst.exe"" /S /log", @"C:\Optima 5.1\uninst.exe", "/S /log")]
    [InlineData(@"""C:\Optima 5.1\uninst.exe /log", @"C:\Optima 5.1\uninst.exe /log", "/s")]
    public void UninstallCommandOfA51UninstallerRunsSilently(string text, string file, string arguments) =>
        Assert.Equal(new UninstallCommand(file, arguments), UninstallCommand.Parse(text));

    /// <summary>
    /// MsiExec.exe or msiexec in any case becomes SystemTools.Msiexec while a full path is kept,
    /// and /I or /i becomes /X followed by /qn /norestart.
    /// </summary>
    [Theory]
    [InlineData("MsiExec.exe /I" + Guid51, false)]
    [InlineData("msiexec /i" + Guid51, false)]
    [InlineData("{full} /I" + Guid51, true)]
    public void UninstallCommandOfWindowsInstallerRemovesQuietly(string text, bool fullPath)
    {
        // Windows paths are not fully qualified on Linux, so the full path is the running system's.
        var full = OperatingSystem.IsWindows() ? @"C:\Windows\System32\MsiExec.exe" : "/windows/system32/MsiExec.exe";

        var command = UninstallCommand.Parse(text.Replace("{full}", full));

        Assert.Equal(new UninstallCommand(fullPath ? full : SystemTools.Msiexec, $"/X{Guid51} /qn /norestart"), command);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public void UninstallCommandOfAnEmptyEntryIsNone(string text) => Assert.Null(UninstallCommand.Parse(text));

    [Fact]
    public void MigrateCopiesConfigValuesAndMarksTheFile()
    {
        // Migrate returns the changed keys in the order shown, ending with Migrated51. The company
        // code is trimmed, False becomes false, ProxyPort stays a string, and RDSizeSelectedOption
        // 2 wins over RemoteDesktopSizeSelectedOption 1.
        var changed = LegacySettings.Migrate(Settings, Config("""
            <CompanyCode> FIRMA1 </CompanyCode><Login>jan</Login>
            <RDSizeSelectedOption>2</RDSizeSelectedOption><RemoteDesktopSizeSelectedOption>1</RemoteDesktopSizeSelectedOption>
            <RemoteDesktopWidth>1920</RemoteDesktopWidth><RemoteDesktopHeight>1080</RemoteDesktopHeight><KeyboardMode>2</KeyboardMode>
            <SmartSizing>False</SmartSizing><FontSmoothing>true</FontSmoothing><UseProxy>true</UseProxy>
            <ProxyAddress>proxy.local</ProxyAddress><ProxyPort>8080</ProxyPort><ProxyUser></ProxyUser><Language>LANG_EN</Language>
            """));

        // FontSmoothing and ProxyUser already hold these values, so they are not changes.
        Assert.Equal(["LastCompanyCode", "LastLogin", "RemoteSizeOption", "RemoteWidth", "RemoteHeight", "KeyboardHookMode",
            "SmartSizing", "UseProxy", "ProxyAddress", "ProxyPort", "Language", "Migrated51"], changed);
        var user = User();
        // DeepClone is needed because a node owned by the user object cannot be added to a second
        // array; a missing key shows as null. The last item shows UserAppUrl at the 6.0 address.
        Assert.Equal("""["FIRMA1","jan",2,1920,1080,2,false,true,true,"proxy.local","8080",null,"LANG_EN",true,"https://ws.service-host.example/WebServices/UserAppv60"]""",
            new JsonArray(new[] { "LastCompanyCode", "LastLogin", "RemoteSizeOption", "RemoteWidth", "RemoteHeight", "KeyboardHookMode", "SmartSizing",
                "FontSmoothing", "UseProxy", "ProxyAddress", "ProxyPort", "ProxyUser", "Language", "Migrated51", "UserAppUrl" }
                .Select(key => user[key]?.DeepClone()).ToArray()).ToJsonString());
        Assert.True(ProgramSettingsFile.IsMigrated51(Root()));
        Assert.Equal(true, (bool?)Root()["Installer"]?["Service60Checked"]);
    }

    /// <summary>
    /// An out-of-range RDSizeSelectedOption keeps the earlier 1, width 0 gives 1280, KeyboardMode 3
    /// gives 0, only true or false count for UseProxy, a blank address clears it, an address
    /// without a port keeps the old port, an unsupported language gives LANG_PL, case is normalised
    /// and a blank company code is kept.
    /// </summary>
    [Theory]
    [InlineData("<RemoteDesktopSizeSelectedOption>3</RemoteDesktopSizeSelectedOption>", "RemoteSizeOption", "3")]
    [InlineData("<RDSizeSelectedOption>4</RDSizeSelectedOption>", "RemoteSizeOption", "1")]
    [InlineData("<RDSizeSelectedOption>-1</RDSizeSelectedOption>", "RemoteSizeOption", "1")]
    [InlineData("<RemoteDesktopWidth>0</RemoteDesktopWidth>", "RemoteWidth", "1280")]
    [InlineData("<KeyboardMode>3</KeyboardMode>", "KeyboardHookMode", "0")]
    [InlineData("<UseProxy>yes</UseProxy>", "UseProxy", "false")]
    [InlineData("<ProxyAddress> </ProxyAddress>", "ProxyAddress", "null")]
    [InlineData("<ProxyAddress>p</ProxyAddress>", "ProxyPort", "\"3128\"")]
    [InlineData("<Language>LANG_DE</Language>", "Language", "\"LANG_PL\"")]
    [InlineData("<Language>lang_en</Language>", "Language", "\"LANG_EN\"")]
    [InlineData("<CompanyCode>  </CompanyCode>", "LastCompanyCode", "\"KEPT\"")]
    public void MigrateKeepsOrClearsValuesByTheirRules(string elements, string key, string expected)
    {
        Preset(user =>
        {
            user["RemoteSizeOption"] = 1;
            user["ProxyAddress"] = "old.proxy";
            user["ProxyPort"] = "3128";
            user["Language"] = "LANG_EN";
            user["LastCompanyCode"] = "KEPT";
        });

        LegacySettings.Migrate(Settings, Config(elements));

        // ToJsonString tells a string from a number, and a missing key reads as null.
        Assert.Equal(expected, User()[key]?.ToJsonString() ?? "null");
    }

    [Fact]
    public void MigrateOfInvalidXmlStillSetsTheFlags()
    {
        // The root is never closed, so no value is read, yet Migrated51 and Service60Checked are
        // still set.
        var changed = LegacySettings.Migrate(Settings, "<Configuration><Login>jan</Login>");

        Assert.Equal(["Migrated51"], changed);
        Assert.Null(User()["LastLogin"]);
        Assert.Equal(true, (bool?)Root()["Installer"]?["Service60Checked"]);
    }

    [Fact]
    public void MigrateWithoutAppsettingsDoesNothing()
    {
        File.Delete(Settings);

        // Without appsettings, Migrate returns null and does not create the file.
        Assert.Null(LegacySettings.Migrate(Settings, Config("<Login>jan</Login>")));
        Assert.False(File.Exists(Settings));
    }

    /// <summary>
    /// LanguageIn trims and ignores case but, unlike Migrate, gives null for an unsupported
    /// language; a missing element, broken XML or missing file also give null.
    /// </summary>
    [Theory]
    [InlineData("<Language> lang_en </Language>", UiLanguage.English)]
    [InlineData("<Language>LANG_PL</Language>", UiLanguage.Polish)]
    [InlineData("<Language>LANG_DE</Language>", null)]
    [InlineData("<Login>jan</Login>", null)]
    [InlineData("<Language>LANG_EN</Language", null)]
    [InlineData(null, null)]
    public void LanguageInReadsConfigXmlBesideTheSettings(string? elements, UiLanguage? expected)
    {
        if (elements is not null) File.WriteAllText(Path.Combine(_root, ProgramSettingsFile.LegacyConfigFile), Config(elements));

        Assert.Equal(expected, LegacySettings.LanguageIn(_root));
    }

    [Fact]
    public void DriversOf51AreCopiedWithoutOverwritingTheNewOnes()
    {
        var backupDrivers = Path.Combine(_root, "backup", "Drivers");
        var drivers = Path.Combine(_root, "app", "Drivers");
        foreach (var (file, text) in new[] { ("Fiscal.dll", "5.1"), (Path.Combine("Printers", "Posnet", "posnet.dll"), "5.1 posnet"), ("Scale.dll", "5.1 scale") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backupDrivers, file))!);
            File.WriteAllText(Path.Combine(backupDrivers, file), text);
        }
        Directory.CreateDirectory(drivers);
        File.WriteAllText(Path.Combine(drivers, "Fiscal.dll"), "6.0");

        // With overwrite false the existing 6.0 Fiscal.dll stays while the nested posnet.dll and
        // Scale.dll are added; the count of three shows Files walks subfolders.
        FolderTree.Copy(backupDrivers, drivers, overwrite: false);

        Assert.Equal("6.0", File.ReadAllText(Path.Combine(drivers, "Fiscal.dll")));
        Assert.Equal("5.1 posnet", File.ReadAllText(Path.Combine(drivers, "Printers", "Posnet", "posnet.dll")));
        Assert.Equal("5.1 scale", File.ReadAllText(Path.Combine(drivers, "Scale.dll")));
        Assert.Equal(3, FileLocks.Files(drivers).Count());
    }
}
