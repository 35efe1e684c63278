/*
 * Holds the installer's user-facing texts, each written once in Polish and once in English, and
 * returns the one that matches the shared Current language at the moment it is read. Fixed texts
 * are read-only properties. Texts that carry counts, sizes, versions, paths or flags are methods.
 * Most of them pass their pair through S; a few, such as Title and Ok, are the same in both
 * languages. The private helpers Number, Culture, VersionSuffix and LocationLine format sizes with
 * the current language's decimal separator and add version or location fragments that disappear
 * when the value is empty. Nothing is cached, so every text read after Current is set follows the
 * new language.
 */
using System.Globalization;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// All strings the installer shows, in Polish and English.
/// </summary>
public static class Strings
{
    /// <summary>
    /// This is the one mutable piece of state here, and both S and Culture read it on every call.
    /// Nothing listens for changes, so text already placed on screen stays in the old language
    /// until it is read again. It starts as Polish, so any text read before a setter runs comes out
    /// in Polish.
    /// </summary>
    public static UiLanguage Current { get; set; } = UiLanguage.Polish;

    /// <summary>
    /// Both texts are built before the choice is made, so interpolated arguments are evaluated for
    /// both languages. Current is read on every call and nothing is cached, so after a language
    /// switch each property returns the new language the next time it is read. Any value other than
    /// Polish yields the English text.
    /// </summary>
    private static string S(string pl, string en) => Current == UiLanguage.Polish ? pl : en;

    /// <summary>
    /// Title does not go through S, so it is the same string in both languages and does not change
    /// when Current is switched.
    /// </summary>
    public static string Title => "Dalnerix ERP Optima SaaS";

    public static string WelcomeHeader => S("Witamy w instalatorze", "Welcome to the installer");
    /// <summary>
    /// The target version 6.0 is written into the text itself rather than passed in. FinishBody, by
    /// contrast, receives the version it shows.
    /// </summary>
    public static string WelcomeHeaderFrom51 => S("Aktualizacja do wersji 6.0", "Update to version 6.0");
    public static string WelcomeBodyFrom51 => S(
        "Dalnerix ERP Optima SaaS zostanie zaktualizowany do wersji 6.0. Firmy i dokumenty są w chmurze i nic się w nich nie zmieni, a ustawienia programu i sterowniki urządzeń (kasa, drukarka fiskalna, terminal) zostaną przeniesione. Potrwa to kilka minut.",
        "Dalnerix ERP Optima SaaS will be updated to version 6.0. Companies and documents are in the cloud and stay unchanged, and the application settings and device drivers (cash register, fiscal printer, terminal) are carried over. It takes a few minutes.");
    public static string WelcomeBody => S(
        "Kreator zainstaluje Dalnerix ERP Optima SaaS na tym komputerze. Program łączy się z usługą Dalnerix ERP Optima Chmura Standard.",
        "This wizard installs Dalnerix ERP Optima SaaS on this computer. The application connects to the Dalnerix ERP Optima Chmura Standard service.");
    /// <summary>
    /// Both texts name both languages; only the order changes. The language in use is named first,
    /// and a reader of either language still finds their own word in the label.
    /// </summary>
    public static string LanguageLabel => S("Język / Language", "Language / Język");
    public static string Location => S("Folder instalacji", "Installation folder");
    public static string Browse => S("Zmień...", "Change...");
    public static string DesktopShortcutLabel => S("Utwórz skrót na pulpicie", "Create a desktop shortcut");

    public static string Summary => S("Podsumowanie", "Summary");
    /// <summary>
    /// action is inserted unchanged into both texts and is not translated here. For the sentence to
    /// stay in one language, the caller has to pass a label that was itself read in the current
    /// language.
    /// </summary>
    public static string SummaryIntro(string action) => S(
        $"Sprawdź ustawienia i kliknij {action}. Potrwa to kilka minut – nie wyłączaj komputera w trakcie.",
        $"Review the settings and click {action}. It takes a few minutes – do not turn off the computer in the meantime.");

    public static string SummaryProduct => S("Produkt", "Product");
    public static string SummaryVersion => S("Wersja", "Version");
    public static string SummaryDirectory => S("Folder", "Folder");

    public static string Installing => S("Instalowanie...", "Installing...");
    public static string Repairing => S("Naprawianie...", "Repairing...");

    /// <summary>
    /// repair is tested before update, so when both flags are true the repair heading wins, and
    /// with both false the heading reports a fresh installation. For example, repair=false with
    /// update=true gives "Update completed" in English.
    /// </summary>
    public static string FinishHeader(bool repair, bool update) =>
        S(repair ? "Naprawa zakończona" : update ? "Aktualizacja zakończona" : "Instalacja zakończona",
          repair ? "Repair completed" : update ? "Update completed" : "Installation completed");

    public static string Updating => S("Aktualizowanie...", "Updating...");

    /// <summary>
    /// This picks one of six sentences using the same order as FinishHeader: repair first, then
    /// update, then a fresh installation, so the heading and body report the same operation.
    /// warnings only drops the closing "ready to use" clause and adds no warning text of its own.
    /// version is inserted as given. For example, repair=false, update=true, warnings=true and
    /// version "6.0" give the sentence ending "has been updated to version 6.0."
    /// </summary>
    public static string FinishBody(bool repair, bool update, bool warnings, string version) => repair
        ? (!warnings
            ? S($"Pliki programu Dalnerix ERP Optima SaaS {version} zostały przywrócone. Program jest gotowy do pracy.",
                $"Dalnerix ERP Optima SaaS {version} files have been restored. The application is ready to use.")
            : S($"Pliki programu Dalnerix ERP Optima SaaS {version} zostały przywrócone.",
                $"Dalnerix ERP Optima SaaS {version} files have been restored."))
        : update
            ? (!warnings
                ? S($"Dalnerix ERP Optima SaaS został zaktualizowany do wersji {version} i jest gotowy do pracy.",
                    $"Dalnerix ERP Optima SaaS has been updated to version {version} and is ready to use.")
                : S($"Dalnerix ERP Optima SaaS został zaktualizowany do wersji {version}.",
                    $"Dalnerix ERP Optima SaaS has been updated to version {version}."))
            : (!warnings
                ? S($"Dalnerix ERP Optima SaaS {version} został zainstalowany i jest gotowy do pracy.",
                    $"Dalnerix ERP Optima SaaS {version} has been installed and is ready to use.")
                : S($"Dalnerix ERP Optima SaaS {version} został zainstalowany.",
                    $"Dalnerix ERP Optima SaaS {version} has been installed."));

    public static string Launch => S("Uruchom program po zakończeniu", "Launch the application when finished");
    public static string LaunchProgram => S("Uruchom program", "Launch the application");
    /// <summary>
    /// folder is inserted as given. The Repair button is named by the literal words "Napraw" and
    /// "Repair" written here, so a change to Repair's text does not carry over into this message.
    /// </summary>
    public static string ProgramMissing(string folder) => S(
        $"Nie znaleziono programu w folderze {folder}. Użyj przycisku Napraw.",
        $"The application was not found in {folder}. Use Repair.");

