using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalnerix.OptimaSaaS.Core;

/// <summary>
/// Wiedza o kontrakcie <c>appsettings.json</c>: nazwy plików, sekcji i kluczy oraz odczyt i przeniesienie ustawień.
/// </summary>
internal static class ProgramSettingsFile
{
    /// <summary>Plik ustawień programu.</summary>
    public const string Name = "appsettings.json";

    public const string UserSection = "UserSettings";
    public const string UserAppUrl = "UserAppUrl";
    /// <summary>Klucz flagi migracji w sekcji użytkownika.</summary>
    public const string Migrated51 = "Migrated51";
    /// <summary>Sekcja ustawień instalatora.</summary>
    public const string InstallerSection = "Installer";
    public const string Service60Checked = "Service60Checked";
    /// <summary>Plik konfiguracji poprzedniej wersji.</summary>
    public const string LegacyConfigFile = "config.xml";

    /// <summary>
    /// A missing section or key, a non-boolean value, or false all count as not migrated.
    /// </summary>
    public static bool IsMigrated51(JsonObject root)
        => root[UserSection]?[Migrated51] is JsonValue flag && flag.TryGetValue<bool>(out var value) && value;

    /// <summary>Sekcja użytkownika; tworzona, gdy jej brak.</summary>
    public static JsonObject UserSettingsOf(JsonObject root)
        => root[UserSection] as JsonObject ?? (JsonObject)(root[UserSection] = new JsonObject());

    /// <summary>Drzewo JSON z tekstu; null, gdy tekst nie jest poprawnym obiektem JSON.</summary>
    public static JsonObject? Parse(string text)
    {
        try
        {
            // Comments and trailing commas are accepted; valid JSON whose root is an array or a
            // scalar gives null.
            return JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            }) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Każdy klucz z <paramref name="freshFile"/>, który występuje w <paramref name="previousFile"/>, przejmuje jego wartość.
    /// true = oba pliki były czytelne i wynik zapisano.
    /// </summary>
    public static bool CarryOver(string previousFile, string freshFile)
    {
        if (!File.Exists(previousFile) || !File.Exists(freshFile)
            || Parse(File.ReadAllText(previousFile)) is not { } previous
            || Parse(File.ReadAllText(freshFile)) is not { } fresh)
        {
            // Nothing is written when either file is missing or unreadable.
            return false;
        }

        // Keys are copied from the fresh file before the loop, because assigning fresh[key] while
        // enumerating fresh itself would throw.
        foreach (var key in fresh.Select(p => p.Key).ToList()) // unikaj modyfikacji wyliczanej kolekcji
        {
            // Keys that exist only in the previous file are dropped, and keys that exist only in
            // the fresh file keep their new defaults.
            if (previous.TryGetPropertyValue(key, out var value))
            {
                // A node can belong to only one parent, so the value is cloned before it goes into
                // the fresh tree; a JSON null stays null.
                fresh[key] = value?.DeepClone();
            }
        }

        File.WriteAllText(freshFile, fresh.ToJsonString(Indented));
        return true;
    }

    /// <summary>Formatowanie z wcięciami dla zapisywanych plików.</summary>
    public static JsonSerializerOptions Indented { get; } = new() { WriteIndented = true };
}
