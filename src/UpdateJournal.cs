namespace Dalnerix.OptimaSaaS.Installer;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

/// <summary>Katalog z danymi i miejsce jego kopii zapasowej.</summary>
public sealed record JournalBackup(string Directory, string Backup);

/// <summary>
/// Dziennik aktualizacji: kopie zapasowe, rejestracje bibliotek, katalog sterowników,
/// wpis starszej wersji, skróty i poprzednia wersja. Zapisywany jako JSON przez
/// <see cref="Serialize"/> i czytany przez <see cref="Parse"/> tymi samymi opcjami.
/// </summary>
public sealed record UpdateJournal(
    IReadOnlyList<JournalBackup> Backups,
    IReadOnlyList<RegisteredLibrary> Registrations,
    string Drivers,
    RegistrySnapshotData? LegacyEntry,
    bool DesktopShortcut,
    bool StartMenuShortcut,
    string PreviousVersion,
    bool Completed = false,
    bool FilesRestored = false)
{
    public string Serialize() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// <c>null</c> dla napisu pustego, uszkodzonego JSON-a albo dziennika bez kopii,
    /// rejestracji lub katalogu sterowników.
    /// </summary>
    public static UpdateJournal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            UpdateJournal? journal = JsonSerializer.Deserialize<UpdateJournal>(text, Options);
            // Older or partial JSON may leave these lists or the string null even though the
            // record declares them non-nullable. Such a journal is rejected rather than
            // half-recovered. A missing PreviousVersion becomes "" instead.
            return journal?.Backups is { } && journal.Registrations is { } && journal.Drivers is { }
                && journal.Backups.All(b => b is { Directory: not null, Backup: not null })
                && journal.Registrations.All(r => r is { Path: not null })
                ? journal with { PreviousVersion = journal.PreviousVersion ?? "" }
                : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException)
        {
            // A half-written journal (process died during Save) must not keep a fresh installation
            // unusable on every later start - the caller removes it and carries on.
            return null;
        }
    }

    /// <summary>
    /// Enums are stored by name, so reordering enum members does not change the meaning of existing
    /// journals. Serialize and Parse must keep sharing these options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// Przechowuje dziennik aktualizacji w HKLM, w 64-bitowym widoku rejestru
/// otwieranym przez <see cref="RegistryKey.OpenBaseKey(RegistryHive, RegistryView)"/>.
/// </summary>
public sealed class RegistryJournalStore(string value = RegistryJournalStore.Value) : IUpdateJournalStore
{
    public const RegistryHive Hive = RegistryHive.LocalMachine;
    public const RegistryView View = RegistryView.Registry64;
    public const string Key = @"SOFTWARE\Dalnerix ERP Optima SaaS\Instalator";
    public const string Value = "UpdateJournal";
    public const string WsusBypassValue = "WsusBypass";

    public string Load()
    {
        using RegistryKey? root = RegistryKey.OpenBaseKey(Hive, View);
        using RegistryKey? key = root.OpenSubKey(Key);
        // This returns null when the key is absent or the value is not a string, and Parse treats
        // that as no journal.
        return key?.GetValue(value) as string;
    }

    public void Save(string text)
    {
        using RegistryKey? root = RegistryKey.OpenBaseKey(Hive, View);
        using RegistryKey key = root.CreateSubKey(Key)!;
        key.SetValue(value, text, RegistryValueKind.String);
        // Flushing forces the journal to disk now, so an interruption right after Save still
        // leaves a recoverable journal.
        key.Flush();
    }

    public void Delete()
    {
        using RegistryKey? root = RegistryKey.OpenBaseKey(Hive, View);
        // The key is opened writable because DeleteValue needs write access. Passing false means
        // an already missing value does not throw.
        using (RegistryKey? key = root.OpenSubKey(Key, true))
        {
            if (key is null)
                return;

            key.DeleteValue(value, false);
            key.Flush();

            // Nie zostawiamy pustego klucza produktu po usunięciu ostatniego wpisu.
            if (key.ValueCount > 0 || key.SubKeyCount > 0)
                return;
        }

        // This is reached only when the product key has no values or subkeys left. Passing false
        // tolerates the key having been removed already.
        root.DeleteSubKey(Key, false);
    }
}