    public static string Back => S("Wstecz", "Back");
    public static string Next => S("Dalej", "Next");
    public static string Install => S("Instaluj", "Install");
    public static string Update => S("Aktualizuj", "Update");
    public static string Repair => S("Napraw", "Repair");
    /// <summary>
    /// The English text is "Finish" while CloseWindow carries "Close", so the property names do not
    /// match their English labels. Check the text, not the name, when choosing a button.
    /// </summary>
    public static string Close => S("Zakończ", "Finish");
    /// <summary>
    /// OK is the same in both languages, so this text does not go through S.
    /// </summary>
    public static string Ok => "OK";
    public static string Yes => S("Tak", "Yes");
    public static string No => S("Nie", "No");
    public static string Cancel => S("Anuluj", "Cancel");
    public static string CloseWindow => S("Zamknij", "Close");
    /// <summary>
    /// Several messages below quote this label word for word inside typographic quotes:
    /// StaleInstallerFailed, FilesInUse, CloseAppFailed and DesktopRuntimeFailed. Changing Retry's
    /// text does not change those quotations.
    /// </summary>
    public static string Retry => S("Spróbuj ponownie", "Try again");
    public static string Copied => S("Skopiowano", "Copied");
    public static string GoToInstaller => S("Przejdź do instalatora", "Go to the installer");

    public static string AlreadyRunning => S(
        "Okno instalatora jest już otwarte na tym komputerze.",
        "The installer window is already open on this computer.");

    public static string InstallerRunningTitle => S("Instalator jest już uruchomiony", "The installer is already running");
    public static string StaleInstallerTitle => S("Poprzedni instalator nie odpowiada", "The previous installer is not responding");
    public static string NotInstalledTitle => S("Program nie jest zainstalowany", "The application is not installed");
    public static string NewerInstalledTitle => S("Zainstalowana jest nowsza wersja", "A newer version is installed");
    public static string RollbackFailedTitle => S("Nie udało się przywrócić poprzedniej wersji", "The previous version could not be restored");
    public static string OsUnsupportedTitle => S("Ten system nie jest obsługiwany", "This system is not supported");
    public static string PleaseWaitTitle => S("Poczekaj na zakończenie", "Please wait");
    public static string CloseAppFailedTitle => S("Nie udało się zamknąć programu", "The application could not be closed");
    public static string NetFx35RetryTitle => S("Ponowne włączanie .NET Framework 3.5", "Enabling .NET Framework 3.5 again");
    public static string UninstallTitle => S("Odinstalować program?", "Uninstall the application?");

    public static string ErrorTitle => S("Nie udało się dokończyć operacji", "The operation could not be completed");

    /// <summary>
    /// update selects the noun in both languages, so one flag gives matching wording either way.
    /// false means installation.
    /// </summary>
    public static string StoppedTitle(bool update) => S(
        update ? "Przerwano aktualizację" : "Przerwano instalację",
        update ? "The update was stopped" : "The installation was stopped");

    /// <summary>
    /// The text ends in a yes/no question. CloseAndContinue repeats its wording as a short action.
    /// </summary>
    public static string StaleInstaller => S(
        "Poprzednio uruchomiony instalator nie odpowiada i nie ma otwartego okna. Zamknąć go i kontynuować?",
        "The previously started installer is not responding and has no open window. Close it and continue?");

    public static string CloseAndContinue => S("Zamknij go i kontynuuj", "Close it and continue");

    public static string StaleInstallerFailed => S(
        "Nie udało się zamknąć poprzedniego instalatora. Kliknij „Spróbuj ponownie”, a jeśli to nie pomoże, uruchom ponownie komputer.",
        "Could not close the previous installer. Click “Try again”, and if that does not help, restart the computer.");

    public static string FilesInUseTitle => S("Pliki programu są w użyciu", "Program files are in use");

    /// <summary>
    /// Only the first five entries of files are listed, one per line under the header, followed by
    /// a line saying how many were left out. For example, 8 files list five names and then "and 3
    /// more"; exactly 5 files list all five with no extra line. With an empty list, the header is
    /// followed directly by the blank line and the advice. Entries keep the order given, with no
    /// sorting or deduplication here. Count is read twice, once for each language's text.
    /// </summary>
    public static string FilesInUse(IReadOnlyList<string> files) => S(
        "Niektóre pliki obecnej wersji programu są używane przez inny program:\n"
            + string.Join("\n", files.Take(5)) + (files.Count > 5 ? $"\ni jeszcze {files.Count - 5}" : "")
            + "\n\nZamknij programy, które mogą z nich korzystać (np. program kasy fiskalnej lub terminala płatniczego), i kliknij „Spróbuj ponownie”. Jeśli to nie pomoże, uruchom ponownie komputer. Na tym komputerze nic nie zostało zmienione.",
        "Some files of the current version are in use by another program:\n"
            + string.Join("\n", files.Take(5)) + (files.Count > 5 ? $"\nand {files.Count - 5} more" : "")
            + "\n\nClose the programs that may use them (for example the cash register or payment terminal software) and click “Try again”. If that does not help, restart the computer. Nothing has been changed on this computer.");

    public static string NothingToUninstall => S(
        "Dalnerix ERP Optima SaaS nie jest zainstalowany.",
        "Dalnerix ERP Optima SaaS is not installed.");

    public static string UnregisteringDrivers => S("Wyrejestrowywanie sterowników...", "Unregistering drivers...");
    public static string RemovingShortcuts => S("Usuwanie skrótów...", "Removing shortcuts...");
    public static string RemovingFiles => S("Usuwanie plików programu...", "Removing application files...");

    /// <summary>
    /// number and count are printed as given. Nothing ties number to count, so number 0 or a number
    /// above count appears exactly as passed.
    /// </summary>
    public static string ExtractingFiles(int number, int count) =>
        S($"Rozpakowywanie plików programu ({number} z {count})...",
          $"Extracting application files ({number} of {count})...");

    /// <summary>
    /// bytes is divided by 1_048_576.0 as a double and shown by Number with at most one decimal in
    /// the current culture. For example, 3_670_016 bytes give "3.5 MB" in English and "3,5 MB" in
    /// Polish, and 0 bytes give "0 MB".
    /// </summary>
    public static string InstallExtracted(int count, long bytes) =>
        S($"Pliki programu: {count} ({Number(bytes / 1_048_576.0)} MB)",
          $"Application files: {count} ({Number(bytes / 1_048_576.0)} MB)");

    public static string InstallSettingsMoved => S("Ustawienia poprzedniej wersji: przeniesione",
                                                   "Previous version settings: carried over");

    /// <summary>
    /// The count follows a colon, so no noun has to agree with it in either language. Zero prints
    /// as 0. UninstallShortcuts and LeftoverRegistrations use the same form.
    /// </summary>
    public static string InstallDriversMoved(int count) =>
        S($"Sterowniki przeniesione z poprzedniej wersji: {count}",
          $"Drivers carried over from the previous version: {count}");

    /// <summary>
    /// The text is built with + instead of interpolation. A null version concatenates as an empty
    /// string, which gives "Previous version : uninstalled".
    /// </summary>
    public static string InstallLegacyRemoved(string version) =>
        S("Poprzednia wersja " + version + ": odinstalowana",
          "Previous version " + version + ": uninstalled");

