using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Dalnerix.OptimaSaaS.Installer;

public sealed record WsusBypassState(RegistrySnapshotData Policies, RegistrySnapshotValue? RepairSource)
{
	public string Serialize()
		=> JsonSerializer.Serialize(this, Options);

	/// <summary>
	/// Parse handles null, a half-written file, unexpected element types and structurally
	/// invalid registry data; the caller removes such a file like a damaged update journal.
	/// </summary>
	public static WsusBypassState? Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}

		try
		{
			var state = JsonSerializer.Deserialize<WsusBypassState>(text, Options);
			// A half-written file can deserialize to a state that then fails mid-restore - validate fully here.
			if (state?.Policies?.Keys == null
				|| state.Policies.Keys.Any(k => k?.SubKey == null || k.Values == null || k.Values.Any(v => !IsComplete(v)))
				|| state.RepairSource != null && !IsComplete(state.RepairSource))
			{
				return null;
			}

			// Rebuilding the snapshot here makes structurally invalid registry data throw during
			// parsing instead of in the middle of a restore.
			RegistrySnapshot.FromData(state.Policies);
			if (state.RepairSource is { } repairSource)
			{
				RegistrySnapshot.ValueOf(repairSource);
			}

			return state;
		}
		catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException)
		{
			return null;
		}
	}

	private static bool IsComplete(RegistrySnapshotValue value)
		=> value != null && value.Name != null && value.Data != null;

	private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
}

/// <summary>
/// Temporarily removes the administrative Windows Update policies (in particular WSUS) that make
/// dism report 0x800f0950 even though the package belongs to Windows, runs the action and restores
/// the policies afterwards - even when the action fails or the restore itself is interrupted.
///
/// The saved copy survives a killed process: if it is still there on the next run, the policies are
/// restored before anything else.
/// </summary>
public sealed class WsusBypass
{
	public static readonly IReadOnlyList<string> MachinePolicyKeys =
	[
		@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
		@"SOFTWARE\Microsoft\WindowsUpdate\UpdatePolicy\GPCache",
	];

	private readonly RegistryHive hive;
	private readonly RegistryView view;
	private readonly IReadOnlyList<string> policyKeys;
	private readonly string servicingKey;
	private readonly IUpdateJournalStore store;
	private readonly Action<bool> runService;

	public const string RepairSourceName = "RepairContentServerSource";
	public const string MachineServicingKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Servicing";

	public WsusBypass(
		RegistryHive hive,
		RegistryView view,
		IReadOnlyList<string> policyKeys,
		string servicingKey,
		IUpdateJournalStore store,
		Action<bool> runService)
	{
		this.hive = hive;
		this.view = view;
		this.policyKeys = policyKeys;
		this.servicingKey = servicingKey;
		this.store = store;
		this.runService = runService;
	}

	public int? Run(Func<int?> action)
	{
		WsusBypassState? state;
		try
		{
			// A leftover copy means an earlier bypass never restored the policies.
			if (store.Load() != null)
			{
				// A previous run was killed during the bypass - its copy must be restored BEFORE a
				// new one overwrites it.
				InstallLog.Write(".NET 3.5: jest kopia zasad Windows Update z wczesniejszego pominiecia WSUS - najpierw przywracanie");
				if (Recover() == RecoveryOutcome.Failed)
				{
					InstallLog.Write(".NET 3.5: wczesniejsza kopia zasad nie zostala przywrocona - pomijam obejscie WSUS, zeby jej nie nadpisac");
					// Capturing now would save the already-removed policies over the only good
					// copy, so the bypass is skipped.
					return null;
				}
			}

			state = Capture();
			if (state != null)
			{
				// The copy is written before the policies are removed - if the process dies in between, the
				// next run finds it and restores the policies.
				store.Save(state.Serialize());
			}
		}
		catch (Exception ex) when (IsRegistryError(ex))
		{
			// Without a copy the policies could not be restored afterwards, so the bypass is skipped.
			InstallLog.Write(".NET 3.5: nie udalo sie zapisac kopii zasad Windows Update (" + ex.Message + ") - pomijam obejscie WSUS");
			return null;
		}

		if (state == null)
		{
			InstallLog.Write(".NET 3.5: brak kluczy zasad Windows Update do skopiowania - pomijam obejscie WSUS");
			return null;
		}

		InstallLog.Write($".NET 3.5: tymczasowe pominiecie WSUS, kopia zasad w rejestrze instalatora (wartosc {nameof(WsusBypass)}, kluczy {state.Policies.Keys.Count})");
		try
		{
			using (var machine = RegistryKey.OpenBaseKey(hive, view))
			using (var servicing = machine.CreateSubKey(servicingKey))
			{
				// Set before the policies are removed; the original value is captured in state and
				// written back on restore.
				servicing!.SetValue(RepairSourceName, 2, RegistryValueKind.DWord);
			}

			// The service is stopped before the policies are removed and started again afterwards.
			runService(false);
			DeletePolicies();
			runService(true);

			return action();
		}
		finally
		{
			// Runs even if action throws. The copy is only removed when the restore succeeded,
			// leaving it for Recover otherwise.
			if (TryRestore(state))
			{
				Forget();
				InstallLog.Write(".NET 3.5: przywrocono ustawienia WSUS");
			}
		}
	}

