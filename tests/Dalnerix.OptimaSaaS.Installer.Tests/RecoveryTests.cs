/*
 * Checks what happens at startup after an update stopped midway. InterruptedUpdate.Recover loads a
 * journal through an IUpdateJournalStore, kept in memory here, and either reports nothing, clears
 * it, refuses while the app runs, or restores each backup over its folder and then passes the
 * journal to a system-restore callback, deleting the journal only when that callback succeeds.
 * UpdateJournal and WsusBypassState must read back exactly what Serialize wrote and parse damaged
 * text as null. InterruptedSelfUpdate.Recover covers a missing program folder whose renamed backup
 * beside it must be moved back.
 */
using Dalnerix.OptimaSaaS.Installer;
using Microsoft.Win32;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public sealed class InterruptedUpdateRecoveryTests : IDisposable
{
    /// <summary>Keeps the journal text in memory, as the registry store keeps it in one value.</summary>
    private sealed class MemoryJournalStore(string? text = null) : IUpdateJournalStore
    {
        public string? Text { get; private set; } = text;
        public bool FailLoad { get; init; }

        /// <summary>
        /// FailLoad makes Load throw as an unreadable store would, and Delete sets Text to null so
        /// tests can check the journal is gone.
        /// </summary>
        public string? Load() => FailLoad ? throw new IOException("registry unreadable") : Text;
        public void Save(string text) => Text = text;
        public void Delete() => Text = null;
    }

    private readonly string _root = Path.Combine(Path.GetTempPath(), "recovery-" + Guid.NewGuid().ToString("N"));
    private readonly string _app;
    private readonly string _backup;
    /// <summary>
    /// Every journal handed to the system-restore step is added here; tests check it stays empty or
    /// holds one entry.
    /// </summary>
    private readonly List<UpdateJournal> _restoredSystems = [];

    public InterruptedUpdateRecoveryTests()
    {
        _app = Path.Combine(_root, "App");
        _backup = _app + ".old";
        // The program folder has a changed and an added file, and the backup has the old shared
        // file plus a nested file the update removed, so a correct restore must replace, delete
        // and bring back.
        Write(_app, "shared.dll", "new");
        Write(_app, "added.dll", "new");
        // Built by hand: FolderBackup.Create copies ACLs, which Linux does not support.
        Write(_backup, "shared.dll", "old");
        Write(_backup, Path.Combine("sub", "removed.dll"), "old");
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private static void Write(string folder, string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Lists every file below the folder as relative path=content, sorted, so whole trees compare
    /// in one assertion.
    /// </summary>
    private static string[] Tree(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(folder, f) + "=" + File.ReadAllText(f)).Order().ToArray();

    /// <summary>
    /// The Drivers backup never exists, so every test also covers a journal entry whose backup is
    /// gone; 5.1.0 is the previous version read back after a restore.
    /// </summary>
    private UpdateJournal Journal(bool completed = false) => new(
        [new JournalBackup(_app, _backup), new JournalBackup(Path.Combine(_root, "Drivers"), Path.Combine(_root, "Drivers.old"))],
        [], Path.Combine(_root, "Drivers"), null, true, false, "5.1.0", completed);

    /// <summary>
    /// The running probe answers appRunning, false by default, and restored journals go to the
    /// list.
    /// </summary>
    private RecoveryResult Recover(MemoryJournalStore store, bool appRunning = false)
        => InterruptedUpdate.Recover(store, _restoredSystems.Add, () => appRunning);

    [Fact]
    public void NoJournalOrAnUnreadableStoreIsNone()
    {
        // An empty store and a store whose Load throws both give None, with no files touched.
        Assert.Equal(RecoveryOutcome.None, Recover(new MemoryJournalStore()).Outcome);
        var failing = new MemoryJournalStore(Journal().Serialize()) { FailLoad = true };
        Assert.Equal(RecoveryOutcome.None, Recover(failing).Outcome);
        Assert.Empty(_restoredSystems);
        Assert.Equal(["added.dll=new", "shared.dll=new"], Tree(_app));
    }

    [Fact]
    public void UnreadableJournalIsClearedWithoutChanges()
    {
        var store = new MemoryJournalStore("{\"Backups\":[{\"Directory\":");

        // Text that does not parse is deleted from the store, but the program files and the backup
        // folder stay as they are.
        var result = Recover(store);

        Assert.Equal(RecoveryOutcome.Cleared, result.Outcome);
        Assert.Null(result.Journal);
        Assert.Null(store.Text);
        Assert.Equal(["added.dll=new", "shared.dll=new"], Tree(_app));
        Assert.True(Directory.Exists(_backup));
    }

    [Fact]
    public void CompletedJournalDiscardsTheBackups()
    {
        var store = new MemoryJournalStore(Journal(completed: true).Serialize());

        // A completed journal deletes the backup folder and the journal, keeps the new files and
        // runs no system step.
        var result = Recover(store);

        Assert.Equal(RecoveryOutcome.Cleared, result.Outcome);
        Assert.Null(store.Text);
        Assert.False(Directory.Exists(_backup));
        Assert.Equal(["added.dll=new", "shared.dll=new"], Tree(_app));
        Assert.Empty(_restoredSystems);
    }

    [Fact]
    public void JournalWithoutAnyBackupLeftIsCleared()
    {
        Directory.Delete(_backup, true);
        var store = new MemoryJournalStore(Journal().Serialize());

        // With no backup folder left there is nothing to restore, so the journal is cleared even
        // while the app runs.
        var result = Recover(store, appRunning: true);

        Assert.Equal(RecoveryOutcome.Cleared, result.Outcome);
        Assert.Null(store.Text);
        Assert.Empty(_restoredSystems);
    }

    [Fact]
    public void RunningAppBlocksTheRestoreAndKeepsTheJournal()
    {
        var text = Journal().Serialize();
        var store = new MemoryJournalStore(text);

        // A running app with a backup present gives Blocked, leaving the journal text, files and
        // backup unchanged for a later attempt.
        var result = Recover(store, appRunning: true);

        Assert.Equal(RecoveryOutcome.Blocked, result.Outcome);
        Assert.Equal(text, store.Text);
        Assert.Equal(["added.dll=new", "shared.dll=new"], Tree(_app));
        Assert.True(Directory.Exists(_backup));
        Assert.Empty(_restoredSystems);
    }

    [Fact]
    public void InterruptedUpdateIsRolledBackFromItsBackup()
    {
        var store = new MemoryJournalStore(Journal().Serialize());

        // The program tree becomes exactly the backup: added.dll goes, removed.dll returns and
        // shared.dll is old again. The backup folder is gone, the missing Drivers backup causes no
        // error, the journal is deleted and the system step gets it once.
        var result = Recover(store);

        Assert.Equal(RecoveryOutcome.Restored, result.Outcome);
        Assert.Equal("5.1.0", result.Journal!.PreviousVersion);
        Assert.Equal(["shared.dll=old", Path.Combine("sub", "removed.dll") + "=old"], Tree(_app));
        Assert.False(Directory.Exists(_backup));
        Assert.Null(store.Text);
        Assert.Equal(_app, Assert.Single(_restoredSystems).Backups[0].Directory);
    }

    [Fact]
    public void FailedSystemStepKeepsTheJournalAndTheRetrySkipsTheFiles()
    {
        var store = new MemoryJournalStore(Journal().Serialize());
        var error = new InvalidOperationException("regsvr32 failed");

        // When the system step throws, the outcome carries that same exception and the stored
        // journal, now marked FilesRestored, stays after the files were already restored.
        var failed = InterruptedUpdate.Recover(store, _ => throw error, () => false);

        Assert.Equal(RecoveryOutcome.Failed, failed.Outcome);
        Assert.Same(error, failed.Error);
        Assert.True(UpdateJournal.Parse(store.Text)!.FilesRestored);
        Assert.Equal(["shared.dll=old", Path.Combine("sub", "removed.dll") + "=old"], Tree(_app));

        // A backup folder showing up again must not be copied over the already restored files.
        Write(_app, "user.cfg", "kept");
        Write(_backup, "shared.dll", "stale");
        // The retry sees FilesRestored and copies nothing, so user.cfg survives, shared.dll stays
        // old and the stale backup is left in place; the list holds one journal because the failed
        // call used its own delegate.
        var retried = Recover(store);

        Assert.Equal(RecoveryOutcome.Restored, retried.Outcome);
        Assert.Single(_restoredSystems);
        Assert.Contains("user.cfg=kept", Tree(_app));
        Assert.Contains("shared.dll=old", Tree(_app));
        Assert.True(Directory.Exists(_backup));
        Assert.Null(store.Text);
    }
}

public class UpdateJournalParseTests
{
    private static UpdateJournal Journal(RegistrySnapshotData? legacy) => new(
        [new JournalBackup("/opt/App", "/opt/App.old"), new JournalBackup("/opt/Drivers", "/opt/Drivers.old")],
        [new RegisteredLibrary("/opt/Drivers/a.dll", true, false), new RegisteredLibrary("/opt/Drivers/b.dll", false, true)],
        "/opt/Drivers", legacy, true, false, "5.1.0.12", FilesRestored: true);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ParseReadsWhatSerializeWrote(bool withLegacyEntry)
    {
        var legacy = withLegacyEntry ? new RegistrySnapshotData(RegistryHive.LocalMachine,
            [new RegistrySnapshotKey(RegistryView.Registry32, @"Software\Uninstall\Dalnerix", [
                new RegistrySnapshotValue("DisplayVersion", RegistryValueKind.String, ["5.1.0.12"]),
                new RegistrySnapshotValue("Paths", RegistryValueKind.MultiString, ["a", "b"])])]) : null;
        var text = Journal(legacy).Serialize();

        var parsed = UpdateJournal.Parse(text);

        Assert.NotNull(parsed);
        // Serializing the parsed journal gives the same text, so Parse keeps every field,
        // including the optional legacy registry snapshot.
        Assert.Equal(text, parsed.Serialize());
        Assert.Equal("/opt/App.old", parsed.Backups[0].Backup);
        Assert.True(parsed.Registrations[1].Is32Bit);
        Assert.True(parsed.FilesRestored);
        Assert.Equal(withLegacyEntry, parsed.LegacyEntry != null);
        if (withLegacyEntry)
        {
            // Enums are stored by name so a reordered enum keeps old journals readable.
            Assert.Contains("\"Registry32\"", text);
            Assert.Equal(["a", "b"], parsed.LegacyEntry!.Keys[0].Values[1].Data);
        }
    }

    /// <summary>
    /// Only Backups, Registrations and Drivers are required; a missing PreviousVersion reads as an
    /// empty string.
    /// </summary>
    [Fact]
    public void MissingPreviousVersionBecomesEmpty()
        => Assert.Equal("", UpdateJournal.Parse("""{"Backups":[],"Registrations":[],"Drivers":"/d"}""")!.PreviousVersion);

    /// <summary>
    /// Parse gives null for no text, JSON null, truncation, a missing required array or path, a
    /// null or incomplete entry, a wrong JSON type, a non-boolean Completed and an enum name that
    /// does not exist.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("null")]
    [InlineData("""{"Backups":[{"Directory":"/a","Backup":"/a.old"}],"Registrations":[""")]
    [InlineData("""{"Registrations":[],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":[],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":[],"Registrations":[]}""")]
    [InlineData("""{"Backups":[null],"Registrations":[],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":[{"Directory":"/a"}],"Registrations":[],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":[],"Registrations":[null],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":[],"Registrations":[{"Managed":true}],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":"/a","Registrations":[],"Drivers":"/d"}""")]
    [InlineData("""{"Backups":[],"Registrations":[],"Drivers":5}""")]
    [InlineData("""{"Backups":[],"Registrations":[],"Drivers":"/d","Completed":"yes"}""")]
    [InlineData("""{"Backups":[],"Registrations":[],"Drivers":"/d","LegacyEntry":{"Hive":"NoSuchHive","Keys":[]}}""")]
    public void DamagedJournalIsNull(string? text) => Assert.Null(UpdateJournal.Parse(text));
}

public sealed class InterruptedSelfUpdateRecoveryTests : IDisposable
{
    private const string Hex = "0123456789abcdef0123456789ABCDEF";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "selfupdate-" + Guid.NewGuid().ToString("N"));
    private readonly string _app;
    /// <summary>
    /// Counts calls to the running probe, so tests show it is asked only when a backup is found.
    /// </summary>
    private int _appRunningAsked;

    public InterruptedSelfUpdateRecoveryTests()
    {
        _app = Path.Combine(_root, "App");
        Directory.CreateDirectory(_root);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Makes a folder named the program path plus the suffix, with version.txt holding the suffix
    /// so a moved folder shows which one it was; the write time can be set.
    /// </summary>
    private string Sibling(string suffix, DateTime? written = null)
    {
        var path = _app + suffix;
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "version.txt"), suffix);
        if (written is { } time) Directory.SetLastWriteTimeUtc(path, time);
        return path;
    }

    private bool AppRunning(bool running)
    {
        _appRunningAsked++;
        return running;
    }

    /// <summary>
    /// Names that must not match: a .new ending, no .old ending, too few or too many hex digits, a
    /// plain .old and the different base name App2. None is moved and the probe is never asked.
    /// </summary>
    [Theory]
    [InlineData(".update-" + Hex + ".new")]
    [InlineData(".update-" + Hex)]
    [InlineData(".update-0123.old")]
    [InlineData(".update-" + Hex + "0.old")]
    [InlineData(".old")]
    [InlineData("2.update-" + Hex + ".old")]
    public void NothingIsRecoveredWithoutAnOldUpdateFolder(string suffix)
    {
        var sibling = Sibling(suffix);

        var result = InterruptedSelfUpdate.Recover(_app, () => AppRunning(true));

        Assert.Equal(RecoveryOutcome.None, result.Outcome);
        Assert.False(Directory.Exists(_app));
        Assert.True(Directory.Exists(sibling));
        Assert.Equal(0, _appRunningAsked);
    }

    [Fact]
    public void PresentProgramFolderOrEmptyLocationIsNone()
    {
        var backup = Sibling(".update-" + Hex + ".old");
        // An empty location gives None, and so does an existing program folder, which leaves the
        // backup where it is.
        Assert.Equal(RecoveryOutcome.None, InterruptedSelfUpdate.Recover("").Outcome);

        Directory.CreateDirectory(_app);
        Assert.Equal(RecoveryOutcome.None, InterruptedSelfUpdate.Recover(_app, () => AppRunning(true)).Outcome);
        Assert.True(Directory.Exists(backup));
        Assert.Equal(0, _appRunningAsked);
    }

    [Fact]
    public void NewestOldFolderIsMovedBack()
    {
        // Two candidates one day apart; the one with the later write time is moved back.
        Sibling(".update-" + new string('1', 32) + ".old", DateTime.UtcNow.AddDays(-2));
        var newest = Sibling(".update-" + Hex + ".old", DateTime.UtcNow.AddDays(-1));

        var result = InterruptedSelfUpdate.Recover(_app + Path.DirectorySeparatorChar, () => AppRunning(false));

        Assert.Equal(RecoveryOutcome.Restored, result.Outcome);
        Assert.Equal(newest, result.Backup);
        Assert.False(Directory.Exists(newest));
        Assert.Equal(".update-" + Hex + ".old", File.ReadAllText(Path.Combine(_app, "version.txt")));
        Assert.Equal(1, _appRunningAsked);
    }

    [Fact]
    public void RunningAppBlocksTheMove()
    {
        var backup = Sibling(".update-" + Hex + ".old");

        // A running app gives Blocked with the found backup named, and nothing is moved.
        var result = InterruptedSelfUpdate.Recover(_app, () => AppRunning(true));

        Assert.Equal(RecoveryOutcome.Blocked, result.Outcome);
        Assert.Equal(backup, result.Backup);
        Assert.False(Directory.Exists(_app));
        Assert.True(Directory.Exists(backup));
    }

    [Fact]
    public void FailedMoveIsReportedAndKeepsTheBackup()
    {
        var backup = Sibling(".update-" + Hex + ".old");
        var error = new UnauthorizedAccessException("denied");

        // The third argument does the folder move; when it throws, the outcome is Failed with that
        // exception and the backup stays.
        var result = InterruptedSelfUpdate.Recover(_app, () => false, (_, _) => throw error);

        Assert.Equal(RecoveryOutcome.Failed, result.Outcome);
        Assert.Equal(backup, result.Backup);
        Assert.Same(error, result.Error);
        Assert.True(Directory.Exists(backup));
    }
}