    /// <summary>
    /// done and count are printed side by side, so a result such as 3 of 5 shows that some
    /// registrations did not complete. No check ties done to count.
    /// </summary>
    public static string InstallDriversRegistered(int done, int count) =>
        S($"Rejestracja sterowników: {done} z {count}", $"Driver registration: {done} of {count}");

    /// <summary>
    /// Summarizes which shortcut places were created as one result line. The prefix and each place
    /// name are translated separately and then joined.
    /// </summary>
    public static string InstallShortcuts(bool desktop, bool startMenu)
    {
        // Each flag maps either to its translated place name or to null. OfType<string> then drops
        // the nulls, so only the chosen places remain, always with desktop before Start menu.
        var parts = new[] { desktop ? S("pulpit", "desktop") : null, startMenu ? S("menu Start", "Start menu") : null }
            .OfType<string>().ToList();
        // An empty list gives the "none created" wording instead of a bare prefix. For example,
        // desktop=false with startMenu=true gives "Shortcuts: Start menu", and both true give
        // "Shortcuts: desktop, Start menu".
        return S("Skróty: ", "Shortcuts: ") + (parts.Count > 0 ? string.Join(", ", parts) : S("nie utworzono", "none created"));
    }

    public static string InstallEntry => S("Wpis w Ustawieniach > Aplikacje: dodany",
                                           "Entry in Settings > Apps: added");

    /// <summary>
    /// The framework name stays outside S because it is the same in both languages; only the state
    /// word is translated. InstallNetFx35 below follows the same pattern with enabled and disabled.
    /// </summary>
    public static string InstallNetFx48(bool installed) => installed
        ? ".NET Framework 4.8: " + S("zainstalowany", "installed")
        : ".NET Framework 4.8: " + S("niezainstalowany", "not installed");

    public static string InstallNetFx35(bool enabled) => enabled
        ? ".NET Framework 3.5: " + S("włączony", "enabled")
        : ".NET Framework 3.5: " + S("wyłączony", "disabled");

    public static string InstallCleanTitle => S("Wszystkie kroki zakończone powodzeniem",
                                                "All steps completed successfully");
    public static string InstallWarningsTitle => S("Niektóre kroki wymagają uwagi", "Some steps need your attention");

    public static string ThirdPartyLicenses => S("Licencje składników zewnętrznych", "Third-party licenses");
    public static string ThirdPartyIntro => S(
        "Program i instalator korzystają z poniższych składników innych producentów. Każdy z nich jest udostępniany na warunkach wskazanej licencji.",
        "The application and the installer use the third-party components listed below. Each one is provided under the license shown.");

    /// <summary>
    /// This notice ends with a colon and contains no link itself. NetFx48LicenseLinkText holds only
    /// the visible words for a link, not an address.
    /// </summary>
    public static string NetFx48LicenseNotice => S(
        "Instalując .NET Framework 4.8, akceptujesz warunki licencji firmy Microsoft:",
        "By installing .NET Framework 4.8 you accept the Microsoft license terms:");
    public static string NetFx48LicenseLinkText => S("strona .NET Framework 4.8", ".NET Framework 4.8 page");

    public static string WsusConsentTitle => S("Pobrać dodatek od Microsoft?", "Download the component from Microsoft?");
    /// <summary>
    /// The body names the Skip button by the literal text that Skip holds in each language, so the
    /// two have to be changed together. The double newline splits the text into two paragraphs.
    /// </summary>
    public static string WsusConsentBody => S(
        "Instalator włącza dodatek systemu Windows .NET Framework 3.5. Ten komputer pobiera aktualizacje Windows z firmowego serwera, a na tym serwerze nie ma tego dodatku.\n\nInstalator może pobrać dodatek bezpośrednio od Microsoft i zaraz potem przywrócić dotychczasowe ustawienia aktualizacji. Jeśli komputerem opiekuje się informatyk, zapytaj go przed zgodą. Jeśli nie chcesz teraz pobierać dodatku, kliknij Pomiń.",
        "The installer enables the Windows component .NET Framework 3.5. This computer gets Windows updates from your organization's server, and that server does not have this component.\n\nThe installer can download the component directly from Microsoft and restore the previous update settings right after. If an IT specialist looks after this computer, ask them before agreeing. If you do not want to download the component now, click Skip.");
    public static string Allow => S("Zezwól", "Allow");
    public static string Skip => S("Pomiń", "Skip");

    public static string CloseApp => S("Zamknij program", "Close the application");
    public static string CloseAppConfirmTitle => S("Zamknąć program na tym komputerze?", "Close the application on this computer?");
    public static string CloseAppConfirm => S(
        "Dalnerix ERP Optima SaaS zostanie zamknięty na tym komputerze (także u innych zalogowanych użytkowników). Połączenie z Dalnerix ERP Optima zostanie przerwane. Kontynuować?",
        "Dalnerix ERP Optima SaaS will be closed on this computer (also for other signed-in users). The connection to Dalnerix ERP Optima will be interrupted. Continue?");
    public static string CloseAppFailed => S(
        "Nie udało się zamknąć programu. Zamknij go ręcznie i kliknij „Spróbuj ponownie”, a jeśli to nie pomoże, uruchom ponownie komputer.",
        "Could not close the application. Close it manually and click “Try again”, and if that does not help, restart the computer.");
    public static string CheckingApplication => S("Sprawdzanie, czy program jest zamknięty...", "Checking that the application is closed...");

    /// <summary>
    /// name is inserted as given, before the position. For example, a driver name with number 2 and
    /// count 4 reads "Unregistering driver &lt;name&gt; (2 of 4)...". No check ties number to
    /// count.
    /// </summary>
    public static string UnregisteringDriver(string name, int number, int count) =>
        S($"Wyrejestrowywanie sterownika {name} ({number} z {count})...",
          $"Unregistering driver {name} ({number} of {count})...");

    /// <summary>
    /// Same position format as ExtractingFiles, "number of count". The values are printed
    /// unchecked.
    /// </summary>
    public static string RemovingFilesProgress(int number, int count) =>
        S($"Usuwanie plików programu ({number} z {count})...",
          $"Removing application files ({number} of {count})...");

    public static string RemovingEntry => S("Usuwanie wpisu z listy programów Windows...",
                                            "Removing the entry from the Windows apps list...");
    public static string RemovingFolder => S("Usuwanie folderu programu...", "Removing the application folder...");
    public static string VerifyingUninstall => S("Sprawdzanie, czy wszystko zostało usunięte...",
                                                 "Checking that everything has been removed...");

    /// <summary>
    /// This mirrors InstallDriversRegistered for removal: done next to count, so a partial result
    /// is visible in the numbers.
    /// </summary>
    public static string UninstallDrivers(int done, int count) =>
        S($"Wyrejestrowanie sterowników: {done} z {count}", $"Driver unregistration: {done} of {count}");

    /// <summary>
    /// This is fixed wording for the case where nothing is registered. UninstallDrivers(0, 0) would
    /// instead print "0 of 0".
    /// </summary>
    public static string UninstallNoDrivers => S("Sterowniki: brak zarejestrowanych", "Drivers: none registered");

    public static string UninstallShortcuts(int count) => S($"Usunięte skróty: {count}", $"Shortcuts removed: {count}");

