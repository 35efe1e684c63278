/*
 * Finds sibling directories an update left next to a program directory and, if that directory is
 * gone, picks the newest ".old" one; every path is normalized first.
 */
using System.IO;
using System.Text.RegularExpressions;
using Wpf.Ui.Appearance;

namespace Dalnerix.OptimaSaaS.Platform;

internal static partial class UpdateFolders
{
    public const string WorkSuffix = ".update-";
    public const string NewSuffix = ".new";
    public const string OldSuffix = ".old";

    public static List<string> Leftovers(string programDirectory)
    {
        string normalized = Normalize(programDirectory);
        string? parent = Path.GetDirectoryName(normalized);
        if (parent is null || !Directory.Exists(parent))
        {
            // A missing parent yields an empty list.
            return [];
        }

        string name = Path.GetFileName(normalized);
        // The wildcard only narrows candidates; the regex checks the text after the name, so
        // "App.update-" with 32 hex digits and ".old" passes, while "App.update-tmp" fails.
        return Directory.EnumerateDirectories(parent, name + WorkSuffix + "*")
            .Where(d => LeftoverSuffix().IsMatch(Path.GetFileName(d)[name.Length..])).ToList();
    }

    public static string? InterruptedBackup(string programDirectory)
    {
        // Returns null while the program directory still exists.
        return Directory.Exists(Normalize(programDirectory)) ? null
            : Leftovers(programDirectory).Where(d => d.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>
    /// The trailing separator is removed so that GetFileName returns the folder name rather than an
    /// empty string.
    /// </summary>
    public static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Wyłącznie nazwy z ciągiem 128 bitów hex i opcjonalnym sufiksem .new lub .old.
    /// </summary>
    [GeneratedRegex(@"^\.update-[0-9a-f]{32}(\.new|\.old)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LeftoverSuffix();
}
