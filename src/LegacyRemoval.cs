using Microsoft.Win32;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Decides whether an uninstaller can remove a retired product.</summary>
public static class LegacyRemoval
{
    /// <summary>The state the Windows Installer reports for a product it does not know.</summary>
    public const int MsiProductUnknown = -1;

    /// <param name="msiProductState">The state MSI reports, which may be <see cref="MsiProductUnknown"/>.</param>
    public static bool UninstallerCanRemove(int msiProductState)
        => msiProductState != MsiProductUnknown;
}
