namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>The choices an install, repair or update runs with, in MainWindow's order.</summary>
public sealed record InstallOptions(
    bool DesktopShortcut,
    bool StartMenuShortcut,
    bool EnableNetFx35,
    bool SkipNetFx48,
    bool FailAfterLegacyForTest,
    Func<bool> ConfirmWsusBypass);
