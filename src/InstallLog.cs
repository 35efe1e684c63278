namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// The installer's install.log, kept under CommonApplicationData so it outlives an uninstall and
/// is the same for every relaunched copy.
/// </summary>
public static class InstallLog
{
    /// <summary>The worker and the UI thread both write, so lines are appended one at a time.</summary>
    private static readonly object Gate = new();

    /// <summary>Full path of install.log.</summary>
    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Product.Name, "install.log");

    /// <summary>Appends one line with a timestamp; a log that cannot be written never breaks the installer.</summary>
    public static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                LogFile.Append(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Nothing else can record the failure; the installer goes on without the line.
            }
        }
    }

    /// <summary>The last <paramref name="lines"/> lines of the log as one text, empty when there is none.</summary>
    public static string Tail(int lines)
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(Path)
                    ? string.Join(Environment.NewLine, File.ReadLines(Path).TakeLast(lines))
                    : "";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return "";
            }
        }
    }
}