    /// <summary>
    /// Same size conversion as InstallExtracted: bytes over 1_048_576.0, formatted by Number. For
    /// example, 15_728_640 bytes give "15 MB".
    /// </summary>
    public static string UninstallFiles(int count, long bytes) =>
        S($"Usunięte pliki programu: {count} ({Number(bytes / 1_048_576.0)} MB)",
          $"Application files removed: {count} ({Number(bytes / 1_048_576.0)} MB)");

    public static string UninstallEntry => S("Wpis w Ustawieniach > Aplikacje: usunięty",
                                             "Entry in Settings > Apps: removed");

    /// <summary>
    /// directory is concatenated as given. A null directory leaves "Folder : removed".
    /// UninstallFolderLater below builds its text the same way.
    /// </summary>
    public static string UninstallFolder(string directory) => S("Folder " + directory + ": usunięty",
                                                                "Folder " + directory + ": removed");

    public static string UninstallFolderLater(string directory) => S("Folder " + directory + ": zostanie usunięty po zamknięciu tego okna",
                                                                     "Folder " + directory + ": will be removed when this window closes");

    public static string UninstallCleanTitle => S("Program usunięty w całości", "The application has been removed completely");
    public static string UninstallLeftoversTitle => S("Części elementów nie udało się usunąć",
                                                      "Some items could not be removed");

    /// <summary>
    /// The count of registrations still present after removal, shown after a colon like the other
    /// count lines.
    /// </summary>
    public static string LeftoverRegistrations(int count) => S($"Pozostałe rejestracje sterowników: {count}",
                                                               $"Remaining driver registrations: {count}");

    public static string LeftoverEntry => S("Wpis w Ustawieniach > Aplikacje: nadal obecny", "Entry in Settings > Apps: still present");
    public static string LeftoverShortcuts => S("Skróty programu: nadal obecne", "Application shortcuts: still present");

    /// <summary>
    /// path is appended after the label as given, with no quoting, so a path containing spaces is
    /// shown as is.
    /// </summary>
    public static string UninstallLog(string path) => S("Pełny log: " + path, "Full log: " + path);

    public static string Uninstall => S("Odinstaluj", "Uninstall");
    public static string UninstallConfirm => S(
        "Czy odinstalować Dalnerix ERP Optima SaaS? Program, jego skróty i sterowniki zostaną usunięte z tego komputera.",
        "Uninstall Dalnerix ERP Optima SaaS? The application, its shortcuts and drivers will be removed from this computer.");

    /// <summary>
    /// update picks the noun, and the question mark is appended after it in both languages. The
    /// nouns match those used in StoppedTitle.
    /// </summary>
    public static string StopTitle(bool update) => S("Przerwać " + (update ? "aktualizację" : "instalację") + "?",
                                                     "Stop the " + (update ? "update" : "installation") + "?");

    public static string ConfirmExitBody => S(
        "Na tym komputerze nic jeszcze nie zostało zmienione. Czy zamknąć instalator?",
        "Nothing has been changed on this computer yet. Close the installer?");

    /// <summary>
    /// This is the variant for a machine still on 5.1. Like WelcomeBodyFrom51, it writes the
    /// version numbers into the text instead of taking them as arguments.
    /// </summary>
    public static string ConfirmExitBodyFrom51 => S(
        "Na tym komputerze nic jeszcze nie zostało zmienione – wersja 5.1 działa dalej. Aktualizacja zostanie zaproponowana przy następnym uruchomieniu programu. Czy zamknąć instalator?",
        "Nothing has been changed on this computer yet – version 5.1 keeps working. The update will be offered again the next time the application starts. Close the installer?");

    public static string InstallInProgress => S("Trwa operacja. Poczekaj na jej zakończenie.",
                                                "An operation is in progress. Please wait until it finishes.");

    /// <summary>
    /// hasPrevious only decides how the text ends: with the previous version restored, or with the
    /// program not installed. The opening about finishing the current step is the same in both.
    /// </summary>
    public static string CancelInstallBody(bool hasPrevious) => hasPrevious
        ? S("Instalator dokończy bieżący krok (np. instalację .NET od Microsoft, której nie można przerwać w połowie) i przywróci poprzednią wersję programu.",
            "The installer finishes the current step (for example the .NET installation from Microsoft, which cannot be stopped halfway) and restores the previous version of the program.")
        : S("Instalator dokończy bieżący krok (np. instalację .NET od Microsoft, której nie można przerwać w połowie) i nie zainstaluje programu.",
            "The installer finishes the current step (for example the .NET installation from Microsoft, which cannot be stopped halfway) and does not install the program.");

    public static string StopInstall => S("Przerwij", "Stop");
    public static string MoreBelow => S("Przewiń, aby zobaczyć resztę", "Scroll to see the rest");
    public static string ContinueInstall => S("Kontynuuj", "Continue");
    public static string Cancelling => S("Przerywanie... czekam na zakończenie bieżącego kroku",
                                         "Stopping... waiting for the current step to finish");
    public static string CancelInProgress => S("Instalacja jest przerywana. Poczekaj na zakończenie bieżącego kroku.",
                                               "The installation is being stopped. Please wait for the current step to finish.");

    /// <summary>
    /// hasPrevious chooses between "previous version unchanged" and "not installed".
    /// InstallCanceledRestored below takes no flag because it only covers the case where a previous
    /// version was put back.
    /// </summary>
    public static string InstallCanceledUnchanged(bool hasPrevious) => S(
        hasPrevious ? "Instalacja została przerwana. Poprzednia wersja programu pozostała bez zmian."
                    : "Instalacja została przerwana. Program nie został zainstalowany.",
        hasPrevious ? "The installation was stopped. The previous version of the program was not changed."
                    : "The installation was stopped. The program was not installed.");

    public static string InstallCanceledRestored => S("Instalacja została przerwana. Przywrócono poprzednią wersję programu.",
                                                      "The installation was stopped. The previous version of the program was restored.");

    /// <summary>
    /// The Repair choice is named by the literal words "Napraw" and "Repair", as in ProgramMissing,
    /// so it does not follow changes to the Repair property.
    /// </summary>
    public static string FrameworksSkippedAfterCancel => S(
        "Program jest zainstalowany. Instalację .NET Framework 4.8 i 3.5 pominięto po przerwaniu – uruchom instalator ponownie i wybierz Napraw.",
        "The program is installed. .NET Framework 4.8 and 3.5 were skipped after the stop – run the installer again and choose Repair.");

    public static string RemovingPrevious => S("Zastępowanie poprzedniej wersji...", "Replacing the previous version...");
    public static string CreatingShortcuts => S("Tworzenie skrótów...", "Creating shortcuts...");
    public static string SavingInstallInfo => S("Zapisywanie informacji o instalacji...", "Saving installation details...");
    public static string Done => S("Gotowe.", "Done.");

    public static string MissingPayload => S("Instalator nie zawiera plików programu.",
                                             "The installer does not contain the application files.");

    public static string AppRunning => S("Dalnerix ERP Optima SaaS jest uruchomiony. Zamknij program i spróbuj ponownie.",
                                         "Dalnerix ERP Optima SaaS is running. Close the application and try again.");

    public static string RunFromInstallFolder => S("Uruchom instalator spoza folderu programu.",
                                                   "Run the installer from outside the application folder.");

