namespace Dalnerix.OptimaSaaS.Installer;

/// Rejestracje COM (HKLM\SOFTWARE\Classes\CLSID) wskazujace na pliki w folderze
/// sterownikow - z obu widokow rejestru, 64- i 32-bitowego.
public static class DriverRegistrations
{
    private static readonly string[] Servers = ["InprocServer32", "LocalServer32"];

    /// Rejestracja z wpisu serwera: z CodeBase (biblioteka .NET) albo ze sciezki
    /// serwera; null, gdy plik lezy poza folderem sterownikow albo sciezka jest niepoprawna.
    public static RegisteredLibrary? FromServer(string server, string codeBase, bool is32Bit, string driversDirectory)
    {
        // The trailing separator stops a sibling such as "Drivers2" from matching the prefix of
        // "Drivers".
        var prefix = Path.GetFullPath(driversDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            // The registry may store text after a \0; cutting it off checks the same path Windows
            // would load.
            codeBase = BeforeNull(codeBase);
            // CodeBase is a file URI, and when it is present it takes precedence over the server
            // path.
            if (codeBase.Length > 0 && Uri.TryCreate(codeBase, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                var path = Path.GetFullPath(BeforeNull(uri.LocalPath));
                // Managed is true only when the path came from CodeBase.
                return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? new RegisteredLibrary(path, true, is32Bit) : null;
            }
            var value = BeforeNull(server).Trim().Trim('"');
            // Relative paths, or values with arguments after the quoted path, are skipped because
            // they cannot be matched against the folder.
            if (value.Length == 0 || value.Contains('"') || !Path.IsPathFullyQualified(value))
                return null;
            var serverPath = Path.GetFullPath(value);
            return serverPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? new RegisteredLibrary(serverPath, false, is32Bit) : null;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or UriFormatException)
        {
            return null;
        }
    }

    /// Tekst do pierwszego znaku \0 - tyle, ile widzi WinAPI.
    private static string BeforeNull(string value)
    {
        var end = value.IndexOf('\0');
        return end < 0 ? value : value[..end];
    }

    /// Rejestracje wskazujace do tego folderu - z obu widokow rejestru, bez powtorzen.
    public static IReadOnlyList<RegisteredLibrary> Read(string driversDirectory)
    {
        var result = new List<RegisteredLibrary>();
        // On 32-bit Windows both views open the same registry, so duplicates are expected there.
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
            using var classes = root.OpenSubKey(@"SOFTWARE\Classes\CLSID");
            if (classes == null)
                continue;
            foreach (var clsid in classes.GetSubKeyNames())
            {
                foreach (var type in Servers)
                {
                    using var key = classes.OpenSubKey($@"{clsid}\{type}");
                    if (key == null)
                        continue;
                    var registration = FromServer(key.GetValue("") as string ?? "", key.GetValue("CodeBase") as string ?? "",
                        view == Microsoft.Win32.RegistryView.Registry32, driversDirectory);
                    // Record equality compares all three fields, so the same file found in both
                    // views is kept twice, once with Is32Bit set and once without.
                    if (registration != null && !result.Contains(registration))
                        result.Add(registration);
                }
            }
        }
        return result;
    }
}

/// Biblioteka zarejestrowana w COM: sciezka pliku, czy rejestracja przez CodeBase
/// (.NET) i czy pochodzi z 32-bitowego widoku rejestru.
public sealed record RegisteredLibrary(string Path, bool Managed, bool Is32Bit);
