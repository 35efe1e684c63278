/*
 * Backs up a folder by copying it to a sibling ".old" folder and later either puts that copy back
 * or deletes it. Create copies the folders first and then the files, carrying over each item's
 * access rules, and removes a partial copy if copying fails. Restore normally deletes the current
 * folder and moves the backup into its place. If the current folder cannot be deleted, Restore
 * instead overwrites it file by file from the backup. Discard deletes a backup that is no longer
 * needed.
 */
using System.Security.AccessControl;

namespace Dalnerix.OptimaSaaS.Installer;

public static class FolderBackup
{
    public static string Create(string directory)
    {
        // For example, C:\App\ gives the backup C:\App.old, next to the folder and so on the same
        // volume.
        var backup = directory.TrimEnd(Path.DirectorySeparatorChar) + ".old";
        // An older backup is kept under a name with a yyyyMMddHHmmss timestamp suffix, not
        // overwritten.
        if (Directory.Exists(backup))
            Directory.Move(backup, $"{backup}-{DateTime.Now:yyyyMMddHHmmss}");
        try
        {
            Copy(directory, backup);
        }
        catch (Exception e)
        {
            // The exception is rethrown after cleanup, so the caller still sees why the backup
            // failed.
            InstallLog.Write($"Nie utworzono kopii {directory} -> {backup}: {e.Message} - usuwanie niepelnej kopii");
            FolderTree.TryDelete(backup);   // niepelna kopia `.old` nie zostaje na dysku
            throw;
        }
        return backup;
    }

    public static void Restore(string backup, string directory)
    {
        if (Directory.Exists(directory))
        {
            try
            {
                FolderTree.Delete(directory);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // folderu nie da sie usunac - nadpisanie jego zawartosci plikami z kopii
                Overlay(backup, directory);
                // The backup is removed only after Overlay succeeds. If Overlay throws, the backup
                // stays on disk.
                FolderTree.TryDelete(backup);
                return;
            }
        }
        Directory.Move(backup, directory);
    }

    public static void Discard(string backup)
    {
        if (Directory.Exists(backup))
            FolderTree.Delete(backup);
    }

    /// Przywraca kopie na istniejacy folder: usuwa dowiazania, usuwa pliki, ktorych
    /// nie ma w kopii, i kopiuje pliki z kopii. Zajety plik z niezmieniona trescia
    /// jest pomijany; pozostale zajete pliki koncza sie bledem.
    private static void Overlay(string backup, string directory)
    {
        // Links are removed first, so files copied from the backup land in real folders rather
        // than wherever a link points.
        var unremovedLinks = FolderTree.RemoveLinks(directory);
        if (unremovedLinks.Count > 0)
            throw new IOException($"Nie usunieto dowiazan w {directory}: {string.Join(", ", unremovedLinks)}");

        var backupFiles = FileLocks.Files(backup).Select(f => Path.GetRelativePath(backup, f)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList finishes enumerating before any delete starts. A file that cannot be deleted is
        // only logged and does not stop the restore.
        foreach (var file in FileLocks.Files(directory).Where(f => !backupFiles.Contains(Path.GetRelativePath(directory, f))).ToList())
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                InstallLog.Write($"Przywracanie: nie usunieto pliku nowej wersji {file}: {e.Message}");
            }
        }
        // Folders and their access rules are recreated before files are copied into them.
        CopyDirectory(backup, directory);
        foreach (var subdirectory in FileLocks.Directories(backup))
            CopyDirectory(subdirectory, Path.Combine(directory, Path.GetRelativePath(backup, subdirectory)));

        var locked = new List<string>();
        foreach (var file in FileLocks.Files(backup))
        {
            var relative = Path.GetRelativePath(backup, file);
            var target = Path.Combine(directory, relative);
            try
            {
                CopyFile(file, target);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (File.Exists(target) && FileLocks.SameContent(file, target))
                    InstallLog.Write($"Przywracanie: plik {relative} jest w uzyciu, ale nie zmienil sie od kopii - pominiety");
                else
                    locked.Add(relative);
            }
        }
        if (locked.Count > 0)
            throw new IOException("Nie przywrocono plikow w uzyciu: " + string.Join(", ", locked));
    }

    private static void Copy(string from, string to)
    {
        CopyDirectory(from, to);
        foreach (var directory in FileLocks.Directories(from))
            CopyDirectory(directory, Path.Combine(to, Path.GetRelativePath(from, directory)));
        foreach (var file in FileLocks.Files(from))
            CopyFile(file, Path.Combine(to, Path.GetRelativePath(from, file)));
    }

    /// Kopiuje plik (nadpisujac takze plik tylko do odczytu) wraz z uprawnieniami zrodla.
    private static void CopyFile(string from, string to)
    {
        // The read-only flag is cleared first, because File.Copy refuses to overwrite a read-only
        // file.
        if (File.Exists(to))
            FileLocks.ClearReadOnly(to);
        File.Copy(from, to, true);
        var security = new FileSecurity();
        // Only the access-rule section of the source's security descriptor is copied, not its
        // owner.
        security.SetSecurityDescriptorSddlForm(new FileInfo(from).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorSddlForm(AccessControlSections.Access), AccessControlSections.Access);
        new FileInfo(to).SetAccessControl(security);
    }

    private static void CopyDirectory(string from, string to)
    {
        var security = new DirectorySecurity();
        security.SetSecurityDescriptorSddlForm(new DirectoryInfo(from).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorSddlForm(AccessControlSections.Access), AccessControlSections.Access);
        // CreateDirectory also returns an existing folder, so this step also resets the access
        // rules on folders that are already present.
        Directory.CreateDirectory(to).SetAccessControl(security);
    }
}
