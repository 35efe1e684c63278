namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// What to do about an instance that is already running.
/// </summary>
public enum InstanceDecision
{
	Activate,
	Wait,
	Stale,
	OtherUser,
}
