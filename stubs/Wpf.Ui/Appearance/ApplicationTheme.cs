// Stand-in for the WPF-UI library, written from what the installer calls.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
    HighContrast
}
