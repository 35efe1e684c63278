using System.IO;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Dalnerix.OptimaSaaS.Core;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Carries the previous build's config.xml values into the new build's appsettings.json and moves
/// a service address still set to the 5.1 endpoint to the 6.0 one.
/// </summary>
public static class LegacySettings
{
    public const string Production51 = "https://ws.service-host.example/WebServices/UserAppv51";
    public const string Production60 = "https://ws.service-host.example/WebServices/UserAppv60";

    /// <summary>
    /// The interface language config.xml holds (LANG_PL or LANG_EN), or <c>null</c> when it holds
    /// none, another value or no valid XML.
    /// </summary>
    public static UiLanguage? Language(string configXml)
    {
        try
        {
            var root = XDocument.Parse(configXml).Root;
            return root?.Element("Language")?.Value.Trim().ToUpperInvariant() switch
            {
                "LANG_PL" => UiLanguage.Polish,
                "LANG_EN" => UiLanguage.English,
                _ => null,
            };
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// The language the config.xml in a program directory holds, absent if the file is missing
    /// or cannot be read.
    /// </summary>
    public static UiLanguage? LanguageIn(string programDirectory)
    {
        try
        {
            var configFile = Path.Combine(programDirectory, ProgramSettingsFile.LegacyConfigFile);
            return File.Exists(configFile) ? Language(File.ReadAllText(configFile)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves a <c>UserAppUrl</c> that is the 5.1 endpoint to 6.0 and marks the file as checked, so
    /// it is done only once. Returns whether the address was changed.
    /// </summary>
    public static bool FixProduction51(string settingsFile)
    {
        // Once the flag is set the address is never rewritten again, so a user who later picks the
        // 5.1 endpoint on purpose keeps it.
        var root = Load(settingsFile);
        if (root is null || IsService60Checked(root))
            return false; // No settings file, or already checked.

        var user = ProgramSettingsFile.UserSettingsOf(root);
        var fixedUrl = user[ProgramSettingsFile.UserAppUrl] is JsonValue url
            && url.TryGetValue<string>(out var value)
            && string.Equals(value.Trim().TrimEnd('/'), Production51, StringComparison.OrdinalIgnoreCase);
        if (fixedUrl)
            user[ProgramSettingsFile.UserAppUrl] = Production60;

        // The flag is written even when the address did not match, so the check runs once per
        // settings file.
        MarkService60Checked(root);
        File.WriteAllText(settingsFile, root.ToJsonString(ProgramSettingsFile.Indented));
        return fixedUrl;
    }

    /// <summary>
    /// Copies the config.xml values the new build reads into appsettings.json. Returns the keys whose
    /// values changed, or <c>null</c> when appsettings.json is absent.
    /// </summary>
    public static IReadOnlyList<string>? Migrate(string settingsFile, string configXml)
    {
        var root = Load(settingsFile);
        if (root is null)
            return null;
        XElement? config;
        try
        {
            // Invalid XML still lets the migration run: the flags below are written and no values
            // are copied.
            config = XDocument.Parse(configXml).Root;
        }
        catch (XmlException)
        {
            config = null;
        }

        JsonObject user = ProgramSettingsFile.UserSettingsOf(root);
        var changed = new List<string>();
        if (config is not null)
        {
            if (Text("CompanyCode") is { } company)
                Set("LastCompanyCode", company);
            if (Text("Login") is { } login)
                Set("LastLogin", login);
            // The RD name wins when both exist; values outside 0 to 3 are dropped rather than
            // clamped.
            if (Int(Text("RDSizeSelectedOption") ?? Text("RemoteDesktopSizeSelectedOption")) is { } option and >= 0 and <= 3)
                Set("RemoteSizeOption", option);
            if (Int(Text("RemoteDesktopWidth")) is { } width and > 0)
                Set("RemoteWidth", width);
            if (Int(Text("RemoteDesktopHeight")) is { } height and > 0)
                Set("RemoteHeight", height);
            if (Int(Text("KeyboardMode")) is { } keyboard and >= 0 and <= 2)
                Set("KeyboardHookMode", keyboard);

            foreach (var name in new[] { "SmartSizing", "FontSmoothing", "UseProxy" })
            {
                if (Bool(name) is { } value)
                    Set(name, value);
            }
            foreach (var name in new[] { "ProxyAddress", "ProxyPort", "ProxyUser" })
            {
                // An element that is present but blank writes null, clearing any proxy value
                // already in appsettings.json.
                if (config.Element(name) is not null)
                    Set(name, Text(name));
            }
            if (config.Element("Language") is not null)
            {
                // Any value other than LANG_EN, including an empty one, becomes LANG_PL.
                Set("Language", string.Equals(Text("Language"), "LANG_EN", StringComparison.OrdinalIgnoreCase)
                    ? "LANG_EN"
                    : "LANG_PL");
            }
        }
        // Set even when config.xml held nothing usable, and it counts as a change the first time.
        Set(ProgramSettingsFile.Migrated51, true);

        // Migrated settings already point where intended, so the later 5.1 address check is marked
        // done as well.
        MarkService60Checked(root);
        File.WriteAllText(settingsFile, root.ToJsonString(ProgramSettingsFile.Indented));
        return changed;

        void Set(string key, JsonNode? value)
        {
            // Equal values are skipped so the returned list holds only keys whose stored value
            // really changed.
            if (JsonNode.DeepEquals(user[key], value))
            {
                return;
            }
            user[key] = value;
            changed.Add(key);
        }

        string? Text(string name)
        {
            var value = config.Element(name)?.Value.Trim();
            return value is { Length: > 0 } ? value : null;
        }

        bool? Bool(string name)
            => bool.TryParse(Text(name), out var value) ? value : null;
    }

    private static JsonObject? Load(string settingsFile)
        => File.Exists(settingsFile) ? ProgramSettingsFile.Parse(File.ReadAllText(settingsFile)) : null;

    /// <summary>Whether the installer section already carries the 6.0 check's flag.</summary>
    private static bool IsService60Checked(JsonObject root)
        => root[ProgramSettingsFile.InstallerSection]?[ProgramSettingsFile.Service60Checked] is JsonValue flag && flag.TryGetValue<bool>(out var done) && done;

    private static void MarkService60Checked(JsonObject root)
    {
        if (root[ProgramSettingsFile.InstallerSection] is not JsonObject installer)
        {
            installer = new JsonObject();
            root[ProgramSettingsFile.InstallerSection] = installer;
        }
        installer[ProgramSettingsFile.Service60Checked] = true;
    }

    /// <summary>The number in <paramref name="text"/>, or <c>null</c> when it holds none.</summary>
    internal static int? Int(string? text)
        => int.TryParse(text, out var value) ? value : null;
}