    public static string StartMenuShortcutLabel => S("Utwórz skrót w menu Start", "Create a Start menu shortcut");

    /// <summary>
    /// payload comes first and installed goes in parentheses. For example, ("6.0", "5.1") gives
    /// "6.0 (installed: 5.1)" in English. NewerInstalled takes the same two values in the opposite
    /// order.
    /// </summary>
    public static string VersionWithInstalled(string payload, string installed) => S(
        $"{payload} (zainstalowana: {installed})", $"{payload} (installed: {installed})");

    public static string SummaryDesktop => S("Skrót na pulpicie", "Desktop shortcut");
    public static string SummaryStartMenu => S("Skrót w menu Start", "Start menu shortcut");
    public static string SummaryDisk => S("Miejsce na dysku", "Disk space");
    public static string SummaryProgram => S("Program", "Application");
    /// <summary>
    /// These texts start in lower case and end without a full stop, like the other status values
    /// here (ProgramNotRunning, NetFx48Installed, NetFx35Enabled). They can stand after a label
    /// rather than as sentences.
    /// </summary>
    public static string ProgramRunning => S("uruchomiony – zamknij go przed instalacją",
                                             "running – close it before installing");
    /// <summary>
    /// The Update button is named by the literal words "Aktualizuj" and "Update", the same texts
    /// that Update holds. Changing one does not change the other.
    /// </summary>
    public static string ProgramClosesOnUpdate => S("uruchomiony – zostanie zamknięty po kliknięciu Aktualizuj",
                                                     "running – it will be closed when you click Update");
    /// <summary>
    /// count is shown in parentheses after the phrase, so no noun has to agree with it. For
    /// example, 2 gives "in use by other users of this computer (2)".
    /// </summary>
    public static string ProgramRunningForOtherUsers(int count) => S(
        $"używany przez innych użytkowników tego komputera ({count}) – poproś ich o zamknięcie programu",
        $"in use by other users of this computer ({count}) – ask them to close the application");

    public static string AppRunningForOtherUsers => S(
        "Dalnerix ERP Optima SaaS jest używany przez innych użytkowników tego komputera. Poproś ich o zamknięcie programu i spróbuj ponownie.",
        "Dalnerix ERP Optima SaaS is in use by other users of this computer. Ask them to close the application and try again.");

    public static string InstallerRunningOtherUser => S(
        "Instalator Dalnerix ERP Optima SaaS jest już uruchomiony przez innego użytkownika tego komputera. Poczekaj, aż skończy, i spróbuj ponownie.",
        "The Dalnerix ERP Optima SaaS installer is already running for another user of this computer. Wait until it finishes and try again.");

    public static string ProgramNotRunning => S("nie jest uruchomiony", "not running");
    /// <summary>
    /// These hold the same words as Yes and No above, under separate names, so either pair can be
    /// reworded without affecting the other.
    /// </summary>
    public static string YesValue => S("Tak", "Yes");
    public static string NoValue => S("Nie", "No");
    public static string NetFx48Installed => S("zainstalowany", "installed");

    public static string NetFx48WillInstall => S("brak – zostanie zainstalowany (może być potrzebne ponowne uruchomienie komputera)",
                                                 "missing – will be installed (a restart may be required)");

    /// <summary>
    /// The option name --skip-netfx48 is written into both texts unchanged and is not translated.
    /// </summary>
    public static string NetFx48Skipped => S("brak – pominięty parametrem --skip-netfx48",
                                             "missing – skipped with --skip-netfx48");
    public static string NetFx35Enabled => S("włączony", "enabled");
    public static string NetFx35Option => S("Włącz .NET Framework 3.5", "Enable .NET Framework 3.5");

    /// <summary>
    /// This label is not translated. InstallDesktopRuntime and InstallDesktopRuntimeUnverified use
    /// it as their prefix. CheckingDesktopRuntime, DesktopRuntimeUnverified and
    /// DesktopRuntimeFailed repeat the same name as literal text instead of reading this property.
    /// </summary>
    public static string DesktopRuntimeLabel => ".NET 10 Desktop Runtime";
    /// <summary>
    /// version is printed through Version.ToString, which shows as many components as the object
    /// defines. For example, a Version built from 10, 0 and 1 prints as "10.0.1".
    /// </summary>
    public static string DesktopRuntimeInstalled(Version version) => S(
        $"zainstalowany {version} – zostanie zaktualizowany, jeśli Microsoft wydał nowszą poprawkę",
        $"installed {version} – it will be updated if Microsoft has released a newer patch");
    public static string DesktopRuntimeWillInstall => S(
        "brak – zostanie pobrany od Microsoft i zainstalowany (ok. 60 MB)",
        "missing – it will be downloaded from Microsoft and installed (about 60 MB)");
    /// <summary>
    /// Progress line for the runtime download. The version comes in as a Version object, and the
    /// amounts are raw byte counts converted here.
    /// </summary>
    public static string DownloadingDesktopRuntime(Version version, long received, long? total)
    {
        string pl;
        string en;

        // The pattern total is > 0 matches only a non-null, positive total. An unknown length
        // (null) or a reported length of 0 therefore falls through to the shorter form, which
        // shows only the amount received.
        if (total is > 0)
        {
            // Both amounts are divided by 1_048_576 in integer arithmetic, so whole megabytes are
            // shown and any fraction is dropped. For example, received 31_457_280 and total
            // 62_914_560 give "(30 of 60 MB)". Less than 1 MB received shows as 0.
            pl = $"Pobieranie .NET {version} od Microsoft ({received / 1_048_576} z {total / 1_048_576} MB)...";
            en = $"Downloading .NET {version} from Microsoft ({received / 1_048_576} of {total / 1_048_576} MB)...";
        }
        else
        {
            // For example, received 5_242_880 with total null gives "(5 MB)".
            pl = $"Pobieranie .NET {version} od Microsoft ({received / 1_048_576} MB)...";
            en = $"Downloading .NET {version} from Microsoft ({received / 1_048_576} MB)...";
        }

        return S(pl, en);
    }
    public static string InstallingDesktopRuntime(Version version) => S(
        $"Instalowanie .NET {version} – może potrwać kilka minut...",
        $"Installing .NET {version} – this may take a few minutes...");
    public static string CheckingDesktopRuntime => S("Sprawdzanie .NET 10 Desktop Runtime...",
                                                     "Checking .NET 10 Desktop Runtime...");
    /// <summary>
    /// Only the word in parentheses goes through S; the label and the version are the same in both
    /// languages. installedNow chooses between "installed now" and "up to date".
    /// </summary>
    public static string InstallDesktopRuntime(Version version, bool installedNow) =>
        $"{DesktopRuntimeLabel}: {version} ({(installedNow ? S("zainstalowany teraz", "installed now") : S("aktualny", "up to date"))})";
    /// <summary>
    /// Same layout as InstallDesktopRuntime, with a fixed note that no newer patch was checked
    /// instead of a state chosen by a flag.
    /// </summary>
    public static string InstallDesktopRuntimeUnverified(Version version) =>
        $"{DesktopRuntimeLabel}: {version} ({S("nie sprawdzono nowszej poprawki", "newer patch not checked")})";
    public static string DesktopRuntimeUnverified(Version version) => S(
        $"Nie udało się sprawdzić, czy jest nowsza poprawka .NET 10 Desktop Runtime (brak połączenia z serwerem Microsoft). Program używa zainstalowanej wersji {version}.",
        $"Could not check whether a newer patch of .NET 10 Desktop Runtime is available (no connection to the Microsoft server). The application uses the installed version {version}.");
    public static string DesktopRuntimeFailed => S(
        "Nie udało się pobrać lub zainstalować .NET 10 Desktop Runtime, którego wymaga Dalnerix ERP Optima SaaS. Na tym komputerze nic nie zostało zmienione. Sprawdź połączenie z internetem (adres builds.dotnet.microsoft.com musi być dostępny) i kliknij „Spróbuj ponownie”. Jeśli błąd się powtórzy, skontaktuj się z pomocą techniczną: support.example.",
        "Could not download or install .NET 10 Desktop Runtime, which Dalnerix ERP Optima SaaS requires. Nothing has been changed on this computer. Check the internet connection (builds.dotnet.microsoft.com must be reachable) and click “Try again”. If the error persists, contact technical support: support.example.");

