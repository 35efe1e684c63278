namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Mode the installer runs in.
/// </summary>
public enum SetupAction
{
	Wizard,
	Maintenance,
	Repair,
	Uninstall,
}
