namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Picks and normalises the folder the program is installed into.</summary>
public static class InstallLocation
{
    /// <summary>
    /// The current location, else the 5.1 location (so 6.0 replaces 5.1 in its folder), else the
    /// default folder.
    /// </summary>
    public static string Initial(string current, string legacyLocation) =>
        current.Length > 0 ? current
            : legacyLocation.Length > 0 ? legacyLocation
            : Product.DefaultDirectory;

    /// <summary>
    /// The full, trimmed path. The folder dialog opens on the parent of the typed folder, so a chosen
    /// folder that is neither the current location nor already named after the product gets the
    /// product's name appended.
    /// </summary>
    public static string Resolve(string path, string currentLocation)
    {
        // A drive root keeps its separator, since "C:" alone means the current folder on C.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        var isCurrent = currentLocation.Length > 0 && string.Equals(full,
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentLocation)), StringComparison.OrdinalIgnoreCase);
        return isCurrent || string.Equals(Path.GetFileName(full), Product.Name, StringComparison.OrdinalIgnoreCase)
            ? full
            : Path.Combine(full, Product.Name);
    }
}
