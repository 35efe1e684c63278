namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Merge copy and link-aware delete of the application folder. Links are never followed: they are skipped when copying and removed as links when deleting.
/// </summary>
public static class FolderTree
{
    /// <summary>Copies files into the destination without touching paths that are not in the source. With overwrite a read-only destination file is cleared first,
    /// because File.Copy(overwrite:true) cannot replace it. Source links are logged and skipped; a destination path under a link stops the copy.</summary>
    public static void Copy(string from, string to, bool overwrite)
    {
        // Created before enumerating so an empty source still leaves an empty destination folder.
        Directory.CreateDirectory(to);
        foreach (var link in FileLocks.Links(from))
            InstallLog.Write($"Pominieto dowiazanie {link} - zawartosc nie jest kopiowana");
        foreach (var file in FileLocks.Files(from))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            // Checked before CreateDirectory, so no directory is ever created through a link in
            // the destination.
            if (FileLocks.UnderLink(to, target)) throw new IOException($"Folder docelowy pliku {target} jest dowiazaniem - kopiowanie przerwane");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Without overwrite an existing destination file wins, which makes a repeated copy
            // only fill in what is missing.
            if (!overwrite && File.Exists(target)) continue;
            // File.Copy with overwrite fails on a read-only target, so the attribute is cleared
            // first.
            if (overwrite && File.Exists(target)) FileLocks.ClearReadOnly(target);
            File.Copy(file, target, overwrite);
        }
    }

    /// <summary>Removes regular files and links that are not on the keep-list. Directories stay in place, so a locked file only ends up on the kept list.
    /// Returns the count and the size of deleted files and the relative paths of files and links that could not be removed.</summary>
    public static (int Deleted, long Bytes, List<string> Kept) DeleteAllExcept(
        string directory, IEnumerable<string> keep, Action<int, int>? progress = null)
    {
        var kept = new List<string>();
        // A linked root is not descended into, so nothing outside the real folder can be deleted;
        // a missing folder yields zero counts and an empty kept list.
        if (!Directory.Exists(directory) || FileLocks.IsLink(directory)) return (0, 0L, kept);
        // Empty keep entries are dropped because Path.GetFullPath throws on an empty string;
        // comparison is case-insensitive like the file system.
        var keeping = keep.Where(k => k.Length > 0).Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Links are removed as links, together with the regular files, without descending into their targets.
        var entries = FileLocks.Files(directory).Select(f => (Path: f, Link: false))
            .Concat(FileLocks.Links(directory).Select(l => (Path: l, Link: true)))
            .Where(e => !keeping.Contains(Path.GetFullPath(e.Path))).ToList();
        var deleted = 0;
        long bytes = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            var (file, link) = entries[i];
            // Progress fires on the first entry, every twentieth and the last, e.g. 45 entries
            // report 1, 21, 41 and 45.
            if (i % 20 == 0 || i == entries.Count - 1) progress?.Invoke(i + 1, entries.Count);
            try
            {
                // Links count neither toward Deleted nor toward Bytes.
                if (link) { DeleteLink(file); InstallLog.Write($"Usunieto dowiazanie {file}"); continue; }
                // Size is read before the delete, since afterwards the file is gone.
                var size = new FileInfo(file).Length;
                // Clears read-only, which would otherwise make File.Delete throw
                // UnauthorizedAccessException.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                deleted++;
                bytes += size;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { kept.Add(Path.GetRelativePath(directory, file)); }
        }
        return (deleted, bytes, kept);
    }

    /// <summary>Deletes every link within <paramref name="directory"/>, leaving the link targets intact. Returns the links that could not be removed.</summary>
    public static List<string> RemoveLinks(string directory)
    {
        var failed = new List<string>();
        // Materialized first so the enumeration does not run while links are being removed.
        foreach (var link in FileLocks.Links(directory).ToList())
            try { DeleteLink(link); InstallLog.Write($"Usunieto dowiazanie {link}"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { InstallLog.Write($"Nie usunieto dowiazania {link}: {e.Message}"); failed.Add(link); }
        return failed;
    }

    /// <summary>Deletes a link, or a whole directory tree. The links inside the tree are removed first so the recursive delete never reaches their targets;
    /// read-only files in the tree are cleared before the delete.</summary>
    public static void Delete(string path)
    {
        if (FileLocks.IsLink(path)) { DeleteLink(path); InstallLog.Write($"Usunieto dowiazanie {path}"); return; }
        // Must precede the recursive delete, otherwise Directory.Delete could descend through a
        // directory link into its target.
        RemoveLinks(path);
        FileLocks.ClearReadOnlyTree(path);
        Directory.Delete(path, true);
    }

    /// <summary>Best-effort variant of <see cref="Delete"/>: a missing path is ignored and a locked or inaccessible one is only logged.</summary>
    public static void TryDelete(string path)
    {
        // A dangling link makes Directory.Exists false, so IsLink is checked as well to still
        // remove it.
        try { if (Directory.Exists(path) || FileLocks.IsLink(path)) Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { InstallLog.Write($"Nie usunieto folderu {path}: {e.Message}"); }
    }

    /// <summary>Removes a single reparse point, leaving the target intact.</summary>
    private static void DeleteLink(string link)
    {
        // A directory link must be removed with a non-recursive Directory.Delete; File.Delete
        // handles file links.
        if (File.GetAttributes(link).HasFlag(FileAttributes.Directory)) Directory.Delete(link);
        else File.Delete(link);
    }
}
