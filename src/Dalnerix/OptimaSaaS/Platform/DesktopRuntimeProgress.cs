using System;

namespace Dalnerix.OptimaSaaS.Platform;

/// <summary>
/// Zdarzenie postępu procesu runtime.
/// </summary>
// Only Downloading carries byte counts; Installing is reported with the defaults.
internal sealed record DesktopRuntimeProgress(DesktopRuntimeStage Stage, Version Version, long Received = 0, long? Total = null);
