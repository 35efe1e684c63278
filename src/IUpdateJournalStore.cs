namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Persists one journal text; Load returns null when nothing is stored.
/// </summary>
public interface IUpdateJournalStore
{
	string? Load();

	void Save(string text);

	void Delete();
}