	/// <summary>
	/// Puts the administrative Windows Update policies back after an interrupted run and removes the
	/// copy only once they are restored. A copy that still cannot be restored stays so the
	/// next run tries again.
	/// An unreadable copy is removed: there are no policies it could put back.
	/// </summary>
	public RecoveryOutcome Recover()
	{
		string? text;
		try
		{
			text = store.Load();
		}
		catch (Exception ex) when (IsRegistryError(ex))
		{
			InstallLog.Write(".NET 3.5: nie odczytano kopii zasad Windows Update: " + ex.Message);
			return RecoveryOutcome.None;
		}

		if (text == null)
		{
			return RecoveryOutcome.None;
		}

		var state = WsusBypassState.Parse(text);
		if (state == null)
		{
			InstallLog.Write(".NET 3.5: kopia zasad Windows Update po przerwanym pominieciu WSUS jest nieczytelna - usunieta bez zmian w zasadach, tresc: " + text);
			Forget();
			return RecoveryOutcome.Cleared;
		}

		InstallLog.Write(".NET 3.5: wykryto przerwane pominiecie WSUS - przywracanie zasad Windows Update z kopii");
		// The copy is kept on failure so a later run retries; only an unparseable copy is deleted.
		if (!TryRestore(state))
		{
			return RecoveryOutcome.Failed;
		}

		Forget();
		InstallLog.Write(".NET 3.5: zasady Windows Update przywrocone po przerwanym pominieciu WSUS, kopia usunieta");
		return RecoveryOutcome.Restored;
	}

	/// <returns>null when no policy keys were captured - nothing WSUS-related to remove</returns>
	private WsusBypassState? Capture()
	{
		var policies = RegistrySnapshot.CaptureTrees(hive, view, [.. policyKeys]);
		if (policies == null)
		{
			return null;
		}

		using var machine = RegistryKey.OpenBaseKey(hive, view);
		using var servicing = machine.OpenSubKey(servicingKey);
		var repairSource = servicing?.GetValue(RepairSourceName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
		return new WsusBypassState(
			policies.ToData(),
			repairSource == null ? null : RegistrySnapshot.Describe(RepairSourceName, repairSource, servicing!.GetValueKind(RepairSourceName)));
	}

	/// <summary>
	/// True only when the policies are back in place. Each step is attempted regardless of the
	/// previous ones, so a locked service does not stop the policies from being restored.
	/// </summary>
	private bool TryRestore(WsusBypassState? state)
	{
		try
		{
			// state is non-null at every call site, as Run returns earlier when Capture yields
			// null.
			Restore(state!);
			return true;
		}
		catch (Exception ex)
		{
			InstallLog.Write(".NET 3.5: nie przywrocono zasad Windows Update (" + ex.Message + ") - kopia zostaje, kolejna proba przy nastepnym uruchomieniu instalatora");
			return false;
		}
	}

	private void Restore(WsusBypassState state)
	{
		// A failure of one step does not stop the other ones.
		var errors = new List<string>();
		Attempt(() => runService(false), "zatrzymanie uslugi Windows Update", errors);
		foreach (var key in policyKeys)
		{
			Attempt(() =>
			{
				using var machine = RegistryKey.OpenBaseKey(hive, view);
				// Keys are deleted before writing the copy so values added while bypassed do not
				// survive next to the restored ones.
				machine.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
			}, "usuniecie klucza " + key, errors);
		}

		Attempt(() => RegistrySnapshot.FromData(state.Policies).Restore(), "zapis zasad z kopii", errors);

		Attempt(() =>
		{
			using var machine = RegistryKey.OpenBaseKey(hive, view);
			using var servicing = machine.CreateSubKey(servicingKey);
			if (state.RepairSource is { } repairSource)
			{
				// The value is written back with its original kind.
				servicing!.SetValue(repairSource.Name, RegistrySnapshot.ValueOf(repairSource), repairSource.Kind);
			}
			else
			{
				servicing!.DeleteValue(RepairSourceName, throwOnMissingValue: false);
			}
		}, RepairSourceName, errors);

		Attempt(() => runService(true), "uruchomienie uslugi Windows Update", errors);

		if (errors.Count > 0)
		{
			// Collected errors are reported together after every step has been tried, so
			// TryRestore returns false and the copy stays.
			throw new IOException(string.Join("; ", errors));
		}
	}

	private static void Attempt(Action step, string name, List<string> errors)
	{
		try
		{
			step();
		}
		catch (Exception ex)
		{
			InstallLog.Write(".NET 3.5: przywracanie zasad - " + name + ": " + ex.Message);
			errors.Add(name + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Removes the policy keys together with all their values.
	/// </summary>
	private void DeletePolicies()
	{
		using var machine = RegistryKey.OpenBaseKey(hive, view);
		foreach (var key in policyKeys)
		{
			machine.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
		}
	}

	/// <summary>
	/// A stale copy that cannot be removed must not turn a successful action into a failure.
	/// Only registry errors are swallowed - anything else is a logic bug that must stay visible.
	/// </summary>
	private void Forget()
	{
		try
		{
			store.Delete();
		}
		catch (Exception ex) when (IsRegistryError(ex))
		{
			InstallLog.Write(".NET 3.5: nie usunieto kopii zasad Windows Update: " + ex.Message);
		}
	}

	/// <summary>
	/// Only these exceptions are treated as store or registry failures; anything else propagates.
	/// </summary>
	private static bool IsRegistryError(Exception ex)
		=> ex is IOException or UnauthorizedAccessException or SecurityException;
}
