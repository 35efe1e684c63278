/*
 * Captures the values of chosen registry subkeys, either one level per view or as whole trees, and
 * writes them back with Restore. Each captured key keeps its view, its path relative to the hive,
 * and a list of value names, raw values and kinds. ToData and FromData convert to and from plain
 * records that hold every value as strings.
 */
using Microsoft.Win32;
using System.Globalization;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Backup/przywracanie wybranych podkluczy rejestru.
/// </summary>
public sealed class RegistrySnapshot
{
    private readonly RegistryHive _hive;
    /// <summary>
    /// Order matters: CaptureTrees adds parents before children, and Restore writes the keys in
    /// list order.
    /// </summary>
    private readonly List<(RegistryView View, string SubKey, List<(string Name, object? Value, RegistryValueKind Kind)> Values)> _keys;

    public RegistrySnapshotData ToData() => new(_hive, _keys
        .Select(k => new RegistrySnapshotKey(k.View, k.SubKey, k.Values
            .Select(v => new RegistrySnapshotValue(v.Name, v.Kind, ToText(v.Value!, v.Kind)))
            .ToList()))
        .ToList());

    public static RegistrySnapshot FromData(RegistrySnapshotData data) => new(
        data.Hive,
        data.Keys.Select(k => (k.View, k.SubKey,
            k.Values.Select(v => (v.Name, FromText(v.Data, v.Kind), v.Kind)).ToList()))
            .ToList());

    /// <summary>
    /// Strings become a single element, DWord and QWord become invariant decimal text, and other
    /// kinds become Base64 of their bytes, which is empty when the value is not a byte array.
    /// </summary>
    private static string[] ToText(object value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => [(string)value],
        RegistryValueKind.MultiString => (string[])value,
        RegistryValueKind.DWord or RegistryValueKind.QWord =>
            [Convert.ToString(value, CultureInfo.InvariantCulture)!],
        _ => [Convert.ToBase64String(value as byte[] ?? [])],
    };

    /// <summary>
    /// Reverses ToText. Only the first element is read, except for MultiString; for example, a
    /// DWord stored as "42" comes back as the int 42.
    /// </summary>
    private static object FromText(IReadOnlyList<string> data, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => data[0],
        RegistryValueKind.MultiString => data.ToArray(),
        RegistryValueKind.DWord => int.Parse(data[0], CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(data[0], CultureInfo.InvariantCulture),
        _ => Convert.FromBase64String(data[0]),
    };

    public static RegistrySnapshotValue Describe(string name, object? value, RegistryValueKind kind) =>
        new(name, kind, ToText(value!, kind));

    public static object? ValueOf(RegistrySnapshotValue value) => FromText(value.Data, value.Kind);

    private RegistrySnapshot(RegistryHive hive, List<(RegistryView, string, List<(string, object?, RegistryValueKind)>)> keys)
    {
        _hive = hive;
        _keys = keys;
    }

    /// <summary>
    /// Views are deduplicated and absent subkeys are skipped. Null is returned when none of the
    /// subkeys exists, so callers must check for it.
    /// </summary>
    public static RegistrySnapshot? Capture(RegistryHive hive, IEnumerable<RegistryView> views, params string[] subKeys)
    {
        var keys = new List<(RegistryView, string, List<(string, object?, RegistryValueKind)>)>();
        foreach (var view in views.Distinct())
        {
            using var hiveKey = RegistryKey.OpenBaseKey(hive, view);
            foreach (var subKey in subKeys)
            {
                using var key = hiveKey.OpenSubKey(subKey);
                if (key is null)
                {
                    continue;
                }

                keys.Add((view, subKey, ReadValues(key)));
            }
        }

        return keys.Count > 0 ? new RegistrySnapshot(hive, keys) : null;
    }

    /// <summary>Snapshot rekurencyjny: podklucze wraz z potomkami,
    /// rodzic przed dziećmi.</summary>
    public static RegistrySnapshot? CaptureTrees(RegistryHive hive, RegistryView view, params string[] subKeys)
    {
        var keys = new List<(RegistryView, string, List<(string, object?, RegistryValueKind)>)>();
        using var hiveKey = RegistryKey.OpenBaseKey(hive, view);
        foreach (var subKey in subKeys)
        {
            AddTree(hiveKey, view, subKey, keys);
        }

        return keys.Count > 0 ? new RegistrySnapshot(hive, keys) : null;
    }

    private static void AddTree(RegistryKey root, RegistryView view, string subKey,
        List<(RegistryView, string, List<(string, object?, RegistryValueKind)>)> keys)
    {
        using var key = root.OpenSubKey(subKey);
        if (key is null)
        {
            return;
        }

        keys.Add((view, subKey, ReadValues(key)));
        foreach (var child in key.GetSubKeyNames())
        {
            // Child paths are built from the hive root, so each entry can be reopened or recreated
            // on its own.
            AddTree(root, view, subKey + @"\" + child, keys);
        }
    }

    private static List<(string, object?, RegistryValueKind)> ReadValues(RegistryKey key) =>
        key.GetValueNames()
            .Select(name => (name, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)))
            .ToList();

    public void Restore()
    {
        foreach (var (view, subKey, values) in _keys)
        {
            using var hiveKey = RegistryKey.OpenBaseKey(_hive, view);
            // CreateSubKey recreates a deleted key. Captured values are overwritten or added, but
            // values and subkeys absent from the snapshot are left untouched.
            using var key = hiveKey.CreateSubKey(subKey)!;
            foreach (var (name, value, kind) in values)
            {
                key.SetValue(name, value!, kind);
            }
        }
    }
}
