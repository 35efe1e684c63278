namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Result of recovering an interrupted update or WSUS bypass.
/// </summary>
public enum RecoveryOutcome
{
	None,
	Cleared,
	Restored,
	Failed,
	Blocked,
}
