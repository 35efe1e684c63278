/*
 * Assigns typical durations to known step texts and formats how long the current step has run,
 * appending the typical time when one is known.
 */
namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Orientacyjny czas etapów i tekst o czasie trwania bieżącego etapu.</summary>
public static class ProgressStatus
{
    /// <summary>
    /// Below five seconds Elapsed returns an empty string. For example, 125 seconds becomes "2:05",
    /// and a 20-minute typical value appends StepUsually(20).
    /// </summary>
    private static readonly TimeSpan ShowAfter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Parameterised step texts are matched by shape through Matches, using a sample built with
    /// placeholder arguments. Unknown steps give null.
    /// </summary>
    public static TimeSpan? Typical(string step) => step == Strings.InstallingNetFx48 || step == Strings.EnablingNetFx35
        ? TimeSpan.FromMinutes(20)
        : step == Strings.DownloadingNetFx48 || Matches(step, Strings.DownloadingNetFx48Progress(0, null), "(0 MB)")
            || Matches(step, Strings.InstallingDesktopRuntime(new Version("10.0.0")), "10.0.0")
        ? TimeSpan.FromMinutes(10)
        : step == Strings.RemovingPrevious || step == Strings.BackingUpPrevious || step == Strings.RegisteringDrivers
        ? TimeSpan.FromMinutes(5)
        : null;

    /// <summary>Czas trwania etapu, pokazywany dopiero po kilku sekundach, z orientacyjnym czasem, jeśli jest znany.</summary>
    public static string Elapsed(TimeSpan elapsed, TimeSpan? typical) => elapsed < ShowAfter
        ? ""
        : Strings.StepElapsed($"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}")
            + (typical is { } t ? Strings.StepUsually((int)t.TotalMinutes) : "");

    /// <summary>Czy etap trwa dłużej niż zwykle.</summary>
    public static bool Overdue(TimeSpan elapsed, TimeSpan? typical) => typical is { } t && elapsed > t;

    private static bool Matches(string step, string sample, string variable)
    {
        // The variable text must occur in the sample, otherwise gap is -1 and the slice throws.
        // The step must start with the text before it and end with the text after it.
        var gap = sample.IndexOf(variable, StringComparison.Ordinal);

        return step.StartsWith(sample[..gap], StringComparison.Ordinal)
            && step.EndsWith(sample[(gap + variable.Length)..], StringComparison.Ordinal);
    }
}
