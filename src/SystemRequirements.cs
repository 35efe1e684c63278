namespace Dalnerix.OptimaSaaS.Installer;

using System.Runtime.InteropServices;

/// <summary>
/// Minimalne wymagania Windows Server i Windows Client dla Dalnerix ERP Optima SaaS 2026.0.
/// Źródło: dokumentacja wymagań systemowych Dalnerix ERP Optima SaaS.
/// Pełne wsparcie: WS2019/WS2022/WS2025 x64, Windows 11 (x64, ARM). Windows 10 tylko x64 jako minimalna.
/// WS2016, Windows 10 x86, Windows 11 x86 w 2026.0 są niewspierane.
/// </summary>
public static class SystemRequirements
{
    public const int Windows11Build = 22000;
    public const int WindowsServer2019Build = 17763;
    public const int Windows10MinimumBuild = 14393;

    /// <summary>
    /// Architecture is checked before build: a build number alone cannot tell x86 or ARM from x64,
    /// and every architecture except X64 and Arm64 is Unsupported.
    /// </summary>
    public static SystemSupport Evaluate(int build, bool isServer, Architecture architecture)
    {
        if (architecture == Architecture.X64)
        {
            if (isServer)
                return build >= WindowsServer2019Build
                    ? SystemSupport.Supported
                    : SystemSupport.Unsupported;
            // Client x64 at build 22000 or later is Supported. Builds from 14393 to 21999 are only
            // Windows10EndOfSupport, so 19045 gives Windows10EndOfSupport.
            if (build >= Windows11Build)
                return SystemSupport.Supported;
            return build >= Windows10MinimumBuild
                ? SystemSupport.Windows10EndOfSupport
                : SystemSupport.Unsupported;
        }

        // Arm64 is Supported only from the Windows 11 build, whether server or client. Arm64 below
        // 22000, x86 and everything else is Unsupported.
        return architecture == Architecture.Arm64
               && build >= Windows11Build
            ? SystemSupport.Supported
            : SystemSupport.Unsupported;
    }
}
