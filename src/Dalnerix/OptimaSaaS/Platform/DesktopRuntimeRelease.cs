using System;

namespace Dalnerix.OptimaSaaS.Platform;

/// <summary>
/// Wydanie Desktop Runtime: wersja, adres pobrania i skrót pliku.
/// </summary>
internal sealed record DesktopRuntimeRelease(Version Version, string Url, string Sha512);
