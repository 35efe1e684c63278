namespace Dalnerix.OptimaSaaS.Installer;

using System.IO;
using System.Text.RegularExpressions;

/// <summary>Polecenie deinstalacji starszej wersji: plik wykonywalny i jego argumenty.</summary>
public sealed partial record UninstallCommand(string File, string Arguments)
{
    /// <summary>
    /// Rozbija zarejestrowane polecenie na plik i argumenty. Dla msiexec
    /// przełącznik instalacji `/I{kod}` zamieniany jest na `/X{kod}` i dochodzi
    /// "/qn /norestart"; pozostałym deinstalatorom dopisywane jest "/s",
    /// o ile go jeszcze nie ma.
    /// </summary>
    public static UninstallCommand? Parse(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
            return null;

        string file;
        string arguments;
        if (trimmed.StartsWith('"'))
        {
            int quote = trimmed.IndexOf('"', 1);
            // With no closing quote, the file is everything after the opening quote and there are
            // no arguments.
            file = trimmed.Substring(1, (quote < 0 ? trimmed.Length : quote) - 1);
            arguments = quote < 0 ? "" : trimmed.Substring(quote + 1).Trim();
        }
        else
        {
            // Ścieżka bez cudzysłowu: plik kończy się na ".exe" albo na pierwszej spacji.
            int executable = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            int split = executable < 0 ? trimmed.IndexOf(' ') : executable + 4;
            file = split < 0 ? trimmed : trimmed.Substring(0, split);
            arguments = split < 0 ? "" : trimmed.Substring(split).Trim();
        }

        // Windows Installer zostawia UninstallString z trybem instalacji "/I{kod}".
        if (Path.GetFileNameWithoutExtension(file).Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            return new(
                Path.IsPathFullyQualified(file) ? file : SystemTools.Msiexec,
                $"{InstallSwitch().Replace(arguments, "/X")} /qn /norestart");

        // "/s" counts only as a whole token, so "/silent" or "/sp" still gets " /s" added. With
        // empty arguments, Trim leaves just "/s".
        return new(file, SilentSwitch().IsMatch(arguments) ? arguments : $"{arguments} /s".Trim());
    }

    /// <summary>
    /// Only an "/I" directly followed by "{" is replaced, so "/I" elsewhere in a path or option
    /// stays unchanged.
    /// </summary>
    [GeneratedRegex(@"/I(?=\{)", RegexOptions.IgnoreCase)]
    private static partial Regex InstallSwitch();

    [GeneratedRegex(@"(^|\s)/s(\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex SilentSwitch();
}
