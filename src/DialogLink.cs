/*
 * Describes a dialog link: its label, an action reporting success, and optional completion text.
 */
namespace Dalnerix.OptimaSaaS.Installer;

public sealed record DialogLink(string Text, Func<bool> Run, string? Done = null);