    public static string RegisteringDrivers => S("Rejestrowanie sterowników...", "Registering drivers...");
    public static string EnablingNetFx35 => S("Włączanie .NET Framework 3.5...", "Enabling .NET Framework 3.5...");
    public static string DownloadingNetFx48 => S("Pobieranie .NET Framework 4.8...", "Downloading .NET Framework 4.8...");
    public static string InstallingNetFx48 => S("Instalowanie .NET Framework 4.8...", "Installing .NET Framework 4.8...");

    /// <summary>
    /// Same rule as DownloadingDesktopRuntime: a known positive total shows "received of total",
    /// otherwise only the received amount, both in whole megabytes rounded down. The framework name
    /// here is fixed and no version is passed. For example, received 104_857_600 with total null
    /// gives "(100 MB)".
    /// </summary>
    public static string DownloadingNetFx48Progress(long received, long? total)
    {
        string pl;
        string en;

        if (total is > 0)
        {
            pl = $"Pobieranie .NET Framework 4.8 od Microsoft ({received / 1_048_576} z {total / 1_048_576} MB)...";
            en = $"Downloading .NET Framework 4.8 from Microsoft ({received / 1_048_576} of {total / 1_048_576} MB)...";
        }
        else
        {
            pl = $"Pobieranie .NET Framework 4.8 od Microsoft ({received / 1_048_576} MB)...";
            en = $"Downloading .NET Framework 4.8 from Microsoft ({received / 1_048_576} MB)...";
        }

        return S(pl, en);
    }

    /// <summary>
    /// time is a string already formatted by the caller and is only placed into the text. Its
    /// position differs by language: after "trwa" in Polish and before "elapsed" in English.
    /// </summary>
    public static string StepElapsed(string time) => S("trwa " + time, time + " elapsed");
    /// <summary>
    /// The text starts with the separator " · ", so it is a fragment that follows another text
    /// rather than a standalone line. minutes is printed as an integer.
    /// </summary>
    public static string StepUsually(int minutes) => S($" · zwykle do {minutes} min", $" · usually up to {minutes} min");

    /// <summary>
    /// log is appended at the very end of the sentence, so a long path does not split the message.
    /// </summary>
    public static string TakingLonger(string log) => S(
        "To trwa dłużej niż zwykle. Instalacja nadal działa, nie zamykaj okna. Szczegóły w logu: " + log,
        "This is taking longer than usual. The installation is still running, do not close the window. Details in the log: " + log);

    public static string NetFx35Failed => S(
        "Nie udało się włączyć .NET Framework 3.5. Spróbuj ponownie przyciskiem poniżej. Jeśli to nie pomoże, poproś administratora komputera o włączenie .NET Framework 3.5 w funkcjach systemu Windows albo skontaktuj się z pomocą techniczną: support.example.",
        "Could not enable .NET Framework 3.5. Try again with the button below. If that does not help, ask the computer's administrator to enable .NET Framework 3.5 in Windows features, or contact technical support: support.example.");

    /// <summary>
    /// This is the same message as NetFx35Failed minus the invitation to try again with the button.
    /// It leaves only the administrator and support route.
    /// </summary>
    public static string NetFx35FailedFinal => S(
        "Nie udało się włączyć .NET Framework 3.5. Poproś administratora komputera o włączenie .NET Framework 3.5 w funkcjach systemu Windows albo skontaktuj się z pomocą techniczną: support.example.",
        "Could not enable .NET Framework 3.5. Ask the computer's administrator to enable .NET Framework 3.5 in Windows features, or contact technical support: support.example.");

    public static string NetFx48Failed => S(
        "Nie udało się zainstalować .NET Framework 4.8. Pobierz go ze strony Microsoft: https://dotnet.microsoft.com/download/dotnet-framework/net48",
        "Could not install .NET Framework 4.8. Download it from Microsoft: https://dotnet.microsoft.com/download/dotnet-framework/net48");

    public static string RestartRequiredBody => S(
        "Przed użyciem kasy fiskalnej, drukarki fiskalnej lub terminala płatniczego uruchom ponownie komputer.",
        "Restart the computer before using a cash register, fiscal printer or payment terminal.");
    public static string RestartNow => S("Uruchom ponownie komputer", "Restart computer");

    /// <summary>
    /// The two sizes use different precision. requiredBytes becomes whole megabytes by integer
    /// division, while freeBytes becomes gigabytes with one decimal through Number. For example,
    /// 157_286_400 required and 2_684_354_560 free give "about 150 MB required, 2.5 GB free" in
    /// English and "2,5" in Polish.
    /// </summary>
    public static string DiskSpace(long requiredBytes, long freeBytes) => S(
        $"wymagane ok. {requiredBytes / 1_048_576} MB, wolne {Number(freeBytes / 1_073_741_824.0)} GB",
        $"about {requiredBytes / 1_048_576} MB required, {Number(freeBytes / 1_073_741_824.0)} GB free");

    /// <summary>
    /// version is concatenated as given. It sits at the end in Polish and right after the product
    /// name, before "detected", in English.
    /// </summary>
    public static string DetectedTitle(string version) => S(
        "Wykryto Dalnerix ERP Optima SaaS " + version, "Dalnerix ERP Optima SaaS " + version + " detected");

    /// <summary>
    /// legacy chooses between the 5.1-to-6.0 wording, which names the devices whose drivers are
    /// carried over, and a general replacement wording that says settings and drivers are kept.
    /// </summary>
    public static string DetectedBody(bool legacy) => S(
        legacy
            ? "Wersja 5.1 zostanie zastąpiona wersją 6.0. Ustawienia i sterowniki urządzeń (kasa, drukarka fiskalna, terminal) zostaną przeniesione."
            : "Zainstalowana wersja zostanie zastąpiona. Ustawienia i sterowniki zostaną zachowane.",
        legacy
            ? "Version 5.1 will be replaced with version 6.0. Settings and device drivers (cash register, fiscal printer, terminal) are carried over."
            : "The installed version will be replaced. Settings and drivers are kept.");

    public static string MaintenanceHeader => S("Program jest zainstalowany", "The application is installed");

