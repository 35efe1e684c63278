// Stand-in for the WPF-UI library, written from what the installer calls.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Puts the accent colours into the application's resources.</summary>
public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent)
    {
        if (Application.Current is not { } app) { return; }
        var resources = app.Resources;
        resources["SystemAccentColor"] = systemAccent;
        resources["SystemAccentColorPrimary"] = primaryAccent;
        resources["SystemAccentColorSecondary"] = secondaryAccent;
        resources["SystemAccentColorTertiary"] = tertiaryAccent;
        var fill = new SolidColorBrush(primaryAccent);
        fill.Freeze();
        resources["AccentFillColorDefaultBrush"] = fill;
    }
}
