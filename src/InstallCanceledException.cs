namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>The installation was stopped; the message says why.</summary>
public sealed class InstallCanceledException(string message) : Exception(message);
