namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Wynik odtwarzania przerwanej aktualizacji.</summary>
public sealed record RecoveryResult(
    RecoveryOutcome Outcome,
    UpdateJournal? Journal = null,
    Exception? Error = null);
