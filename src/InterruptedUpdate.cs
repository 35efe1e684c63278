using System.IO;
using System.Security;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Records an update in a persisted journal so an interrupted update can be rolled back from its
/// folder backups on the next run.
/// </summary>
public static class InterruptedUpdate
{
	/// <summary>
	/// The journal must be saved before any file is replaced; otherwise a crash leaves changes that
	/// no later recovery knows about.
	/// </summary>
	public static void Begin(IUpdateJournalStore store, UpdateJournal journal)
	{
		store.Save(journal.Serialize());
		InstallLog.Write($"Zapisano dziennik aktualizacji: kopie {string.Join(", ", journal.Backups.Select(b => b.Backup))}, rejestracje sterownikow {journal.Registrations.Count}, wpis InstallAware {(journal.LegacyEntry == null ? "brak" : "zapamietany")}");
	}

	public static void Finish(IUpdateJournalStore store, UpdateJournal journal)
	{
		try
		{
			// Marking the journal Completed before discarding backups means a crash during discard
			// is seen as success next time, not as an interrupted update.
			store.Save((journal with { Completed = true }).Serialize());
		}
		catch (Exception ex) when (IsStoreError(ex))
		{
			InstallLog.Write("Nie oznaczono dziennika aktualizacji jako zakonczonego: " + ex.Message);
			// If the completed flag cannot be written, the journal is removed instead so a stale
			// incomplete journal never triggers a rollback over a finished install.
			Clear(store);
		}

		Discard(journal);
		Clear(store);
	}

	public static void Clear(IUpdateJournalStore store)
	{
		try
		{
			store.Delete();
			InstallLog.Write("Usunieto dziennik aktualizacji");
		}
		catch (Exception ex) when (IsStoreError(ex))
		{
			InstallLog.Write("Nie usunieto dziennika aktualizacji: " + ex.Message);
		}
	}

	public static void Restore(UpdateJournal journal, Action<UpdateJournal> restoreSystem, IUpdateJournalStore? store = null)
	{
		// FilesRestored skips the file copy when an earlier recovery already put the backups back,
		// so a second attempt only redoes the system step.
		IReadOnlyList<JournalBackup> backups = journal.FilesRestored ? [] : journal.Backups;
		foreach (var (location, backup) in backups)
		{
			if (Directory.Exists(backup))
			{
				FolderBackup.Restore(backup, location);
				InstallLog.Write("Przywrocono " + location + " z kopii zapasowej");
			}
			else
			{
				InstallLog.Write("Brak kopii zapasowej " + backup + " - pominieto");
			}
		}

		// The flag is persisted before restoreSystem runs, so if that step fails the next recovery
		// does not copy the files again.
		if (store != null && !journal.FilesRestored)
		{
			try
			{
				store.Save((journal with { FilesRestored = true }).Serialize());
			}
			catch (Exception ex) when (IsStoreError(ex))
			{
				InstallLog.Write("Nie zapisano w dzienniku przywrocenia plikow: " + ex.Message);
			}
		}

		restoreSystem(journal);
	}

	/// <summary>
	/// Returns None when there is no readable store, Cleared when the journal was removed without
	/// changes, Blocked when the app is running, Failed on a restore error and Restored otherwise.
	/// </summary>
	public static RecoveryResult Recover(IUpdateJournalStore store, Action<UpdateJournal> restoreSystem, Func<bool>? appRunning = null)
	{
		string? text;
		try
		{
			text = store.Load();
		}
		catch (Exception ex) when (IsStoreError(ex))
		{
			InstallLog.Write("Nie odczytano dziennika aktualizacji: " + ex.Message);
			return new RecoveryResult(RecoveryOutcome.None, null, null);
		}

		if (text == null)
		{
			return new RecoveryResult(RecoveryOutcome.None, null, null);
		}

		var journal = UpdateJournal.Parse(text);
		if (journal == null)
		{
			InstallLog.Write("Dziennik aktualizacji jest nieczytelny - usuniety bez zmian w programie");
			Clear(store);
			return new RecoveryResult(RecoveryOutcome.Cleared, null, null);
		}

		if (journal.Completed)
		{
			InstallLog.Write("Dziennik aktualizacji: poprzednia instalacja zakonczyla sie powodzeniem - usuwanie pozostalych kopii zapasowych");
			Discard(journal);
			Clear(store);
			return new RecoveryResult(RecoveryOutcome.Cleared, journal, null);
		}

		// With no backup folder left there is nothing to roll back to, so the journal is dropped
		// rather than reported as a failure forever.
		if (!journal.FilesRestored && !journal.Backups.Any(b => Directory.Exists(b.Backup)))
		{
			InstallLog.Write("Dziennik przerwanej aktualizacji bez kopii zapasowych (" + string.Join(", ", journal.Backups.Select(b => b.Backup)) + ") - usuniety bez zmian w programie");
			Clear(store);
			return new RecoveryResult(RecoveryOutcome.Cleared, journal, null);
		}

		// Restoring files under a running program would overwrite files in use; the journal is
		// kept so a later run can retry.
		if (appRunning != null && appRunning())
		{
			InstallLog.Write("Wykryto przerwana aktualizacje, ale program jest uruchomiony (takze w innej sesji) - przywracanie wstrzymane, nic nie zmieniono");
			return new RecoveryResult(RecoveryOutcome.Blocked, journal, null);
		}

		InstallLog.Write("Wykryto przerwana aktualizacje (poprzednia wersja " + journal.PreviousVersion + ") - przywracanie z kopii " + string.Join(", ", journal.Backups.Select(b => b.Backup)));
		try
		{
			Restore(journal, restoreSystem, store);
		}
		catch (Exception ex)
		{
			InstallLog.Write($"Nie udalo sie przywrocic poprzedniej wersji po przerwanej aktualizacji: {ex}");
			// The journal is kept on failure so the next start tries the restore again.
			return new RecoveryResult(RecoveryOutcome.Failed, journal, ex);
		}

		Clear(store);
		InstallLog.Write("Poprzednia wersja " + journal.PreviousVersion + " przywrocona po przerwanej aktualizacji, dziennik usuniety");
		return new RecoveryResult(RecoveryOutcome.Restored, journal, null);
	}

	private static void Discard(UpdateJournal journal)
	{
		foreach (var (_, backup) in journal.Backups)
		{
			try
			{
				FolderBackup.Discard(backup);
				InstallLog.Write("Usunieto kopie zapasowa " + backup);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				InstallLog.Write("Nie usunieto folderu " + backup + ": " + ex.Message);
			}
		}
	}

	private static bool IsStoreError(Exception ex)
		=> ex is IOException or UnauthorizedAccessException or SecurityException;
}
