namespace Dalnerix.OptimaSaaS.Installer;

using System.Diagnostics;
using System.IO;

/// <summary>
/// Spawn child processes against ABSOLUTE paths in the Windows system directory.
/// "Process.Start("explorer")" looks for explorer.exe in the current directory
/// and then PATH — placing a file named like that there is trivial abuse, and an
/// elevated installer must never do that.
/// </summary>
public static class SystemTools
{
    /// <summary>
    /// explorer.exe is in the Windows directory itself, not System32, so it is not built from
    /// SystemDirectory like the other tools.
    /// </summary>
    public static string Explorer => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>
    /// SystemDirectory is an absolute path, so the lookup never goes through the current directory
    /// or PATH.
    /// </summary>
    public static string Cmd => Path.Combine(Environment.SystemDirectory, "cmd.exe");

    /// <summary>System32\msiexec.exe — fallback gdy rejestr nie zawiera pliku.</summary>
    public static string Msiexec => Path.Combine(Environment.SystemDirectory, "msiexec.exe");

    /// <summary>
    /// Explicit working directory for spawned tools. When omitted, the child
    /// process inherits the installer's current directory, which may be a
    /// user-writable folder such as Downloads.
    /// </summary>
    public static string WorkingDirectory => Environment.SystemDirectory;
}
