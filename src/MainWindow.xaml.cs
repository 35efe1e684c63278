/*
 * Drives a step-based setup wizard. The constructor looks for an existing installation, picks
 * Install, Update or Repair mode, and opens on Welcome, or on the Maintenance page when a current
 * install location exists. OnNext and OnBack move the integer _step between pages, and ShowStep
 * shows the matching page and refreshes all texts through ApplyLanguage. Install, repair and
 * uninstall work runs on the thread pool via Task.Run, and Dispatcher.Invoke passes its progress
 * and log lines back to ShowProgress and the progress log while a one-second timer shows elapsed
 * time per step. Retry loops run a failed operation again after an error dialog, and _allowClose,
 * _retrying and _step together decide whether the window may close or a Windows session may end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Dalnerix.OptimaSaaS.Installer;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Steps are compared by their numeric order: ShowStep shows Back for Location through Summary,
    /// and OnBack and the default branch of OnNext add or subtract one. Changing these values
    /// therefore changes navigation.
    /// </summary>
    private const int Welcome = 0;
    private const int Location = 2;
    private const int Summary = 3;
    private const int Progress = 4;
    private const int Finish = 5;
    private const int Maintenance = 6;
    /// <summary>
    /// Height threshold in device-independent units for ApplyCompact. For example, ActualHeight 560
    /// gives the compact layout and 600 gives the normal one.
    /// </summary>
    private const double CompactBelow = 600d;

    private readonly SetupMode _mode;
    private readonly string _installedVersion;
    private readonly string _installedLocation;
    private readonly string _currentLocation;
    private readonly string _payloadVersion;
    private readonly bool _ready;
    /// <summary>
    /// The page currently shown, always one of the step constants above.
    /// </summary>
    private int _step;
    private bool _uninstalling;
    private bool _uninstalled;
    private bool _allowClose;
    /// <summary>
    /// Counts .NET 3.5 retries from the finish page that failed without the user declining consent.
    /// NetFramework.CanRetryNetFx35 reads it to decide whether the retry button stays available.
    /// </summary>
    private int _netFx35FailedRetries;
    private readonly bool _skip35;
    private readonly bool _skip48;
    /// <summary>
    /// Not readonly because RunInstall clears it after the first failure, so a retried attempt no
    /// longer carries the test failure option.
    /// </summary>
    private bool _failAfterLegacyForTest;
    private readonly bool _legacyInstalled;
    /// <summary>
    /// Set by RefreshSummaryState when disk space is short or the program is running in a blocking
    /// way. While it is set, Next stays disabled on the Summary page.
    /// </summary>
    private bool _summaryBlocked;
    /// <summary>
    /// Set when the command line names a legacy updater process. A running program then stops
    /// blocking the summary, and a cancelled install restarts the previous version.
    /// </summary>
    private bool _fromLegacy;
    private InstallResult _result;
    private UninstallResult _uninstallResult;
    private bool _stepOverdueLogged;
    /// <summary>
    /// A new source is created for each install attempt and set back to null afterwards.
    /// RequestStop treats null as nothing to cancel.
    /// </summary>
    private CancellationTokenSource _cancel;
    private bool _retrying;
    private string _installDirectory = Product.DefaultDirectory;
    /// <summary>
    /// Page to return to after a cancelled or abandoned install: Summary in the normal wizard,
    /// Maintenance when the window opened on an existing installation.
    /// </summary>
    private int _returnStep = Summary;
    /// <summary>
    /// Completed-work lines from the last install. CopiedDetails appends them after the info bar
    /// text; they are not shown in the bar.
    /// </summary>
    private string _finishDetails = "";
    private readonly OperationGate _operation = new OperationGate();
    /// <summary>
    /// Re-checks disk space and running instances every two seconds. ShowStep enables it only while
    /// the Summary page is visible.
    /// </summary>
    private readonly DispatcherTimer _summaryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Ticks every second to refresh elapsed-time text. _stepClock measures time since the current
    /// progress text last changed.
    /// </summary>
    private readonly DispatcherTimer _stepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch _stepClock = new Stopwatch();
    private string _stepText = "";
    /// <summary>
    /// Stored as mutable delegates, so OnRetryNetFx35 calls whatever is assigned here. The default
    /// passes a progress callback that discards both its arguments.
    /// </summary>
    private Func<Func<bool>, FrameworkStepResult> _enable35 = confirm => FrameworkSetup.Enable35((_, _) => { }, confirm);
    private Func<bool> _net35Enabled = NetFramework.Net35Enabled;

    /// <summary>
    /// Order matters: skip flags, install detection and mode must be set before ApplyLanguage and
    /// ShowStep read them. _ready is set only near the end, so OnLanguageChanged ignores combo
    /// selection changes made during construction.
    /// </summary>
    public MainWindow(SetupAction action, IReadOnlyList<string> args)
    {
        InitializeComponent();
        // Set as a resource reference after loading, so the background follows later changes to
        // that resource.
        Loaded += (_, _) => SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SizeChanged += (_, _) =>
        {
            ApplyCompact();
            UpdateMoreBelow();
        };
        // Fits the window to the screen's work area before anything else depends on its size.
        FitToWorkArea();
        _skip35 = SetupCommand.SkipNetFx35(args);
        _skip48 = SetupCommand.SkipNetFx48(args);
        _failAfterLegacyForTest = SetupCommand.FailAfterLegacyForTest(args);
        ApplyWindowIcon();
        bool installed = InstallService.TryGetInstalled(out _installedVersion, out _installedLocation);
        _payloadVersion = InstallService.PayloadVersion();
        // Mode rule: nothing installed gives Install; an installed version equal to the payload
        // (trimmed, case-insensitive) with a non-empty payload gives Repair; anything else gives
        // Update. For example, "5.2.0 " against "5.2.0" is Repair, "5.1" against "5.2" is Update,
        // and an empty payload version is always Update.
        _mode = !installed
            ? SetupMode.Install
            : string.Equals(_installedVersion.Trim(), _payloadVersion.Trim(), StringComparison.OrdinalIgnoreCase) && _payloadVersion.Length > 0
                ? SetupMode.Repair
                : SetupMode.Update;
        string current = InstallService.CurrentLocation();
        // Legacy means an installation was detected but CurrentLocation returned nothing. Only in
        // that case is the detected location passed as a candidate for the initial directory.
        _legacyInstalled = installed && current.Length == 0;
        _installDirectory = InstallLocation.Initial(current, _legacyInstalled ? _installedLocation : "");
        _currentLocation = current;
        if (_legacyInstalled)
        {
            // Takes the UI language from the legacy settings when they name one. Combo index 1
            // means English and 0 means Polish, the same mapping OnLanguageChanged uses.
            if (LegacySettings.LanguageIn(_installedLocation) is UiLanguage language)
            {
                Strings.Current = language;
                LanguageCombo.SelectedIndex = language == UiLanguage.English ? 1 : 0;
            }
            // Legacy updates hide the language choice entirely.
            LanguageLabel.Visibility = Visibility.Collapsed;
            LanguageCombo.Visibility = Visibility.Collapsed;
        }
        NetFx35Check.IsChecked = !_skip35;
        LocationBox.Text = _installDirectory;
        // With a current installation the window opens on Maintenance, and cancelled or failed
        // operations also return there.
        if (current.Length > 0)
        {
            _step = Maintenance;
            _returnStep = Maintenance;
        }
        ApplyLanguage();
        ShowStep();
        Closing += OnWindowClosing;
        System.Windows.Application application = System.Windows.Application.Current;
        if (application != null)
        {
            // Unsubscribed on Closed, so the application-level handler does not outlive this
            // window.
            application.SessionEnding += OnSessionEnding;
            Closed += (_, _) => application.SessionEnding -= OnSessionEnding;
        }
        _summaryTimer.Tick += (_, _) => RefreshSummaryState();
        _stepTimer.Tick += (_, _) => RefreshStepTimer();
        Closed += (_, _) => _stepTimer.Stop();
        _ready = true;
        // Repair from the command line starts once the window has loaded, and only when a current
        // installation exists. It is awaited directly, not through _operation.
        if (action == SetupAction.Repair && current.Length > 0)
        {
            Loaded += async (_, _) => await StartRepair();
        }
        // When a legacy updater process id is present, the window keeps itself above that process.
        // The early return also means a command-line uninstall is never scheduled in that case.
        if (SetupCommand.LegacyUpdaterProcessId(args, "") is int legacyProcessId)
        {
            _fromLegacy = true;
            InstallLog.Write($"Aktualizacja z 5.1 uruchomiona z programu (PID {legacyProcessId}) - program zostanie zamkniety po kliknieciu Aktualizuj");
            KeepAboveLegacy(legacyProcessId);
            return;
        }
        if (action == SetupAction.Uninstall && current.Length > 0)
        {
            // Uninstall starts after the first render. Passing true makes declining the
            // confirmation close the window.
            ContentRendered += async (_, _) => await _operation.Run(() => StartUninstall(true));
        }
    }

    /// <summary>
    /// Update wording in dialogs applies both to legacy installs and to installs that change the
    /// version.
    /// </summary>
    private bool IsUpdate => _legacyInstalled || _mode == SetupMode.Update;

    /// <summary>
    /// Keeps the window topmost while the given process is alive. If the process cannot be opened
    /// (unknown id, access denied, already gone), the window stays normal. EnableRaisingEvents is
    /// required for Exited to fire, and the HasExited check covers a process that ended before the
    /// handler was attached.
    /// </summary>
    private void KeepAboveLegacy(int processId)
    {
        Process legacy;
        try
        {
            legacy = Process.GetProcessById(processId);
            legacy.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return;
        }
        Topmost = true;
        ContentRendered += (_, _) => Activate();
        // Exited is raised off the UI thread, so the Topmost change is posted back through the
        // dispatcher.
        legacy.Exited += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            Topmost = false;
            InstallLog.Write("Program 5.1 zamkniety - okno instalatora nie jest juz zawsze na wierzchu");
        }));
        // The process handle lives as long as the window and is disposed on Closed.
        Closed += (_, _) => legacy.Dispose();
        if (legacy.HasExited)
        {
            Topmost = false;
        }
    }

    private void FitToWorkArea()
    {
        Rect workArea = SystemParameters.WorkArea;
        FittedSize fitted = WindowFit.Fit(Width, Height, MinWidth, MinHeight, workArea.Width, workArea.Height);
        // Minimums are set before width and height, so the new size is not held back by the old
        // minimums.
        MinWidth = fitted.MinWidth;
        MinHeight = fitted.MinHeight;
        Width = fitted.Width;
        Height = fitted.Height;
    }

    /// <summary>
    /// During the progress step or a .NET 3.5 retry, the session end is refused. Otherwise
    /// _allowClose is set, so OnWindowClosing lets the window go without a confirmation dialog.
    /// </summary>
    private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        if (_step == Progress || _retrying)
        {
            InstallLog.Write($"Windows konczy sesje ({e.ReasonSessionEnding}) w trakcie {(_retrying ? "wlaczania .NET 3.5" : "instalacji")} - prosba o wstrzymanie");
            e.Cancel = true;
            return;
        }
        InstallLog.Write($"Windows konczy sesje ({e.ReasonSessionEnding}) - instalator zamykany bez pytania");
        _allowClose = true;
    }

    /// <summary>
    /// Checks run in order: an explicit permission to close, then a running .NET 3.5 retry (refused
    /// with a wait message), then Finish or Maintenance (close freely), then Progress (stop
    /// request, window stays open), and finally the other wizard pages (confirm exit).
    /// </summary>
    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }
        if (_retrying)
        {
            e.Cancel = true;
            Dialogs.Info(Strings.PleaseWaitTitle, Strings.InstallInProgress, Strings.Ok, this);
            return;
        }
        if (_step is Finish or Maintenance)
        {
            return;
        }
        // Closing is cancelled by default, and only a confirmed exit turns it back on.
        e.Cancel = true;
        if (_step == Progress)
        {
            RequestStop();
            return;
        }
        if (Dialogs.Confirm(Strings.StopTitle(IsUpdate), _legacyInstalled ? Strings.ConfirmExitBodyFrom51 : Strings.ConfirmExitBody, Strings.Yes, Strings.No, this, true))
        {
            _allowClose = true;
            e.Cancel = false;
        }
    }

    private void OnStop(object sender, RoutedEventArgs e)
    {
        RequestStop();
    }

    /// <summary>
    /// Cancellation is cooperative: cancelling the token lets the installer finish its current
    /// step, and RunInstall then catches InstallCanceledException. Uninstall cannot be stopped, and
    /// nothing can be stopped while no attempt is active (_cancel null). A second request only
    /// shows a wait message.
    /// </summary>
    private void RequestStop()
    {
        if (_uninstalling || _cancel == null)
        {
            Dialogs.Info(Strings.PleaseWaitTitle, Strings.InstallInProgress, Strings.Ok, this);
            return;
        }
        if (_cancel.IsCancellationRequested)
        {
            Dialogs.Info(Strings.PleaseWaitTitle, Strings.CancelInProgress, Strings.Ok, this);
            return;
        }
        // Tells ConfirmStop whether an earlier installation exists besides the one being written.
        bool hasPrevious = _legacyInstalled || _mode != SetupMode.Install;
        // The cancellation state is checked again after the modal dialog returns.
        if (!Dialogs.ConfirmStop(IsUpdate, hasPrevious, this) || _cancel.IsCancellationRequested)
        {
            return;
        }
        InstallLog.Write("Uzytkownik przerywa instalacje - koniec po biezacym kroku");
        _cancel.Cancel();
        ProgressHeader.Text = Strings.Cancelling;
        StopButton.IsEnabled = false;
    }

    /// <summary>
    /// Builds a pack URI from the assembly's own name and uses the embedded app.ico for both the
    /// window and the custom title bar.
    /// </summary>
    private void ApplyWindowIcon()
    {
        string assemblyName = typeof(MainWindow).Assembly.GetName().Name;
        BitmapFrame icon = BitmapFrame.Create(new Uri("pack://application:,,,/" + assemblyName + ";component/Assets/app.ico", UriKind.Absolute));
        Icon = icon;
        AppTitleBar.Icon = new ImageIcon { Source = icon };
    }

    private void OnLanguageChanged(object sender, RoutedEventArgs e)
    {
        // Ignores selection changes raised before construction finishes, including the legacy
        // language preselect.
        if (!_ready)
        {
            return;
        }
        Strings.Current = LanguageCombo.SelectedIndex == 1 ? UiLanguage.English : UiLanguage.Polish;
        ApplyLanguage();
        // The summary values are built from localized strings, so the summary is rebuilt after a
        // language change.
        if (_step == Summary)
        {
            BuildSummary();
        }
    }

    /// <summary>
    /// Sets every localized text from Strings.Current plus the current mode and state. ShowStep
    /// calls it on every page change, so texts that depend on _uninstalling, _uninstalled or
    /// _result are refreshed there too, together with the finish result bar and the Next caption.
    /// </summary>
    private void ApplyLanguage()
    {
        WelcomeHeader.Text = _legacyInstalled ? Strings.WelcomeHeaderFrom51 : Strings.WelcomeHeader;
        WelcomeBody.Text = _legacyInstalled ? Strings.WelcomeBodyFrom51 : Strings.WelcomeBody;
        LanguageLabel.Text = Strings.LanguageLabel;
        LocationHeader.Text = Strings.Location;
        BrowseButton.Content = Strings.Browse;
        DesktopCheck.Content = Strings.DesktopShortcutLabel;
        StartMenuCheck.Content = Strings.StartMenuShortcutLabel;
        DesktopLabel.Text = Strings.SummaryDesktop;
        StartMenuLabel.Text = Strings.SummaryStartMenu;
        // Framework product names are not localized.
        NetFx48Label.Text = ".NET Framework 4.8";
        NetFx35Label.Text = ".NET Framework 3.5";
        DiskLabel.Text = Strings.SummaryDisk;
        ProgramLabel.Text = Strings.SummaryProgram;
        // A wrapping TextBlock is used as content so the long option text can wrap inside the
        // check box.
        NetFx35Check.Content = new System.Windows.Controls.TextBlock { Text = Strings.NetFx35Option, TextWrapping = TextWrapping.Wrap };
        RestartButton.Content = Strings.RestartNow;
        CloseAppButton.Content = Strings.CloseApp;
        SummaryHeader.Text = Strings.Summary;
        string action = _mode switch
        {
            SetupMode.Update => Strings.Update,
            SetupMode.Repair => Strings.Repair,
            _ => Strings.Install
        };
        SummaryIntro.Text = Strings.SummaryIntro(action);
        ProductLabel.Text = Strings.SummaryProduct;
        VersionLabel.Text = Strings.SummaryVersion;
        DirectoryLabel.Text = Strings.SummaryDirectory;
        MaintenanceHeader.Text = Strings.MaintenanceHeader;
        MaintenanceBody.Text = Strings.MaintenanceBody(_installedVersion, _currentLocation, _payloadVersion);
        RepairTitleText.Text = _mode == SetupMode.Update ? Strings.Update : Strings.Repair;
        RepairDescription.Text = _mode == SetupMode.Update ? Strings.UpdateDescriptionText : Strings.RepairDescriptionText;
        RepairButton.Content = _mode == SetupMode.Update ? Strings.Update : Strings.Repair;
        UninstallTitleText.Text = Strings.Uninstall;
        UninstallDescription.Text = Strings.UninstallDescriptionText;
        UninstallButton.Content = Strings.Uninstall;
        // Header precedence: uninstalling first, then repair, update, and install.
        ProgressHeader.Text = _uninstalling
            ? Strings.Uninstalling
            : _mode == SetupMode.Repair
                ? Strings.Repairing
                : _mode == SetupMode.Update ? Strings.Updating : Strings.Installing;
        FinishHeader.Text = _uninstalled
            ? Strings.UninstalledHeader
            : Strings.FinishHeader(_mode == SetupMode.Repair, _mode == SetupMode.Update);
        // The finish body gets a flag for whether the install produced any warnings.
        FinishBody.Text = _uninstalled
            ? Strings.UninstalledBody
            : Strings.FinishBody(_mode == SetupMode.Repair, _mode == SetupMode.Update, _result?.Warnings is { Count: > 0 }, _payloadVersion);
        ShowResult();
        LaunchCheck.Content = Strings.Launch;
        LaunchButton.Content = Strings.LaunchProgram;
        RetryNetFx35Button.Content = Strings.RetryNetFx35;
        WelcomeThirdPartyText.Text = Strings.ThirdPartyLicenses;
        MaintenanceThirdPartyText.Text = Strings.ThirdPartyLicenses;
        NetFx48LicenseText.Text = Strings.NetFx48LicenseNotice;
        NetFx48LicenseLink.Text = Strings.NetFx48LicenseLinkText;
        CopyDetailsButton.Content = Strings.CopyDetails;
        OpenLogButton.Content = Strings.OpenLogFolder;
        BackButton.Content = Strings.Back;
        StopButton.Content = Strings.StopInstall;
        MoreBelowText.Text = Strings.MoreBelow;
        UpdateNextButton();
    }

    private void ApplyCompact()
    {
        // ActualHeight is 0 before the first layout, and that counts as not compact.
        bool compact = ActualHeight > 0d && ActualHeight < CompactBelow;
        int rowGap = compact ? 6 : 10;
        foreach (FrameworkElement element in SummaryGrid.Children.OfType<FrameworkElement>())
        {
            // Only the bottom margin of each summary grid child is replaced; the other sides are
            // kept.
            element.Margin = new Thickness(element.Margin.Left, element.Margin.Top, element.Margin.Right, rowGap);
        }
        SummaryCard.Padding = compact ? new Thickness(16, 12, 16, 6) : new Thickness(20, 20, 20, 10);
        foreach (System.Windows.Controls.TextBlock header in new[] { WelcomeHeader, MaintenanceHeader, LocationHeader, SummaryHeader, ProgressHeader, FinishHeader })
        {
            header.FontSize = compact ? 20 : 22;
        }
        SummaryIntro.Margin = new Thickness(0, 0, 0, compact ? 8 : 16);
        ExistingBar.Margin = new Thickness(0, 0, 0, compact ? 8 : 16);
        FinishBody.Margin = new Thickness(0, compact ? 4 : 8, 0, compact ? 8 : 16);
        FinishBar.Margin = new Thickness(0, 0, 0, compact ? 8 : 12);
        FinishActions.Margin = new Thickness(0, 0, 0, compact ? 0 : 4);
        StepArea.Margin = compact ? new Thickness(36, 12, 36, 8) : new Thickness(36, 20, 36, 12);
        Footer.Margin = compact ? new Thickness(24, 8, 24, 8) : new Thickness(24, 12, 24, 12);
    }

    private System.Windows.Controls.ScrollViewer VisibleStepScroll()
    {
        // Returns the first visible page's scroll viewer, or null when none is visible.
        return new[] { StepWelcome, StepMaintenance, StepLocation, StepSummary, StepProgress, StepFinish }
            .FirstOrDefault(s => s.Visibility == Visibility.Visible);
    }

    private void UpdateMoreBelow()
    {
        System.Windows.Controls.ScrollViewer scroll = VisibleStepScroll();
        // The hint shows only when the page can scroll and is not yet at the bottom. A 1-unit
        // tolerance absorbs fractional offsets: ScrollableHeight 300 with offset 299.5 hides it,
        // and offset 250 shows it.
        MoreBelow.Visibility = Visible(scroll != null && scroll.ScrollableHeight > 1d && scroll.VerticalOffset < scroll.ScrollableHeight - 1d);
    }

    private void OnStepScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scrollers, so only the visible page's own viewer
        // updates the hint.
        if (e.OriginalSource is System.Windows.Controls.ScrollViewer scroll && scroll == VisibleStepScroll())
        {
            UpdateMoreBelow();
        }
    }

    private void OnMoreBelow(object sender, MouseButtonEventArgs e)
    {
        VisibleStepScroll()?.PageDown();
    }

    private void UpdateNextButton()
    {
        string action = _mode switch
        {
            SetupMode.Update => Strings.Update,
            SetupMode.Repair => Strings.Repair,
            _ => Strings.Install
        };
        // Summary shows the mode's action word, Finish and Maintenance show close captions, and
        // every other page shows Next.
        NextButton.Content = _step switch
        {
            Summary => action,
            Finish => Strings.Close,
            Maintenance => Strings.CloseWindow,
            _ => Strings.Next
        };
    }

    /// <summary>
    /// The single place that syncs page visibility and footer buttons to _step. It also enables the
    /// summary timer only on Summary, then refreshes all texts and the scroll hint.
    /// </summary>
    private void ShowStep()
    {
        StepWelcome.Visibility = Visible(_step == Welcome);
        StepLocation.Visibility = Visible(_step == Location);
        StepSummary.Visibility = Visible(_step == Summary);
        StepProgress.Visibility = Visible(_step == Progress);
        _summaryTimer.IsEnabled = _step == Summary;
        StepFinish.Visibility = Visible(_step == Finish);
        StepMaintenance.Visibility = Visible(_step == Maintenance);
        LaunchCheck.Visibility = Visible(!_uninstalled);
        BackButton.Visibility = Visible(_step >= Location && _step <= Summary);
        NextButton.Visibility = Visible(_step != Progress);
        // On Summary, Next is enabled only when nothing blocks the install.
        NextButton.IsEnabled = _step != Summary || !_summaryBlocked;
        NextButton.Appearance = _step == Maintenance ? ControlAppearance.Secondary : ControlAppearance.Primary;
        // Launch is offered only on Maintenance when the installed version equals the payload.
        bool showLaunch = _step == Maintenance && _mode == SetupMode.Repair;
        LaunchButton.Visibility = Visible(showLaunch);
        RepairButton.Appearance = _mode == SetupMode.Repair ? ControlAppearance.Secondary : ControlAppearance.Primary;
        ApplyLanguage();
        UpdateMoreBelow();
        if (_step == Finish)
        {
            NextButton.Focus();
            return;
        }
        if (showLaunch)
        {
            LaunchButton.Focus();
        }
    }

    private static Visibility Visible(bool visible)
    {
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildSummary()
    {
        ProductValue.Text = Product.Name;
        VersionValue.Text = _mode == SetupMode.Install || _installedVersion.Length == 0
            ? _payloadVersion
            : Strings.VersionWithInstalled(_payloadVersion, _installedVersion);
        DirectoryValue.Text = _installDirectory;
        DesktopValue.Text = DesktopCheck.IsChecked.GetValueOrDefault() ? Strings.YesValue : Strings.NoValue;
        StartMenuValue.Text = StartMenuCheck.IsChecked.GetValueOrDefault() ? Strings.YesValue : Strings.NoValue;
        // Picks the highest installed 10.0.x desktop runtime. DefaultIfEmpty makes an empty list
        // yield null, which shows "will install". For example, 10.0.1 and 10.0.3 give 10.0.3, and
        // only 9.0.5 gives null.
        Version runtime = Platform.DesktopRuntime.InstalledVersions()
            .Where(v => v.Major == 10 && v.Minor == 0)
            .DefaultIfEmpty()
            .Max();
        DesktopRuntimeValue.Text = runtime == null ? Strings.DesktopRuntimeWillInstall : Strings.DesktopRuntimeInstalled(runtime);
        NetFx48Value.Text = NetFramework.Has48(NetFramework.InstalledRelease())
            ? Strings.NetFx48Installed
            : _skip48 ? Strings.NetFx48Skipped : Strings.NetFx48WillInstall;
        // The 4.8 license notice shows only when 4.8 is missing and not skipped, that is, when it
        // would be installed.
        NetFx48License.Visibility = Visible(!NetFramework.Has48(NetFramework.InstalledRelease()) && !_skip48);
        bool net35Enabled = NetFramework.Net35Enabled();
        // When .NET 3.5 is already enabled, the fixed text replaces the opt-in check box.
        NetFx35Value.Text = Strings.NetFx35Enabled;
        NetFx35Value.Visibility = Visible(net35Enabled);
        NetFx35Check.Visibility = Visible(!net35Enabled);
        // In Update mode, the framework rows are hidden by collapsing each label and the container
        // holding its value.
        bool showFrameworks = _mode != SetupMode.Update;
        NetFx48Label.Visibility = Visible(showFrameworks);
        ((FrameworkElement)NetFx48Value.Parent).Visibility = Visible(showFrameworks);
        NetFx35Label.Visibility = Visible(showFrameworks);
        ((FrameworkElement)NetFx35Value.Parent).Visibility = Visible(showFrameworks);
        // Refreshes disk space and program state at once instead of waiting for the first timer
        // tick.
        RefreshSummaryState();
        ExistingBar.IsOpen = _mode != SetupMode.Install;
        ExistingBar.Visibility = Visible(_mode != SetupMode.Install);
        ExistingBar.Title = _mode == SetupMode.Repair ? Strings.RepairTitle : Strings.DetectedTitle(_installedVersion);
        ExistingBar.Message = _mode == SetupMode.Repair ? Strings.RepairBody(_installedVersion) : Strings.DetectedBody(_legacyInstalled);
    }

    private void RefreshSummaryState()
    {
        // Space is measured for the chosen directory each time, so a directory change is reflected
        // on the next refresh.
        long free = InstallService.FreeSpace(_installDirectory);
        long required = InstallService.RequiredSpace(_installDirectory);
        bool enoughSpace = free >= required;
        DiskValue.Text = Strings.DiskSpace(required, free);
        DiskValue.Foreground = enoughSpace ? ProductValue.Foreground : (Brush)FindResource("BrandErrorTextBrush");
        bool running = InstallService.IsAppRunning();
        int otherUsers = InstallService.AppRunningForOtherUsers();
        // Blocking rule: any instance running for another user blocks. The user's own running
        // instance blocks unless the setup came from the legacy updater, where the program is
        // closed when Update is clicked. For example, running with _fromLegacy true and no other
        // users is not blocked.
        bool blocked = otherUsers > 0 || running && !_fromLegacy;
        ProgramValue.Text = otherUsers > 0
            ? Strings.ProgramRunningForOtherUsers(otherUsers)
            : running && _fromLegacy
                ? Strings.ProgramClosesOnUpdate
                : running ? Strings.ProgramRunning : Strings.ProgramNotRunning;
        ProgramValue.Foreground = blocked ? (Brush)FindResource("BrandWarningTextBrush") : ProductValue.Foreground;
        // Close is offered only when closing the user's own instance would unblock the summary.
        CloseAppButton.Visibility = Visible(running && !_fromLegacy && otherUsers == 0);
        _summaryBlocked = !enoughSpace | blocked;
        if (_step == Summary)
        {
            // Next is touched only while Summary is shown, and it also stays off while _operation
            // reports busy.
            NextButton.IsEnabled = !_summaryBlocked && !_operation.Busy;
        }
    }

    private async void OnCloseApp(object sender, RoutedEventArgs e)
    {
        await CloseAppIfRunning(true);
    }

    /// <summary>
    /// Returns true when nothing is running or the program was closed, and false when the user
    /// declines or gives up. Each attempt runs off the UI thread with a 5-second limit, with the
    /// close button disabled meanwhile. The loop repeats for as long as the user accepts the retry
    /// offer.
    /// </summary>
    private async Task<bool> CloseAppIfRunning(bool ask)
    {
        if (!InstallService.IsAppRunning())
        {
            return true;
        }
        if (ask && !Dialogs.ConfirmCloseApp(this))
        {
            return false;
        }
        bool closed;
        do
        {
            CloseAppButton.IsEnabled = false;
            closed = await Task.Run(() => InstallService.CloseRunningApp(TimeSpan.FromSeconds(5)));
            CloseAppButton.IsEnabled = true;
        }
        while (!closed && Dialogs.OfferRetry(Strings.CloseAppFailedTitle, Strings.CloseAppFailed, Strings.Cancel, this));
        // The summary is refreshed so the blocked state reflects the outcome.
        if (_step == Summary)
        {
            RefreshSummaryState();
        }
        return closed;
    }

    private void ShowResult()
    {
        // Uninstall result: lists completed items, leftovers and the log path. Leftovers switch
        // the bar to Warning and expose the tools row; the install-only buttons are hidden.
        if (_uninstalled && _uninstallResult is { } uninstall)
        {
            IEnumerable<string> lines = uninstall.Done.Concat(uninstall.Leftovers).Append(Strings.UninstallLog(InstallLog.Path));
            FinishBar.Severity = uninstall.Leftovers.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            FinishBar.Title = uninstall.Leftovers.Count == 0 ? Strings.UninstallCleanTitle : Strings.UninstallLeftoversTitle;
            FinishBar.Message = string.Join("\n", lines);
            FinishBar.IsOpen = true;
            FinishBar.Visibility = Visibility.Visible;
            _finishDetails = "";
            FinishActions.Visibility = Visibility.Collapsed;
            RestartButton.Visibility = Visibility.Collapsed;
            FinishTools.Visibility = Visible(uninstall.Leftovers.Count > 0);
            RetryNetFx35Button.Visibility = Visibility.Collapsed;
            return;
        }
        // Install result: a required restart adds its own warning line. Done lines go to
        // _finishDetails rather than the bar, and with neither warnings nor done lines the bar
        // stays hidden with an empty title.
        bool restart = !_uninstalled && _result is { RestartRequired: true };
        List<string> warnings = _uninstalled || _result == null ? new List<string>() : _result.Warnings.ToList();
        if (restart)
        {
            warnings.Add(Strings.RestartRequiredBody);
        }
        List<string> done = _uninstalled || _result == null ? new List<string>() : _result.Done.ToList();
        bool hasContent = warnings.Count > 0 || done.Count > 0;
        FinishBar.Severity = warnings.Count > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
        FinishBar.Title = !hasContent ? "" : warnings.Count > 0 ? Strings.InstallWarningsTitle : Strings.InstallCleanTitle;
        FinishBar.Message = string.Join("\n\n", warnings);
        FinishBar.IsOpen = hasContent;
        FinishBar.Visibility = Visible(hasContent);
        _finishDetails = string.Join(Environment.NewLine, done);
        // The retry button appears only after a .NET 3.5 failure while
        // NetFramework.CanRetryNetFx35 still allows another attempt.
        bool canRetry35 = !_uninstalled && _result is { NetFx35Failed: true } && NetFramework.CanRetryNetFx35(_netFx35FailedRetries);
        RestartButton.Visibility = Visible(restart);
        RetryNetFx35Button.Visibility = Visible(canRetry35);
        FinishActions.Visibility = Visible(restart | canRetry35);
        FinishTools.Visibility = Visible(!_uninstalled && _result?.Warnings is { Count: > 0 });
        // A pending restart unchecks the launch option.
        if (restart)
        {
            LaunchCheck.IsChecked = false;
        }
    }

    /// <summary>
    /// Re-runs the .NET 3.5 enable step on a worker thread. The consent prompt is marshalled to the
    /// UI thread by ConfirmWsusBypass, and the callback records any refusal in declined. Afterwards
    /// the stored result is patched and ApplyLanguage redraws the finish page from it.
    /// </summary>
    private async void OnRetryNetFx35(object sender, RoutedEventArgs e)
    {
        if (_result == null || _retrying)
        {
            return;
        }
        ShowRetryProgress(true);
        bool declined = false;
        FrameworkStepResult outcome;
        try
        {
            outcome = await Task.Run(() => _enable35(() =>
            {
                bool confirmed = ConfirmWsusBypass();
                // Once any prompt is declined, declined stays true.
                declined |= !confirmed;
                return confirmed;
            }));
        }
        catch (Exception ex)
        {
            InstallLog.Write($".NET 3.5: blad ponownej proby z ekranu koncowego: {ex}");
            outcome = FrameworkStepResult.Failed;
        }
        finally
        {
            ShowRetryProgress(false);
        }
        // Also checks the machine's actual state, so 3.5 counts as enabled even when the step
        // result reports a failure.
        bool enabled = _net35Enabled() || outcome is FrameworkStepResult.Done or FrameworkStepResult.RestartRequired;
        InstallLog.Write($".NET 3.5: ponowna proba z ekranu koncowego -> {outcome}");
        if (enabled)
        {
            // On success the failure warning is removed, and the Done line starting with ".NET
            // Framework 3.5" is rewritten as a success.
            _result.Warnings.Remove(Strings.NetFx35Failed);
            _result.NetFx35Failed = false;
            // A restart requirement can only be added here, never cleared.
            _result.RestartRequired |= outcome == FrameworkStepResult.RestartRequired;
            int index = _result.Done.FindIndex(l => l.StartsWith(".NET Framework 3.5", StringComparison.Ordinal));
            if (index >= 0)
            {
                _result.Done[index] = Strings.InstallNetFx35(true);
            }
        }
        else if (!declined)
        {
            // Only failures the user did not decline count toward the limit. When the limit is
            // reached, the warning is replaced by its final wording, and ShowResult then hides the
            // retry button.
            _netFx35FailedRetries++;
            if (!NetFramework.CanRetryNetFx35(_netFx35FailedRetries))
            {
                int index = _result.Warnings.IndexOf(Strings.NetFx35Failed);
                if (index >= 0)
                {
                    _result.Warnings[index] = Strings.NetFx35FailedFinal;
                }
            }
        }
        ApplyLanguage();
        Dialogs.Info(Strings.NetFx35RetryTitle,
            !enabled & declined ? Strings.NetFx35ConsentDeclined : Strings.NetFx35Retried(enabled, NetFramework.CanRetryNetFx35(_netFx35FailedRetries)),
            Strings.Ok, this);
    }

    /// <summary>
    /// _retrying switches RefreshStepTimer to the retry text blocks and makes closing and session
    /// end refuse. The step clock restarts with the enabling text, so the typical-duration lookup
    /// uses that step.
    /// </summary>
    private void ShowRetryProgress(bool show)
    {
        _retrying = show;
        RetryNetFx35Button.IsEnabled = !show;
        RestartButton.IsEnabled = !show;
        NextButton.IsEnabled = !show;
        RetryProgress.Visibility = Visible(show);
        if (!show)
        {
            StopStepTimer();
            return;
        }
        RetryText.Text = Strings.EnablingNetFx35;
        _stepText = Strings.EnablingNetFx35;
        _stepOverdueLogged = false;
        _stepClock.Restart();
        RefreshStepTimer();
        _stepTimer.Start();
    }

    private void OnCopyDetails(object sender, RoutedEventArgs e)
    {
        Dialogs.CopyDetails(CopiedDetails());
    }

    private string CopiedDetails()
    {
        // Header, body, bar title and bar message, followed by the done lines after a blank line
        // when there are any.
        return FinishHeader.Text + Environment.NewLine
            + FinishBody.Text + Environment.NewLine
            + FinishBar.Title + Environment.NewLine
            + FinishBar.Message
            + (_finishDetails.Length > 0 ? Environment.NewLine + Environment.NewLine + _finishDetails : "");
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        Dialogs.OpenLogFolder();
    }

    private bool ConfirmWsusBypass()
    {
        // Called from worker threads, both from the install options and from the retry. Invoke
        // blocks the worker until the user answers on the UI thread.
        return Dispatcher.Invoke(() => Dialogs.ConfirmWsusBypass(this));
    }

    private void OnThirdPartyLicenses(object sender, RoutedEventArgs e)
    {
        // The licenses window gets this window's current size and opens modally, centred on it.
        new LicensesWindow(ActualWidth, ActualHeight)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.ShowDialog();
    }

    private void OnNetFx48License(object sender, RoutedEventArgs e)
    {
        OpenAsUser(FrameworkSetup.NetFx48Page);
    }

    /// <summary>
    /// Hands the target to the Explorer executable as a quoted argument instead of starting it
    /// directly; the same pattern is used to launch the program.
    /// </summary>
    private static void OpenAsUser(string target)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(SystemTools.Explorer, "\"" + target + "\"");
        startInfo.UseShellExecute = false;
        Process.Start(startInfo)?.Dispose();
    }

    private static string UserMessage(Exception ex)
    {
        // Only InvalidOperationException messages are shown verbatim; the full exception text goes
        // to the dialog details.
        return ex is InvalidOperationException ? ex.Message : Strings.UnexpectedError;
    }

    private static string ErrorTitle(Exception ex)
    {
        // Files-in-use errors get a dedicated title; null is passed for any other exception.
        return ex is FilesInUseException ? Strings.FilesInUseTitle : null;
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (_step >= Location && _step <= Summary)
        {
            // Location goes back to Welcome. Summary goes back to Welcome for legacy installs,
            // because forward navigation skipped Location, and otherwise goes back one step to
            // Location.
            _step = _step == Location || _step == Summary && _legacyInstalled ? Welcome : _step - 1;
            ShowStep();
        }
    }

    private void OnLaunch(object sender, RoutedEventArgs e)
    {
        // When the program is missing from the current location, the window stays open and
        // explains why.
        if (ProgramLauncher.Open(_currentLocation) == LaunchAction.Missing)
        {
            Dialogs.Info(Strings.MaintenanceHeader, Strings.ProgramMissing(_currentLocation), Strings.Ok, this);
            return;
        }
        _allowClose = true;
        Close();
    }

    private async void OnNext(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case Finish:
                // Launches the installed program only after an install or repair, not after an
                // uninstall.
                if (!_uninstalled && LaunchCheck.IsChecked.GetValueOrDefault())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(SystemTools.Explorer, "\"" + Path.Combine(_installDirectory, Product.Exe) + "\"");
                    startInfo.UseShellExecute = false;
                    Process.Start(startInfo)?.Dispose();
                }
                _allowClose = true;
                Close();
                return;
            case Maintenance:
                _allowClose = true;
                Close();
                return;
            case Location:
                // Only a fully qualified path is resolved; anything else falls back to the default
                // directory. For example, "Apps\Tool" becomes Product.DefaultDirectory, while
                // "D:\Apps" goes through InstallLocation.Resolve.
                _installDirectory = Path.IsPathFullyQualified(LocationBox.Text.Trim())
                    ? InstallLocation.Resolve(LocationBox.Text, _currentLocation)
                    : Product.DefaultDirectory;
                LocationBox.Text = _installDirectory;
                _step = Summary;
                BuildSummary();
                ShowStep();
                return;
            case Summary:
                // The install runs through _operation, whose Busy flag also keeps Next off on the
                // Summary page.
                await _operation.Run(InstallFromSummary);
                return;
            case Welcome:
                // Legacy updates skip the location page and go straight to the summary.
                if (_legacyInstalled)
                {
                    _step = Summary;
                    BuildSummary();
                    ShowStep();
                    return;
                }
                _step = Location;
                ShowStep();
                return;
            default:
                _step++;
                ShowStep();
                return;
        }
    }

    /// <summary>
    /// From the legacy updater, the running program is closed without asking. If that fails, the
    /// user stays on Summary and Next is restored from the blocked state.
    /// </summary>
    private async Task InstallFromSummary()
    {
        NextButton.IsEnabled = false;
        bool abort = _fromLegacy && !await CloseAppIfRunning(false);
        if (abort)
        {
            NextButton.IsEnabled = !_summaryBlocked;
            return;
        }
        _step = Progress;
        ShowStep();
        await RunInstall();
    }

    private async void OnRepair(object sender, RoutedEventArgs e)
    {
        await _operation.Run(StartRepair);
    }

    private async Task StartRepair()
    {
        if (!await CloseAppIfRunning(true))
        {
            return;
        }
        // The shortcut check boxes mirror what currently exists, so a repair keeps the user's
        // existing shortcuts.
        DesktopCheck.IsChecked = InstallService.DesktopShortcutExists();
        StartMenuCheck.IsChecked = InstallService.StartMenuShortcutExists();
        _step = Progress;
        ShowStep();
        await RunInstall();
    }

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        await _operation.Run(() => StartUninstall(false));
    }

    /// <summary>
    /// Confirmation and closing the program come first; either refusal returns, and with
    /// closeOnCancel it also closes the window. The uninstall then repeats until it succeeds or the
    /// user gives up, which returns to Maintenance.
    /// </summary>
    private async Task StartUninstall(bool closeOnCancel)
    {
        Activate();
        if (!Dialogs.Confirm(Strings.UninstallTitle, Strings.UninstallConfirm, Strings.Uninstall, Strings.Cancel, this, true))
        {
            if (closeOnCancel)
            {
                _allowClose = true;
                Close();
            }
            return;
        }
        if (!await CloseAppIfRunning(true))
        {
            if (closeOnCancel)
            {
                _allowClose = true;
                Close();
            }
            return;
        }
        // While set, the header reads as uninstalling and RequestStop refuses to cancel.
        _uninstalling = true;
        _step = Progress;
        ShowStep();
        while (true)
        {
            ResetProgress();
            try
            {
                _uninstallResult = await Task.Run(() => InstallService.Uninstall(ReportUninstallProgress, AppendUninstallLog));
                _uninstalled = true;
                _step = Finish;
                break;
            }
            catch (Exception ex)
            {
                StopStepTimer();
                InstallLog.Write($"Blad deinstalacji: {ex}");
                // Retry is offered unless the exception is a PermanentInstallException. Accepting
                // also requires closing the program, and declining that counts as giving up.
                bool giveUp = !Dialogs.Error(UserMessage(ex), ex.ToString(), this, ex is not PermanentInstallException, null);
                if (!giveUp)
                {
                    giveUp = !await CloseAppIfRunning(true);
                }
                if (giveUp)
                {
                    _step = Maintenance;
                    break;
                }
                InstallLog.Write("Ponowna proba deinstalacji");
            }
        }
        _uninstalling = false;
        StopStepTimer();
        ProgressLog.Visibility = Visibility.Collapsed;
        ShowStep();
    }

    /// <summary>
    /// Each attempt rebuilds the options from the current check boxes and gets a fresh cancellation
    /// source. Success leads to Finish. A cancellation shows a message and returns to _returnStep,
    /// or for legacy updates restarts the previous version and closes. Errors offer a retry after
    /// closing the program, which is closed without asking in the legacy case.
    /// </summary>
    private async Task RunInstall()
    {
        while (true)
        {
            InstallOptions options = new InstallOptions(
                DesktopCheck.IsChecked.GetValueOrDefault(),
                StartMenuCheck.IsChecked.GetValueOrDefault(),
                NetFx35Check.IsChecked.GetValueOrDefault() && !_skip35,
                _skip48,
                _failAfterLegacyForTest,
                ConfirmWsusBypass);
            ResetProgress();
            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            StopButton.IsEnabled = true;
            StopButton.Visibility = Visibility.Visible;
            try
            {
                _result = await Task.Run(() => InstallService.Install(_installDirectory, options, ReportInstallProgress, AppendInstallLog, token));
                ProgressLog.Visibility = Visibility.Collapsed;
                _step = Finish;
                break;
            }
            catch (InstallCanceledException ex)
            {
                StopStepTimer();
                StopButton.Visibility = Visibility.Collapsed;
                InstallLog.Write("Instalacja przerwana: " + ex.Message);
                Dialogs.Info(Strings.StoppedTitle(IsUpdate), ex.Message, Strings.Ok, this);
                if (_fromLegacy)
                {
                    StartPrevious();
                    _allowClose = true;
                    Close();
                    return;
                }
                // A cancelled install returns to Summary or Maintenance, whichever the window
                // started from.
                _step = _returnStep;
                break;
            }
            catch (Exception ex)
            {
                StopStepTimer();
                InstallLog.Write($"Blad instalacji: {ex}");
                // Cleared so that a retry runs without the test failure option.
                _failAfterLegacyForTest = false;
                bool giveUp = !Dialogs.Error(UserMessage(ex), ex.ToString(), this, ex is not PermanentInstallException, ErrorTitle(ex));
                if (!giveUp)
                {
                    giveUp = !await CloseAppIfRunning(!_fromLegacy);
                }
                if (giveUp)
                {
                    _step = _returnStep;
                    break;
                }
                InstallLog.Write("Ponowna proba instalacji");
            }
        }
        // _cancel is cleared so RequestStop no longer sees a cancellable operation.
        _cancel = null;
        StopButton.Visibility = Visibility.Collapsed;
        StopStepTimer();
        ShowStep();
    }

    /// <summary>
    /// Starts the previous version only when its location is known and the program file exists
    /// there; otherwise it only logs.
    /// </summary>
    private void StartPrevious()
    {
        string exe = Path.Combine(_installedLocation, Product.Exe);
        if (_installedLocation.Length == 0 || !File.Exists(exe))
        {
            InstallLog.Write("Po przerwaniu nie uruchomiono poprzedniej wersji - brak " + exe);
            return;
        }
        InstallLog.Write("Po przerwaniu uruchamiam poprzednia wersje: " + exe);
        ProcessStartInfo startInfo = new ProcessStartInfo(SystemTools.Explorer, "\"" + exe + "\"");
        startInfo.UseShellExecute = false;
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// Clears progress output before each attempt and restarts the step clock and timer with empty
    /// step text.
    /// </summary>
    private void ResetProgress()
    {
        InstallBar.Value = 0d;
        ProgressPercent.Text = "0%";
        ProgressText.Text = "";
        ProgressLog.Text = "";
        ProgressLog.Visibility = Visibility.Visible;
        _stepText = "";
        _stepClock.Restart();
        RefreshStepTimer();
        _stepTimer.Start();
    }

    private void ShowProgress(int percent, string text)
    {
        InstallBar.Value = percent;
        ProgressPercent.Text = $"{percent}%";
        ProgressText.Text = text;
        // The clock restarts only when the step text changes, so repeated reports with the same
        // text and a new percentage keep measuring one step.
        if (text != _stepText)
        {
            _stepText = text;
            _stepOverdueLogged = false;
            _stepClock.Restart();
            RefreshStepTimer();
        }
    }

    private void RefreshStepTimer()
    {
        TimeSpan elapsed = _stepClock.Elapsed;
        // The typical duration is looked up by step text and may be null.
        TimeSpan? typical = ProgressStatus.Typical(_stepText);
        // During a .NET 3.5 retry, the retry panel's text blocks are updated instead of the
        // progress page's.
        System.Windows.Controls.TextBlock elapsedText = _retrying ? RetryElapsed : ProgressElapsed;
        System.Windows.Controls.TextBlock hintText = _retrying ? RetryHint : ProgressHint;
        elapsedText.Text = ProgressStatus.Elapsed(elapsed, typical);
        if (_retrying)
        {
            AnimateWaitBar(RetryWaitBar, RetryWaitBarShift, true);
        }
        else
        {
            // On the progress page, the moving wait bar shows only while there is elapsed-time
            // text.
            ShowWaitBar(elapsedText.Text.Length > 0);
        }
        bool overdue = ProgressStatus.Overdue(elapsed, typical);
        hintText.Text = overdue ? Strings.TakingLonger(InstallLog.Path) : "";
        hintText.Visibility = overdue ? Visibility.Visible : Visibility.Collapsed;
        // Overdue steps are logged once per step; ShowProgress and ShowRetryProgress reset the
        // flag.
        if (overdue && !_stepOverdueLogged)
        {
            _stepOverdueLogged = true;
            InstallLog.Write($"Krok trwa dluzej niz zwykle ({(int)elapsed.TotalMinutes} min, zwykle do {(int)typical.Value.TotalMinutes} min): {_stepText}");
        }
    }

    private void ShowWaitBar(bool show)
    {
        AnimateWaitBar(WaitBar, WaitBarShift, show);
    }

    private static void AnimateWaitBar(FrameworkElement bar, TranslateTransform shift, bool show)
    {
        // Returns early when the bar is already in the requested state, so timer ticks do not
        // restart the animation.
        if (show == (bar.Visibility == Visibility.Visible))
        {
            return;
        }
        bar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            // Passing null removes the running animation from the transform.
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            return;
        }
        // Layout is forced so ActualWidth is measured before the animation range is set. For
        // example, width 500 slides from -120 to 500, and width 100 slides to 240, each pass
        // taking 1.6 seconds.
        bar.UpdateLayout();
        DoubleAnimation animation = new DoubleAnimation(-120d, Math.Max(bar.ActualWidth, 240d), TimeSpan.FromSeconds(1.6))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        shift.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    /// <summary>
    /// Stops the timer and clears both the progress and retry indicators, whichever one was in use.
    /// </summary>
    private void StopStepTimer()
    {
        _stepTimer.Stop();
        _stepClock.Reset();
        ProgressElapsed.Text = "";
        RetryElapsed.Text = "";
        ShowWaitBar(false);
        AnimateWaitBar(RetryWaitBar, RetryWaitBarShift, false);
        ProgressHint.Visibility = Visibility.Collapsed;
        RetryHint.Visibility = Visibility.Collapsed;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        string typed = LocationBox.Text.Trim();
        // Starts the dialog in the parent of a typed full path when that folder exists, and
        // otherwise in Program Files. For example, "C:\Apps\Tool\" is trimmed and gives "C:\Apps".
        string parent = Path.IsPathFullyQualified(typed) ? Path.GetDirectoryName(typed.TrimEnd(Path.DirectorySeparatorChar)) : null;
        OpenFolderDialog dialog = new OpenFolderDialog
        {
            Title = Strings.Location,
            InitialDirectory = parent != null && Directory.Exists(parent)
                ? parent
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        if (dialog.ShowDialog().GetValueOrDefault())
        {
            LocationBox.Text = InstallLocation.Resolve(dialog.FolderName, _currentLocation);
        }
    }

    private void OnRestart(object sender, RoutedEventArgs e)
    {
        InstallLog.Write("Ponowne uruchomienie komputera na zadanie uzytkownika");
        // Asks Windows to reboot after a 5-second delay without opening a console window, then
        // closes the installer.
        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 5");
        startInfo.CreateNoWindow = true;
        startInfo.UseShellExecute = false;
        Process.Start(startInfo)?.Dispose();
        _allowClose = true;
        Close();
    }

    private void ReportUninstallProgress(int percent, string text)
    {
        // Worker-thread callback. Invoke blocks the worker until the UI has shown the progress.
        Dispatcher.Invoke(() => ShowProgress(percent, text));
    }

    private void AppendUninstallLog(string line)
    {
        // Each log line is appended as a dash-prefixed line.
        Dispatcher.Invoke(() => ProgressLog.Text += "- " + line + "\n");
    }

    private void ReportInstallProgress(int percent, string text)
    {
        Dispatcher.Invoke(() => ShowProgress(percent, text));
    }

    private void AppendInstallLog(string line)
    {
        Dispatcher.Invoke(() => ProgressLog.Text += "- " + line + "\n");
    }

    /// <summary>
    /// Chosen once in the constructor from the detected and payload versions.
    /// </summary>
    private enum SetupMode
    {
        Install = 0,
        Update = 1,
        Repair = 2
    }
}