    public static string RepairDescriptionText => S(
        "Wgrywa pliki programu od nowa. Ustawienia, logi, sterowniki i skróty zostają.",
        "Copies the application files again. Settings, logs, drivers and shortcuts are kept.");

    public static string UpdateDescriptionText => S(
        "Instaluje nowszą wersję z tego instalatora. Ustawienia, logi, sterowniki i skróty zostają.",
        "Installs the newer version from this installer. Settings, logs, drivers and shortcuts are kept.");

    public static string UninstallDescriptionText => S(
        "Usuwa program, skróty i sterowniki z tego komputera.",
        "Removes the application, shortcuts and drivers from this computer.");

    public static string Uninstalling => S("Odinstalowywanie...", "Uninstalling...");
    public static string UninstalledHeader => S("Deinstalacja zakończona", "Uninstall completed");
    public static string UninstalledBody => S(
        "Dalnerix ERP Optima SaaS został usunięty z tego komputera.",
        "Dalnerix ERP Optima SaaS has been removed from this computer.");

    /// <summary>
    /// The three values go on three lines separated by "\n", in the order installed version,
    /// folder, then installer's version. They are inserted as given.
    /// </summary>
    public static string MaintenanceBody(string installed, string location, string payload) => S(
        $"Zainstalowana wersja: {installed}\nFolder: {location}\nWersja w instalatorze: {payload}",
        $"Installed version: {installed}\nFolder: {location}\nVersion in this installer: {payload}");

    public static string InstallFailedAfterRemoval => S(
        "Aktualizacja nie powiodła się, a poprzedniej wersji nie było czego przywrócić. Spróbuj ponownie. Jeśli błąd się powtórzy, skontaktuj się z pomocą techniczną: support.example.",
        "The update failed and there was no previous version to restore. Try again. If the error persists, contact technical support: support.example.");
    public static string UpdateRolledBack => S(
        "Aktualizacja nie powiodła się. Przywrócono poprzednią wersję Dalnerix ERP Optima SaaS razem ze sterownikami – możesz dalej z niej korzystać. Spróbuj ponownie teraz albo później. Jeśli błąd się powtórzy, skontaktuj się z pomocą techniczną: support.example.",
        "The update failed. The previous version of Dalnerix ERP Optima SaaS has been restored together with the drivers – you can keep using it. Try again now or later. If the error persists, contact technical support: support.example.");
    /// <summary>
    /// backup is concatenated into the middle of the sentence as given. It is the only place in
    /// this text where the location of the kept copy appears.
    /// </summary>
    public static string RollbackFailed(string backup) => S(
        "Aktualizacja nie powiodła się i nie udało się automatycznie przywrócić poprzedniej wersji. Kopia poprzedniej wersji jest w folderze " + backup + ". Skontaktuj się z pomocą techniczną: support.example.",
        "The update failed and the previous version could not be restored automatically. A copy of the previous version is in " + backup + ". Contact technical support: support.example.");

    public static string InterruptedUpdateBlockedTitle => S("Zamknij program, aby dokończyć", "Close the application to continue");
    public static string InterruptedUpdateBlocked => S(
        "Poprzednia aktualizacja została przerwana, a Dalnerix ERP Optima SaaS jest uruchomiony na tym komputerze (także u innych użytkowników). Zamknij program wszędzie i uruchom instalator ponownie, aby przywrócić poprzednią wersję. Na tym komputerze nic nie zostało zmienione.",
        "The previous update was interrupted and Dalnerix ERP Optima SaaS is running on this computer (also for other users). Close the application everywhere and start the installer again to restore the previous version. Nothing has been changed on this computer.");

    public static string InterruptedUpdateRestoredTitle => S("Przywrócono poprzednią wersję", "Previous version restored");
    /// <summary>
    /// An empty version leaves out both the number and the space before it. This check reads
    /// version.Length directly, unlike VersionSuffix, so version must not be null.
    /// </summary>
    public static string InterruptedUpdateRestored(string version) => S(
        "Poprzednia aktualizacja została przerwana (np. przez wyłączenie komputera). Przywrócono poprzednią wersję programu" + (version.Length > 0 ? " " + version : "") + ". Możesz teraz zaktualizować program ponownie.",
        "The previous update was interrupted (for example, the computer was turned off). The previous version of the application" + (version.Length > 0 ? " " + version : "") + " has been restored. You can now update the application again.");

    public static string UnexpectedError => S(
        "Wystąpił nieoczekiwany błąd. Szczegóły zapisano w logu instalatora. Jeśli błąd się powtórzy, skontaktuj się z pomocą techniczną: support.example.",
        "An unexpected error occurred. The details were saved in the installer log. If the error persists, contact technical support: support.example.");
    public static string BackupFailed => S(
        "Nie udało się utworzyć kopii zapasowej poprzedniej wersji (np. za mało miejsca na dysku). Nic nie zostało zmienione – poprzednia wersja działa jak dotąd. Zwolnij miejsce na dysku i spróbuj ponownie.",
        "Could not back up the previous version (for example, not enough disk space). Nothing has been changed – the previous version works as before. Free up disk space and try again.");
    public static string BackingUpPrevious => S("Tworzenie kopii zapasowej poprzedniej wersji...", "Backing up the previous version...");
    public static string RestoringPrevious => S("Przywracanie poprzedniej wersji...", "Restoring the previous version...");
    public static string CopyDetails => S("Kopiuj szczegóły", "Copy details");
    public static string OpenLogFolder => S("Otwórz folder z logiem", "Open the log folder");
    public static string RetryNetFx35 => S("Spróbuj włączyć .NET 3.5 ponownie", "Try to enable .NET 3.5 again");
    public static string NetFx35ConsentDeclined => S(
        "Bez zgody na pobranie dodatku od firmy Microsoft nie można włączyć .NET Framework 3.5 na tym komputerze. Możesz spróbować ponownie i wyrazić zgodę albo poprosić administratora komputera o włączenie .NET Framework 3.5.",
        "Without consent to download the component from Microsoft, .NET Framework 3.5 cannot be enabled on this computer. You can try again and give consent, or ask the computer's administrator to enable .NET Framework 3.5.");
    /// <summary>
    /// enabled is checked first, so retryLeft matters only when enabling failed. It then chooses
    /// between a short "still could not be enabled" and the final text that says further attempts
    /// will not help.
    /// </summary>
    public static string NetFx35Retried(bool enabled, bool retryLeft) => enabled
        ? S(".NET Framework 3.5 został włączony.", ".NET Framework 3.5 has been enabled.")
        : retryLeft
            ? S("Nadal nie udało się włączyć .NET Framework 3.5.", ".NET Framework 3.5 still could not be enabled.")
            : S("Nadal nie udało się włączyć .NET Framework 3.5. Kolejne próby nie pomogą. Poproś administratora komputera o włączenie .NET Framework 3.5 w funkcjach systemu Windows albo skontaktuj się z pomocą techniczną: support.example.",
                ".NET Framework 3.5 still could not be enabled. Further attempts will not help. Ask the computer's administrator to enable .NET Framework 3.5 in Windows features, or contact technical support: support.example.");
    /// <summary>
    /// directory is concatenated into the sentence as given. The message ends with advice to close
    /// other programs and retry.
    /// </summary>
    public static string UninstallIncomplete(string directory) => S(
        "Nie udało się usunąć wszystkich plików z folderu " + directory + ". Zamknij programy, które mogą ich używać, i spróbuj ponownie.",
        "Some files in " + directory + " could not be removed. Close applications that may use them and try again.");

