namespace Dalnerix.OptimaSaaS.Installer;

/// Miejsce wymagane na woluminie instalacji: kopie zapasowe doliczane sa tylko
/// wtedy, gdy leza na tym samym woluminie co folder docelowy.
public static class DiskRequirement
{
    public static long Total(long baseBytes, string installDirectory, IEnumerable<(string Directory, long Bytes)> backups)
    {
        // An install path without a root gives an empty string here, so only backups whose root is
        // also empty would be counted.
        var root = Path.GetPathRoot(installDirectory) ?? "";
        return baseBytes + backups.Where(b => string.Equals(Path.GetPathRoot(b.Directory),
            root, StringComparison.OrdinalIgnoreCase)).Sum(b => b.Bytes);
    }

    /// <summary>
    /// Returns bytes when both paths share a root, compared case-insensitively; otherwise returns
    /// 0.
    /// </summary>
    public static long OnSameDrive(string installDirectory, string otherDirectory, long bytes) =>
        string.Equals(Path.GetPathRoot(installDirectory), Path.GetPathRoot(otherDirectory),
            StringComparison.OrdinalIgnoreCase) ? bytes : 0;

    public static long DirectorySize(string directory)
    {
        try
        {
            // Links are not followed, so linked content does not add to the size. An error partway
            // through makes the whole size 0, not a partial total.
            return FileLocks.Files(directory).Select(f => new FileInfo(f).Length).Sum();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;   // rozmiar nieznany
        }
    }
}
