namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Language of the installer UI.
/// </summary>
public enum UiLanguage
{
	Polish,
	English,
}
