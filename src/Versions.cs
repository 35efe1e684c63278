namespace Dalnerix.OptimaSaaS.Installer;

public static class Versions
{
	/// <summary>
	/// True when offering the payload would replace a NEWER product with an older one — any
	/// deliberate (re)install path must refuse that rather than downgrade.
	/// A payload that does not carry a readable version is never treated as a downgrade.
	/// </summary>
	public static bool IsDowngrade(string installed, string payload)
		=> Version.TryParse(installed.Split('+')[0], out var current)
		&& Version.TryParse(payload.Split('+')[0], out var offered)
		&& offered < current;
}
