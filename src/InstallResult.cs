namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Outcome of an install; the finish screen and its .NET 3.5 retry edit the lists and flags in
/// place.
/// </summary>
public sealed class InstallResult
{
    public List<string> Done { get; } = [];
    public List<string> Warnings { get; } = [];
    public bool RestartRequired { get; set; }
    public bool NetFx35Failed { get; set; }
}

/// <summary>Outcome of an uninstall: what was done and what is left.</summary>
public sealed record UninstallResult(IReadOnlyList<string> Done, IReadOnlyList<string> Leftovers);
