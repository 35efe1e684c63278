namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Outcome of installing a framework component.
/// </summary>
public enum FrameworkStepResult
{
	Done,
	RestartRequired,
	SourceUnavailable,
	Failed,
}