    /// <summary>
    /// installed comes first and payload second, the opposite order to VersionWithInstalled. Both
    /// values are printed as given, without any comparison here.
    /// </summary>
    public static string NewerInstalled(string installed, string payload) => S(
        $"Zainstalowana jest nowsza wersja ({installed}) niż ta w instalatorze ({payload}). Instalacja starszej wersji nie jest możliwa.",
        $"A newer version ({installed}) is installed than the one in this installer ({payload}). Installing an older version is not possible.");

    /// <summary>
    /// The text starts with two newlines, so it is meant to be appended to another message, leaving
    /// a blank line before the path.
    /// </summary>
    public static string LogHint(string path) => S("\n\nSzczegóły: " + path, "\n\nDetails: " + path);

    /// <summary>
    /// VersionSuffix adds " (version 5.1)" or its Polish form when a version is given, and adds
    /// nothing for a null or empty version. The sentence reads correctly either way.
    /// </summary>
    public static string LegacyUninstallFailed(string version) => S(
        "Nie udało się odinstalować poprzedniej wersji Dalnerix ERP Optima SaaS" + VersionSuffix("wersja", version)
            + ". Odinstaluj ją w Ustawieniach systemu Windows (Aplikacje) i uruchom instalator ponownie.",
        "The previous version of Dalnerix ERP Optima SaaS" + VersionSuffix("version", version)
            + " could not be uninstalled. Uninstall it in Windows Settings (Apps) and run the installer again.");

    public static string ExistingTitle => S("Wykryto istniejącą instalację", "Existing installation detected");
    public static string RepairTitle => S("Zainstalowana jest ta sama wersja", "The same version is already installed");

    /// <summary>
    /// system is appended on its own line after the list of requirements. It is inserted as given.
    /// </summary>
    public static string OsRequirement(string system) => S(
        "Dalnerix ERP Optima SaaS wymaga 64-bitowego systemu: Windows 11 (x64 lub ARM64), Windows 10 w wersji 1607 lub nowszej (x64) albo Windows Server 2019 lub nowszego. Nie są obsługiwane: systemy 32-bitowe (x86), Windows 8.1 i starsze, Windows 10 starszy niż wersja 1607, Windows 10 na procesorach ARM oraz Windows Server 2016 i starsze.\nTen komputer: " + system,
        "Dalnerix ERP Optima SaaS requires a 64-bit system: Windows 11 (x64 or ARM64), Windows 10 version 1607 or newer (x64) or Windows Server 2019 or newer. Not supported: 32-bit (x86) systems, Windows 8.1 and older, Windows 10 older than version 1607, Windows 10 on ARM processors and Windows Server 2016 and older.\nThis computer: " + system);

    public static string Windows10Title => S("Windows 10 nie jest już wspierany", "Windows 10 is no longer supported");
    public static string Windows10Body => S(
        "14 października 2025 r. firma Microsoft zakończyła wsparcie dla systemu Windows 10. Komputer bez programu rozszerzonych aktualizacji zabezpieczeń (ESU) nie otrzymuje już aktualizacji zabezpieczeń.\n\nDalnerix ERP Optima SaaS można zainstalować na Windows 10, ale ta konfiguracja nie jest wspierana. Zalecamy przejście na Windows 11.",
        "Microsoft ended support for Windows 10 on October 14, 2025. Without the Extended Security Updates (ESU) program, the computer no longer receives security updates.\n\nDalnerix ERP Optima SaaS can be installed on Windows 10, but this configuration is not supported. We recommend upgrading to Windows 11.");
    public static string ContinueAnyway => S("Kontynuuj mimo to", "Continue anyway");

    /// <summary>
    /// requiredBytes becomes whole megabytes by integer division. For example, 209_715_200 gives
    /// "about 200 MB". drive is inserted as given.
    /// </summary>
    public static string NotEnoughSpace(string drive, long requiredBytes) => S(
        $"Za mało wolnego miejsca na dysku {drive} – potrzeba ok. {requiredBytes / 1_048_576} MB (razem z kopią zapasową poprzedniej wersji). Zwolnij miejsce i spróbuj ponownie.",
        $"Not enough free space on drive {drive} – about {requiredBytes / 1_048_576} MB is needed (including the backup of the previous version). Free up space and try again.");

    /// <summary>
    /// Both optional parts disappear on empty input. For example, version "5.1" with an empty
    /// location gives "The application is already installed (version 5.1)." followed directly by
    /// the line about replacing. With a location, a "Location:" line sits between the two.
    /// </summary>
    public static string ExistingBody(string version, string location) => S(
        $"Program jest już zainstalowany{VersionSuffix("wersja", version)}.{LocationLine("Lokalizacja", location)}\nKontynuacja zastąpi zainstalowaną wersję.",
        $"The application is already installed{VersionSuffix("version", version)}.{LocationLine("Location", location)}\nContinuing replaces the installed version.");

    /// <summary>
    /// An empty label is passed to VersionSuffix, so only the bare number appears. For example,
    /// "6.0" gives "The same version (6.0) is already installed.", and an empty version gives "The
    /// same version is already installed."
    /// </summary>
    public static string RepairBody(string version) => S(
        $"Ta sama wersja{VersionSuffix("", version)} jest już zainstalowana. Możesz naprawić instalację: pliki programu zostaną wgrane ponownie.",
        $"The same version{VersionSuffix("", version)} is already installed. You can repair the installation: the application files will be copied again.");

    /// <summary>
    /// Formats with at most one decimal digit, dropping it when it would be zero, and uses the
    /// decimal separator of the current language. For example, 3.5 gives "3,5" in Polish and "3.5"
    /// in English, while 10.0 gives "10".
    /// </summary>
    private static string Number(double value) => value.ToString("0.#", Culture);

    /// <summary>
    /// Resolves to pl-PL for Polish and en-US for any other value, through
    /// CultureInfo.GetCultureInfo, which returns a cached read-only culture. It is looked up again
    /// on each access rather than stored, so it follows Current.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.GetCultureInfo(Current == UiLanguage.Polish ? "pl-PL" : "en-US");

    /// <summary>
    /// Returns an empty string for a null or empty version, so callers can append it
    /// unconditionally. Otherwise it wraps the version in parentheses with a leading space,
    /// preceded by the label and a space when the label is not empty. For example, ("version",
    /// "5.1") gives " (version 5.1)" and ("", "5.1") gives " (5.1)".
    /// </summary>
    private static string VersionSuffix(string label, string version) => string.IsNullOrEmpty(version)
        ? ""
        : " (" + (label.Length > 0 ? label + " " : "") + version + ")";

    /// <summary>
    /// Returns an empty string for a null or empty location. Otherwise it returns a newline
    /// followed by "label: location", so the location always starts on its own line.
    /// </summary>
    private static string LocationLine(string label, string location) => string.IsNullOrEmpty(location)
        ? ""
        : "\n" + label + ": " + location;
}