/// <summary>
/// Round-trips the saved Windows Update policy state and checks that Parse refuses values that
/// cannot become registry data again.
/// </summary>
public class WsusBypassStateParseTests
{
    private const string RepairSource = """{"Name":"RepairContentServerSource","Kind":"DWord","Data":["2"]}""";

    /// <summary>
    /// Builds state JSON with one value under one policy key and the given RepairSource; the $$ raw
    /// string keeps single braces literal while double braces insert the arguments.
    /// </summary>
    private static string State(string value, string repairSource) =>
        $$"""{"Policies":{"Hive":"LocalMachine","Keys":[{"View":"Registry64","SubKey":"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate","Values":[{{value}}]}]},"RepairSource":{{repairSource}}}""";

    [Fact]
    public void ParseReadsWhatSerializeWrote()
    {
        // String, QWord, Binary and DWord values, all held as text, plus a key with no values.
        var state = new WsusBypassState(new RegistrySnapshotData(RegistryHive.LocalMachine,
            [new RegistrySnapshotKey(RegistryView.Registry64, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", [
                new RegistrySnapshotValue("WUServer", RegistryValueKind.String, ["http://wsus:8530"]),
                new RegistrySnapshotValue("Flags", RegistryValueKind.QWord, ["-5"]),
                new RegistrySnapshotValue("Blob", RegistryValueKind.Binary, ["AQID"])]),
             new RegistrySnapshotKey(RegistryView.Registry64, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", [])]),
            new RegistrySnapshotValue(WsusBypass.RepairSourceName, RegistryValueKind.DWord, ["2"]));
        var text = state.Serialize();

        var parsed = WsusBypassState.Parse(text);

        Assert.NotNull(parsed);
        Assert.Equal(text, parsed.Serialize());
        Assert.Equal(2, RegistrySnapshot.ValueOf(parsed.RepairSource!));
    }

    /// <summary>
    /// Accepted: ExpandString, a MultiString with no items and a numeric DWord repair source.
    /// Refused: DWord text that is not a number or exceeds 32 bits (4294967296 is 2^32), String
    /// without data, bad base64, an unknown kind, a missing name or Data, a null value, and a
    /// repair source without usable data.
    /// </summary>
    [Theory]
    [InlineData("""{"Name":"WUServer","Kind":"ExpandString","Data":["%SystemRoot%"]}""", "null", true)]
    [InlineData("""{"Name":"Paths","Kind":"MultiString","Data":[]}""", RepairSource, true)]
    [InlineData("""{"Name":"AUOptions","Kind":"DWord","Data":["abc"]}""", "null", false)]
    [InlineData("""{"Name":"AUOptions","Kind":"DWord","Data":["4294967296"]}""", "null", false)]
    [InlineData("""{"Name":"WUServer","Kind":"String","Data":[]}""", "null", false)]
    [InlineData("""{"Name":"Blob","Kind":"Binary","Data":["not base64!"]}""", "null", false)]
    [InlineData("""{"Name":"WUServer","Kind":"NoSuchKind","Data":["x"]}""", "null", false)]
    [InlineData("""{"Kind":"String","Data":["x"]}""", "null", false)]
    [InlineData("""{"Name":"WUServer","Kind":"String"}""", "null", false)]
    [InlineData("null", "null", false)]
    [InlineData("""{"Name":"WUServer","Kind":"String","Data":["x"]}""", """{"Name":"RepairContentServerSource","Kind":"DWord"}""", false)]
    [InlineData("""{"Name":"WUServer","Kind":"String","Data":["x"]}""", """{"Name":"RepairContentServerSource","Kind":"DWord","Data":["two"]}""", false)]
    public void ValuesMustRebuildIntoRegistryData(string value, string repairSource, bool accepted)
        => Assert.Equal(accepted, WsusBypassState.Parse(State(value, repairSource)) != null);

    /// <summary>
    /// Structure damage: empty or null text, truncation, no Policies even with a null RepairSource,
    /// Keys missing or holding null, a key without SubKey or Values, an unknown hive, and Policies
    /// as an array.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("null")]
    [InlineData("""{"Policies":{"Hive":"LocalMachine","Keys":[{"View":"Registry64","SubKey":"SOFTWARE""")]
    [InlineData("""{"RepairSource":null}""")]
    [InlineData("""{"Policies":{"Hive":"LocalMachine"}}""")]
    [InlineData("""{"Policies":{"Hive":"LocalMachine","Keys":[null]}}""")]
    [InlineData("""{"Policies":{"Hive":"LocalMachine","Keys":[{"View":"Registry64","Values":[]}]}}""")]
    [InlineData("""{"Policies":{"Hive":"LocalMachine","Keys":[{"View":"Registry64","SubKey":"S"}]}}""")]
    [InlineData("""{"Policies":{"Hive":"NoSuchHive","Keys":[]}}""")]
    [InlineData("""{"Policies":[]}""")]
    public void DamagedStructureIsNull(string text) => Assert.Null(WsusBypassState.Parse(text));
}
