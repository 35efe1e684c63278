/*
 * Exercises the uninstall helpers against a real temporary folder tree and against driver
 * registration strings. The constructor creates a unique folder under the system temp path for
 * each test instance, and Dispose removes it recursively, so cases never see each other's files.
 * DeleteAllExcept is checked for deleted file and byte counts, the kept list, progress callbacks,
 * excluded paths, links and a missing folder. FromServer is checked for which server and codebase
 * values map to a library under the Drivers folder.
 */
namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class UninstallStepsTests : IDisposable
{
    /// <summary>
    /// This folder is never created on disk; the registration tests only compare path strings
    /// against it.
    /// </summary>
    private const string Drivers = "/opt/app/Drivers";

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every test instance gets its own
    /// folder name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "uninstall-" + Guid.NewGuid().ToString("N"));

    public UninstallStepsTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    private string App => Path.Combine(_root, "app");

    private string Outside => Path.Combine(_root, "outside");

    /// <summary>The program folder: 43 files in subfolders, one read-only, and links to a file and a folder outside it.</summary>
    private long BuildProgramFolder()
    {
        long bytes = 0;
        // Files with even i go in the program folder's root and odd ones go in Lib/Sub0 to Sub2 by
        // i % 3. File i holds i + 1 characters, so the total is 1 + 2 + … + 43 = 946 bytes.
        for (var i = 0; i < 43; i++)
        {
            var file = Path.Combine(App, i % 2 == 0 ? "" : Path.Combine("Lib", $"Sub{i % 3}"), $"file{i}.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, new string('x', i + 1));
            bytes += i + 1;
        }
        // The tree gets one read-only file, and the later assert that no files remain means
        // deletion must still remove it.
        File.SetAttributes(Path.Combine(App, "file0.dll"), FileAttributes.ReadOnly);
        Directory.CreateDirectory(Outside);
        File.WriteAllText(Path.Combine(Outside, "data.txt"), "outside");
        // One file link inside Lib and one folder link, Shared, both point outside, so the test
        // can prove that removing them leaves data.txt intact.
        File.CreateSymbolicLink(Path.Combine(App, "Lib", "data-link.txt"), Path.Combine(Outside, "data.txt"));
        Directory.CreateSymbolicLink(Path.Combine(App, "Shared"), Outside);
        return bytes;
    }

    [Fact]
    public void ProgramFolderIsEmptiedWithoutTouchingLinkTargets()
    {
        var bytes = BuildProgramFolder();
        var progress = new List<string>();

        var (deleted, deletedBytes, kept) = FolderTree.DeleteAllExcept(App, [], (number, count) => progress.Add($"{number}/{count}"));

        // 43 files and 2 links: the links are removed but counted neither as files nor as bytes.
        Assert.Equal((43, bytes), (deleted, deletedBytes));
        Assert.Empty(kept);
        // Progress counts all 45 entries and is expected at entries 1, 21 and 41 and at the last
        // one.
        Assert.Equal(["1/45", "21/45", "41/45", "45/45"], progress);
        // Only real directories may remain, possibly empty; any file or link left behind fails the
        // test.
        Assert.Empty(Directory.EnumerateFileSystemEntries(App, "*", SearchOption.AllDirectories).Where(e => !Directory.Exists(e) || FileLocks.IsLink(e)));
        Assert.False(Path.Exists(Path.Combine(App, "Shared")));
        Assert.Equal("outside", File.ReadAllText(Path.Combine(Outside, "data.txt")));
    }

    [Fact]
    public void KeptInstallerStaysAndIsNotReportedAsLeftOver()
    {
        var setup = Path.Combine(App, "setup.exe");
        Directory.CreateDirectory(App);
        File.WriteAllText(setup, "setup");
        File.WriteAllText(Path.Combine(App, "App.exe"), "app");

        var (deleted, bytes, kept) = FolderTree.DeleteAllExcept(App, [setup]);

        // Only App.exe, 3 bytes, is deleted. kept stays empty even though setup.exe is still on
        // disk.
        Assert.Equal((1, 3L), (deleted, bytes));
        Assert.Empty(kept);
        Assert.Equal([setup], Directory.GetFiles(App));
    }

    [Fact]
    public void MissingFolderGivesZeros()
    {
        var calls = 0;

        var (deleted, bytes, kept) = FolderTree.DeleteAllExcept(Path.Combine(_root, "missing"), [], (_, _) => calls++);

        // A missing folder gives zero counts, an empty kept list and no progress calls, with no
        // exception.
        Assert.Equal((0, 0L, 0, 0), (deleted, bytes, kept.Count, calls));
    }

    /// <summary>
    /// The server path is unquoted, trimmed and cut at a NUL, and must lie strictly inside Drivers;
    /// a server with arguments is rejected. A file URI codebase takes over and marks the library
    /// managed, even when the server lies outside. A codebase outside Drivers gives null, and one
    /// that is not a URI is ignored.
    /// </summary>
    [Theory]
    [InlineData("\"/opt/app/Drivers/fiscal.dll\"\0garbage", "", false, "/opt/app/Drivers/fiscal.dll", false)]
    [InlineData(" /opt/app/Drivers/Posnet/posnet.dll ", "", true, "/opt/app/Drivers/Posnet/posnet.dll", false)]
    [InlineData("/opt/app/Drivers/../Other/x.dll", "", false, null, false)]
    [InlineData("/opt/app/Drivers2/x.dll", "", false, null, false)]
    [InlineData("/opt/app/Drivers", "", false, null, false)]
    [InlineData("Drivers/x.dll", "", false, null, false)]
    [InlineData("\"/opt/app/Drivers/server.exe\" /automation", "", false, null, false)]
    [InlineData("", "", false, null, false)]
    [InlineData("/usr/lib/mscoree.dll", "file:///opt/app/Drivers/Net/scale.dll\0x", true, "/opt/app/Drivers/Net/scale.dll", true)]
    [InlineData("/opt/app/Drivers/shim.dll", "file:///opt/other/scale.dll", false, null, true)]
    [InlineData("/opt/app/Drivers/native.dll", "not a uri", false, "/opt/app/Drivers/native.dll", false)]
    public void DriverRegistrationIsMatchedToTheDriversFolder(string server, string codeBase, bool is32Bit, string? path, bool managed)
    {
        var registration = DriverRegistrations.FromServer(server, codeBase, is32Bit, Drivers);

        // The 32-bit flag is passed straight through into the expected record.
        Assert.Equal(path is null ? null : new RegisteredLibrary(path, managed, is32Bit), registration);
    }
}
