namespace Dalnerix.OptimaSaaS.Installer
{
	/// <summary>
	/// Selects the kind of dialog to show.
	/// </summary>
	public enum DialogKind
	{
		Question,
		Information,
		Warning,
	}
}
