using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnerix.OptimaSaaS.Installer;

/// <param name="Backups">for each location, the path of its backup</param>
/// <param name="FilesRestored">true once the backups have been put back in place - a later recovery
/// does not restore the files again</param>
public sealed record UpdateJournal(
	string PreviousVersion,
	IReadOnlyList<JournalBackup> Backups,
	IReadOnlyList<JournalRegistration> Registrations,
	RegistrySnapshotValue? LegacyEntry,
	bool FilesRestored = false,
	bool Completed = false)
{
	public string Serialize()
		=> JsonSerializer.Serialize(new Stored(PreviousVersion, Backups, Registrations, LegacyEntry, FilesRestored, Completed), Options);

	/// <summary>
	/// Returns null for malformed JSON or missing backup or registration entries, so every caller
	/// can treat null as "remove and carry on".
	/// </summary>
	public static UpdateJournal? Parse(string text)
	{
		try
		{
			var stored = JsonSerializer.Deserialize<Stored>(text, Options);
			return stored is { Backups: not null, Registrations: not null }
				&& stored.Backups.All(b => b.BaseLocation != null && b.Backup != null)
				&& stored.Registrations.All(r => r.Tag != null)
				? new UpdateJournal(stored.PreviousVersion, stored.Backups, stored.Registrations, stored.LegacyEntry, stored.FilesRestored, stored.Completed)
				: null;
		}
		catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException)
		{
			// A half-written journal (process died during Save) must not keep a fresh installation
			// unusable on every later start - the caller removes it and carries on.
			return null;
		}
	}

	/// <summary>
	/// Lists are nullable here so incomplete JSON is detected and rejected in Parse instead of
	/// producing a journal with null collections.
	/// </summary>
	private sealed record Stored(string PreviousVersion, IReadOnlyList<JournalBackup>? Backups, IReadOnlyList<JournalRegistration>? Registrations, RegistrySnapshotValue? LegacyEntry, bool FilesRestored = false, bool Completed = false);

	private static readonly JsonSerializerOptions Options = new()
	{
		Converters = { new JsonStringEnumConverter() },
		IncludeFields = false,
	};
}
