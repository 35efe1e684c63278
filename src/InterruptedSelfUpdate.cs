using System.IO;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>The outcome, the folder it was restored from and any exception, for the caller to show or log.</summary>
/// <param name="Backup">The previous-version folder behind the outcome, or <c>null</c> when there was none.</param>
/// <param name="Error">The exception behind a failure, or <c>null</c>.</param>
public sealed record SelfUpdateRecovery(RecoveryOutcome Outcome, string? Backup = null, Exception? Error = null);

/// <summary>
/// Finds a program folder that an interrupted self-update left missing while the previous
/// version's folder still stands next to it, and moves that folder back.
/// </summary>
public static class InterruptedSelfUpdate
{
    /// <summary>Step the program folder back if it is missing but the backup remains.</summary>
    /// <remarks>
    /// <paramref name="appRunning"/> is read only when something is found, so a normal start costs
    /// nothing; <paramref name="move"/> replaces <see cref="Directory.Move(string, string)"/> when given.
    /// </remarks>
    public static SelfUpdateRecovery Recover(
        string location,
        Func<bool>? appRunning = null,
        Action<string, string>? move = null)
    {
        // An empty location would resolve to the current directory, so it is treated as nothing to
        // recover.
        if (location.Length == 0)
            return new SelfUpdateRecovery(RecoveryOutcome.None);

        string folder;
        string? backup;
        // Only the listed path and access errors are absorbed; a start must not fail because the
        // neighbouring folders cannot be inspected.
        try
        {
            folder = Dalnerix.OptimaSaaS.Platform.UpdateFolders.Normalize(location);
            backup = Dalnerix.OptimaSaaS.Platform.UpdateFolders.InterruptedBackup(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The message is only for the log.
            InstallLog.Write($"Nie sprawdzono folderow aktualizacji programu obok {location}: {ex.Message}");
            return new SelfUpdateRecovery(RecoveryOutcome.None);
        }
        // No backup means either the program folder is present or no earlier version was stepped
        // aside, so nothing is moved.
        if (backup is null)
            return new SelfUpdateRecovery(RecoveryOutcome.None);

        // Moving the backup under a running copy could split the installation; the folder is left
        // as it is and the caller reports it.
        if (appRunning is not null && appRunning())
        {
            InstallLog.Write($"Wykryto przerwana aktualizacje z programu (brak {folder}, jest {backup}), ale program jest uruchomiony (takze w innej sesji) - przywracanie wstrzymane, nic nie zmieniono");
            return new SelfUpdateRecovery(RecoveryOutcome.Blocked, backup);
        }

        InstallLog.Write($"Wykryto przerwana aktualizacje z programu: brak folderu {folder}, jest poprzednia wersja {backup} - przywracanie");
        // The move is the only change made; if it fails, the backup keeps its name and a later
        // start finds it again.
        try
        {
            (move ?? Directory.Move)(backup, folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing is discarded: the old version is still whole, only its folder has the old name.
            InstallLog.Write($"Nie udalo sie przywrocic {backup} jako {folder}: {ex}");
            return new SelfUpdateRecovery(RecoveryOutcome.Failed, backup, ex);
        }

        InstallLog.Write($"Przywrocono poprzednia wersje programu w {folder} po przerwanej aktualizacji z programu");
        return new SelfUpdateRecovery(RecoveryOutcome.Restored, backup);
    }
}
