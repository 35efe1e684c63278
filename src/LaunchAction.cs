namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// How the program is launched after setup.
/// </summary>
public enum LaunchAction
{
	Activate,
	Start,
	Missing,
}
