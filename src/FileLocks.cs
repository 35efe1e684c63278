using System.Security.AccessControl;

namespace Dalnerix.OptimaSaaS.Installer;

/// Operacje na drzewie folderow, ktore nie wchodza w dowiazania (punkty ponownej analizy).
public static class FileLocks
{
    /// Pliki docelowe, ktore zostana nadpisane plikami ze zrodla: zdejmuje atrybut
    /// tylko do odczytu i sprawdza, czy da sie je otworzyc na wylacznosc.
    /// Zwraca sciezki wzgledne plikow zajetych.
    public static IReadOnlyList<string> PrepareOverwrite(string source, string target)
    {
        var skipped = new List<string>();
        if (!Directory.Exists(source) || !Directory.Exists(target))
            return skipped;

        foreach (var file in Files(source))
        {
            var relative = Path.GetRelativePath(source, file);
            var targetFile = Path.Combine(target, relative);
            // Targets reached through a link are skipped, so links in the target never redirect
            // the write.
            if (UnderLink(target, targetFile) || !File.Exists(targetFile))
                continue;
            try
            {
                ClearReadOnly(targetFile);
                // Opening with FileShare.None and then closing at once only tests whether the file
                // is free; it changes nothing.
                using (new FileStream(targetFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                { }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Read-only attribute is already cleared even when the file is reported as in use.
                skipped.Add(relative);
            }
        }
        return skipped;
    }

    public static void ClearReadOnly(string file)
    {
        var attributes = File.GetAttributes(file);
        if (attributes.HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
    }

    /// Zdejmuje atrybut tylko do odczytu ze wszystkich plikow drzewa.
    public static void ClearReadOnlyTree(string directory)
    {
        if (!Directory.Exists(directory))
            return;
        foreach (var file in Files(directory))
        {
            try
            {
                ClearReadOnly(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // plik pozostaje tylko do odczytu
            }
        }
    }

    /// Czy oba pliki maja identyczna tresc; false, gdy ktoregos nie da sie odczytac.
    public static bool SameContent(string first, string second)
    {
        try
        {
            // The wide share flags let the comparison run while another process holds the file
            // open for writing.
            using var a = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var b = new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (a.Length != b.Length)
                return false;
            var left = new byte[81920];
            var right = new byte[81920];
            int read;
            while ((read = a.Read(left, 0, left.Length)) > 0)
            {
                // Equal lengths are checked first, so ReadExactly on the second stream matches the
                // chunk read from the first.
                b.ReadExactly(right, 0, read);
                if (!left.AsSpan(0, read).SequenceEqual(right.AsSpan(0, read)))
                    return false;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// Wszystkie pliki drzewa z pominieciem dowiazan; folder bedacy dowiazaniem
    /// daje pusta liste.
    public static IEnumerable<string> Files(string directory)
    {
        // A root that is a link yields nothing. Links inside the tree are skipped and not
        // descended into.
        return IsLink(directory) ? [] : Directory.EnumerateFiles(directory, "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint });
    }

    public static IEnumerable<string> Directories(string directory)
    {
        return IsLink(directory) ? [] : Directory.EnumerateDirectories(directory, "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint });
    }

    public static IEnumerable<string> Links(string directory)
    {
        // Enumeration walks only non-link folders, but AttributesToSkip None lets each folder's
        // link entries themselves be reported.
        if (IsLink(directory) || !Directory.Exists(directory))
            return [];
        return new[] { directory }.Concat(Directories(directory))
            .SelectMany(d => new DirectoryInfo(d).EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = FileAttributes.None }))
            .Where(i => i.Attributes.HasFlag(FileAttributes.ReparsePoint)).Select(i => i.FullName);
    }

    /// Czy sciezka jest dowiazaniem; false, gdy atrybutow nie da sie odczytac.
    public static bool IsLink(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Missing or unreadable paths count as not links.
            return false;
        }
    }

    /// Czy korzen albo ktorykolwiek folder na drodze od niego do pliku jest dowiazaniem.
    public static bool UnderLink(string root, string path)
    {
        var rootFull = Path.GetFullPath(root);
        if (IsLink(rootFull))
            return true;
        // The file itself is not tested, only the root and each folder from the root down to the
        // file's parent.
        var segments = Path.GetRelativePath(rootFull, Path.GetDirectoryName(Path.GetFullPath(path))!) is { } relative && relative != "."
            ? relative.Split(Path.DirectorySeparatorChar) : [];
        foreach (var segment in segments)
        {
            rootFull = Path.Combine(rootFull, segment);
            if (IsLink(rootFull))
                return true;
        }
        return false;
    }
}

/// Pliki zajete przez inne procesy; komunikat z ich lista.
public sealed class FilesInUseException(IReadOnlyList<string> files)
    : InvalidOperationException(Strings.FilesInUse(files));
