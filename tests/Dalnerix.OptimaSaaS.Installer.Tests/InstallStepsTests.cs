/*
 * Exercises the install steps on throwaway folders: unpacking a zip payload with progress
 * callbacks, readying an existing program folder for overwrite, and moving user settings from a
 * backed-up appsettings file into a freshly unpacked one. Each test instance creates its own temp
 * root in the constructor and removes it recursively in Dispose. The settings tests start from the
 * appsettings inside the installer's embedded payload and call CarryOver before FixProduction51,
 * so the fix sees the carried values and the carried Installer flag.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Dalnerix.OptimaSaaS.Core;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class InstallStepsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));

    public InstallStepsTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    private string PathOf(params string[] parts) => Path.Combine([_root, .. parts]);

    private static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    private static JsonObject User(string settingsFile) =>
        (JsonObject)ProgramSettingsFile.Parse(File.ReadAllText(settingsFile))![ProgramSettingsFile.UserSection]!;

    /// <summary>
    /// Every third index sits at the archive root and the rest go two folders deep: 0 gives
    /// file0.dll, 4 gives Sub1/Deep/file4.dll and 5 gives Sub2/Deep/file5.dll. These nested folders
    /// have no entries of their own.
    /// </summary>
    private static string Entry(int i) => i % 3 == 0 ? $"file{i}.dll" : $"Sub{i % 3}/Deep/file{i}.dll";

    /// <summary>
    /// Progress is reported for the first file, every twentieth after it and the last. 45 files
    /// give 1, 21, 41 and 45, while with 21 or 1 files the last file is already a reported one and
    /// appears once.
    /// </summary>
    [Theory]
    [InlineData(1, "1/1")]
    [InlineData(21, "1/21 21/21")]
    [InlineData(45, "1/45 21/45 41/45 45/45")]
    public void ExtractPayloadUnpacksFilesAndReportsFirstEveryTwentiethAndLast(int files, string expected)
    {
        // leaveOpen keeps the memory stream usable after the archive is disposed, and disposing
        // comes first because it writes the zip's central directory.
        using var zip = new MemoryStream();
        long size = 0;
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // A folder entry; the returned count and the files on disk both equal files, so it
            // must not count or be written as a file.
            archive.CreateEntry("Empty/");
            for (var i = 0; i < files; i++)
            {
                using var writer = new StreamWriter(archive.CreateEntry(Entry(i)).Open());
                // File i holds i + 1 characters, so the expected byte total is files × (files + 1)
                // / 2, for example 1035 for 45 files.
                writer.Write(new string('x', i + 1));
                size += i + 1;
            }
        }
        zip.Position = 0;
        var work = PathOf("work");
        var reports = new List<string>();

        var (count, bytes) = InstallService.ExtractPayload(zip, work, (number, total) => reports.Add($"{number}/{total}"));

        Assert.Equal((files, size), (count, bytes));
        Assert.Equal(expected, string.Join(" ", reports));
        Assert.Equal(files, Directory.GetFiles(work, "*", SearchOption.AllDirectories).Length);
        Assert.Equal(new string('x', files), File.ReadAllText(Path.Combine(work, Entry(files - 1))));
    }

    [Fact]
    public void PrepareOverwriteReportsAFileHeldOpenAndClearsReadOnly()
    {
        foreach (var file in new[] { "App.exe", "Lib/Core.dll", "Lib/New.dll" }) Write(PathOf("work", file), "new");
        Write(PathOf("app", "App.exe"), "old");
        Write(PathOf("app", "Lib", "Core.dll"), "old");
        File.SetAttributes(PathOf("app", "App.exe"), FileAttributes.ReadOnly);

        IReadOnlyList<string> inUse;
        // FileShare.None holds Core.dll exclusively while PrepareOverwrite runs, so it must be
        // reported by its path relative to the program folder, with the platform's separator.
        using (new FileStream(PathOf("app", "Lib", "Core.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
            inUse = FileLocks.PrepareOverwrite(PathOf("work"), PathOf("app"));

        Assert.Equal([Path.Combine("Lib", "Core.dll")], inUse);
        Assert.False(File.GetAttributes(PathOf("app", "App.exe")).HasFlag(FileAttributes.ReadOnly));
        // Once the handle is closed nothing is reported, showing the lock alone put Core.dll in
        // the list; the unchanged text shows the call copies nothing.
        Assert.Empty(FileLocks.PrepareOverwrite(PathOf("work"), PathOf("app")));
        Assert.Equal("old", File.ReadAllText(PathOf("app", "App.exe")));
    }

    [Fact]
    public void PrepareOverwriteOfAMissingFolderFindsNothing()
    {
        Write(PathOf("work", "App.exe"), "new");

        Assert.Empty(FileLocks.PrepareOverwrite(PathOf("work"), PathOf("missing")));
    }

    /// <summary>
    /// The production 5.1 address matches despite case, surrounding spaces and a trailing slash,
    /// while any other address is left as it was.
    /// </summary>
    [Theory]
    [InlineData("https://ws.service-host.example/WebServices/UserAppv51", LegacySettings.Production60, true)]
    [InlineData(" HTTPS://WS.service-host.example/WebServices/UserAppv51/ ", LegacySettings.Production60, true)]
    [InlineData("https://test.service-host.example/WebServices/UserAppv51", "https://test.service-host.example/WebServices/UserAppv51", false)]
    public void UpdateCarriesSettingsOverAndMovesThe51AddressOnce(string previousUrl, string expectedUrl, bool moved)
    {
        var previous = PathOf("backup", ProgramSettingsFile.Name);
        var fresh = PathOf("app", ProgramSettingsFile.Name);
        Write(fresh, Payload.Settings());
        var old = ProgramSettingsFile.Parse(Payload.Settings())!;
        old["UserSettings"]!["UserAppUrl"] = previousUrl;
        old["UserSettings"]!["LastLogin"] = "jan";
        old["UserSettings"]!["Migrated51"] = true;
        old["Obsolete"] = new JsonObject { ["Key"] = 1 };
        Write(previous, old.ToJsonString());

        Assert.True(ProgramSettingsFile.CarryOver(previous, fresh));
        Assert.Equal(moved, LegacySettings.FixProduction51(fresh));

        var root = ProgramSettingsFile.Parse(File.ReadAllText(fresh))!;
        // The unknown top-level section is not carried across, and Service60Checked is set in
        // every case, even when no address moved.
        Assert.Null(root["Obsolete"]);
        Assert.Equal(true, (bool?)root["Installer"]?["Service60Checked"]);
        Assert.Equal(expectedUrl, (string?)User(fresh)["UserAppUrl"]);
        Assert.Equal("jan", (string?)User(fresh)["LastLogin"]);
        Assert.Equal(true, (bool?)User(fresh)["Migrated51"]);

        // Once checked, a 5.1 address the user picks again is left alone.
        var chosen = ProgramSettingsFile.Parse(File.ReadAllText(fresh))!;
        chosen["UserSettings"]!["UserAppUrl"] = LegacySettings.Production51;
        File.WriteAllText(fresh, chosen.ToJsonString());
        // With Service60Checked already set, FixProduction51 returns false and keeps the 5.1
        // address.
        Assert.False(LegacySettings.FixProduction51(fresh));
        Assert.Equal(LegacySettings.Production51, (string?)User(fresh)["UserAppUrl"]);
    }

    [Fact]
    public void CheckedFlagSurvivesTheNextUpdate()
    {
        var previous = PathOf("backup", ProgramSettingsFile.Name);
        var fresh = PathOf("app", ProgramSettingsFile.Name);
        Write(fresh, Payload.Settings());
        var old = ProgramSettingsFile.Parse(Payload.Settings())!;
        old["UserSettings"]!["UserAppUrl"] = LegacySettings.Production51;
        // The flag comes from an earlier update, so CarryOver must bring the Installer section
        // across for FixProduction51 to leave the 5.1 address alone.
        old["Installer"] = new JsonObject { ["Service60Checked"] = true };
        Write(previous, old.ToJsonString());

        ProgramSettingsFile.CarryOver(previous, fresh);
        LegacySettings.FixProduction51(fresh);

        Assert.Equal(LegacySettings.Production51, (string?)User(fresh)["UserAppUrl"]);
    }

    /// <summary>
    /// Cases: previous file missing, truncated, or an array instead of an object; fresh file broken
    /// or missing. Here "{}" stands for the payload's own settings text.
    /// </summary>
    [Theory]
    [InlineData(null, "{}")]
    [InlineData("{ \"UserSettings\": ", "{}")]
    [InlineData("[1, 2]", "{}")]
    [InlineData("{}", "{ broken")]
    [InlineData("{}", null)]
    public void CarryOverWritesNothingWhenAFileIsMissingOrUnreadable(string? previousText, string? freshText)
    {
        var previous = PathOf("backup", ProgramSettingsFile.Name);
        var fresh = PathOf("app", ProgramSettingsFile.Name);
        if (previousText is not null) Write(previous, previousText);
        var freshContent = freshText == "{}" ? Payload.Settings() : freshText;
        if (freshContent is not null) Write(fresh, freshContent);

        Assert.False(ProgramSettingsFile.CarryOver(previous, fresh));

        // The fresh file keeps its exact text, and a missing fresh file is not created.
        Assert.Equal(freshContent, File.Exists(fresh) ? File.ReadAllText(fresh) : null);
    }
}

/// <summary>The payload built into the installer (stubs/payload here).</summary>
internal static class Payload
{
    /// <summary>Its appsettings.json, as a fresh install unpacks it.</summary>
    public static string Settings()
    {
        using var zip = new ZipArchive(typeof(InstallService).Assembly.GetManifestResourceStream("payload.zip")!);
        using var reader = new StreamReader(zip.GetEntry(ProgramSettingsFile.Name)!.Open());
        return reader.ReadToEnd();
    }
}
