namespace Dalnerix.OptimaSaaS.Installer
{
	/// <summary>
	/// How far the running Windows version is supported.
	/// </summary>
	public enum SystemSupport
	{
		Supported,
		Windows10EndOfSupport,
		Unsupported,
	}
}
