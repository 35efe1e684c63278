/*
 * Plain records for a stored snapshot: a hive with keys, each key holding its view, path and named
 * values kept as text.
 */
using Microsoft.Win32;

namespace Dalnerix.OptimaSaaS.Installer;

public sealed record RegistrySnapshotValue(string Name, RegistryValueKind Kind, IReadOnlyList<string> Data);

public sealed record RegistrySnapshotKey(RegistryView View, string SubKey, IReadOnlyList<RegistrySnapshotValue> Values);

public sealed record RegistrySnapshotData(RegistryHive Hive, IReadOnlyList<RegistrySnapshotKey> Keys);
