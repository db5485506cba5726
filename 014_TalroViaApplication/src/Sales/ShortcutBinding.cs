using TalroVia.Application.Security;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>
/// One chord, its meaning, and where that meaning is allowed to be asked for.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Command"/> and <see cref="Group"/> are the two halves of one meaning:
/// <see cref="Command"/> is identity and <see cref="Group"/> is presentation, and the two are
/// allowed to move independently.
/// </para>
/// <para>
/// <see cref="RequiredPermission"/> is a field on the binding and not a second table keyed
/// on <see cref="Command"/>, so there is one list and no two lists to keep in agreement.
/// </para>
/// <para>
/// <see cref="ShortcutPlaces.Overlap"/> is the one place that decides from <see cref="Scope"/>
/// and <see cref="Screen"/> which bindings may share a chord.
/// </para>
/// </remarks>
/// <param name="Command">What the chord means.</param>
/// <param name="Chord">The key combination that asks for it.</param>
/// <param name="Group">What the command-palette row and the settings page file it under.</param>
/// <param name="RequiredPermission">Null is an ungated command.</param>
/// <param name="Scope">Defaults to <see cref="ShortcutScope.Counter"/>.</param>
/// <param name="Screen">Null imposes no per-window tightening.</param>
public readonly record struct ShortcutBinding(
	SalesCommand Command,
	ShortcutChord Chord,
	SalesCommandGroup Group,
	PermissionKey? RequiredPermission,
	ShortcutScope Scope = ShortcutScope.Counter,
	string? Screen = null);

/// <summary>
/// One chord a profile binds to more than one command, with every command named, so a
/// settings screen's error list need not search the whole table again.
/// </summary>
public sealed record ShortcutConflict(
	ShortcutChord Chord,
	IReadOnlyList<SalesCommand> Commands);
