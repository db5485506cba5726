using TalroVia.Application.Security;
using TalroVia.Domain.Payments;
using System.Runtime.InteropServices;

namespace TalroVia.Application.Sales;

/// <summary>
/// The one place a pressed chord becomes a sales command, gated on the actor rather than
/// the role.
/// </summary>
/// <remarks>
/// <para>
/// Permission is read off <see cref="UserActor.Permissions"/> at the moment of the press, so
/// a mid-shift grant or revocation changes the answer without re-login.
/// </para>
/// <para>
/// The surface is derived from <see cref="ShortcutMap.Bindings"/> on every call, so the
/// surface and the resolver cannot drift apart. A refusal is recorded through
/// <see cref="IShortcutAttemptRecorder"/> before the command path sees it.
/// </para>
/// </remarks>
public sealed class ShortcutRouter
{
	private readonly IShortcutAttemptRecorder recorder;
	private readonly ShortcutMap map;

	public ShortcutRouter(IShortcutAttemptRecorder recorder) : this(recorder, ShortcutProfile.Shipped)
	{
	}

	/// <param name="bindings">
	/// The profile for a map of this router's own; refused if it is <c>null</c> or conflicting.
	/// </param>
	public ShortcutRouter(IShortcutAttemptRecorder recorder, IReadOnlyList<ShortcutBinding> bindings)
		: this(recorder, new ShortcutMap(bindings))
	{
	}

	/// <summary>
	/// Resolves against a <see cref="ShortcutMap"/> another object already owns — the host's.
	/// </summary>
	/// <remarks>
	/// One map, so one adopt moves resolution with it.
	/// </remarks>
	public ShortcutRouter(IShortcutAttemptRecorder recorder, ShortcutMap map)
	{
		ArgumentNullException.ThrowIfNull(recorder);
		ArgumentNullException.ThrowIfNull(map);

		this.recorder = recorder;
		this.map = map;
	}

	/// <summary>
	/// The map a host builds once and passes to both the chrome and this router.
	/// </summary>
	public ShortcutMap Map => map;

	/// <summary>The bindings currently in force.</summary>
	public IReadOnlyList<ShortcutBinding> Bindings => map.Bindings;

	/// <summary>
	/// Replaces the whole profile with <paramref name="profile"/>, so that a resolution the
	/// caller takes next is answered from the new profile rather than a copy captured before it.
	/// </summary>
	public void Adopt(IReadOnlyList<ShortcutBinding> profile)
	{
		// The map does the conflict check and raises Changed; this router keeps no copy, so the
		// next Resolve reads the new table.
		map.Adopt(profile);
	}

	/// <summary>
	/// Rebinds the tender chords to the method catalogue's current selectable entries.
	/// </summary>
	public void AdoptPaymentMethods(IReadOnlyList<PaymentMethod> methods)
	{
		map.AdoptPaymentMethods(methods);
	}

	/// <param name="chord">The chord as pressed.</param>
	/// <returns>
	/// <see cref="SalesCommand.None"/> when nothing is bound to <paramref name="chord"/> on the
	/// counter, or when the actor lacks the command's permission — and in the permission case
	/// the refusal has already been recorded through <see cref="IShortcutAttemptRecorder"/>,
	/// so a caller that ignores the result still cannot lose the evidence.
	/// </returns>
	public SalesCommand Resolve(ShortcutChord chord, UserActor actor)
	{
		ArgumentNullException.ThrowIfNull(actor);

		// Find only looks at Counter and Everywhere bindings, so a chord bound only in a dialog
		// resolves to None here.
		if (Find(chord) is not { } binding)
		{
			return SalesCommand.None;
		}

		if (binding.RequiredPermission is not { } permission)
		{
			// An ungated binding returns its command without any permission check or record.
			return binding.Command;
		}

		// Read off the actor at the moment of the press, so a grant made a moment ago
		// takes effect and a revocation does too — re-login is not required.
		if (actor.Permissions.Has(permission))
		{
			return binding.Command;
		}

		// Recorded before returning None, so the refusal exists even if the caller discards the
		// result.
		recorder.RecordRefusal(actor, permission);
		return SalesCommand.None;
	}

	/// <summary>
	/// The command-palette's whole source: every counter command <paramref name="permissions"/>
	/// allows, derived from the same bindings the top bar is drawn from rather than from a
	/// second list.
	/// </summary>
	/// <remarks>
	/// Reads the <b>current</b> <see cref="ShortcutMap"/> on every call, so a rebind shows up
	/// on the next call without a snapshot to refresh.
	/// </remarks>
	public IReadOnlyList<ShortcutBinding> PermittedBindings(IPermissionSet permissions)
	{
		ArgumentNullException.ThrowIfNull(permissions);

		var visible = new List<ShortcutBinding>();

		foreach (var binding in map.Bindings)
		{
			if (!IsCounterKey(binding))
			{
				continue;
			}

			if (binding.RequiredPermission is not { } permission || permissions.Has(permission))
			{
				visible.Add(binding);
			}
		}

		// AsReadOnly wraps a new list built on every call, so a caller cannot alter the map
		// through it.
		return visible.AsReadOnly();
	}

	private static bool IsCounterKey(ShortcutBinding binding)
	{
		return binding.Scope is ShortcutScope.Counter or ShortcutScope.Everywhere;
	}

	private ShortcutBinding? Find(ShortcutChord chord)
	{
		if (!chord.IsPresent)
		{
			return null;
		}

		foreach (var binding in map.Bindings)
		{
			// Only the bindings the counter answers: `Counter` and `Everywhere`.
			if (binding.Chord != chord || !(binding.Scope is ShortcutScope.Counter or ShortcutScope.Everywhere))
			{
				continue;
			}

			return binding;
		}

		// Only reached when no exact match was found, so an explicit Shift+Plus binding takes
		// priority over the Plus one.
		if (chord.Key == ShortcutKey.Plus && chord.Modifiers.HasFlag(ShortcutModifiers.Shift))
		{
			// A `+` chord implies its shift, so the lookup is retried without it.
			return Find(chord with { Modifiers = chord.Modifiers & ~ShortcutModifiers.Shift });
		}

		return null;
	}

	/// <summary>
	/// Resolves a captured tender chord to the method it belongs to.
	/// </summary>
	/// <returns>
	/// The <see cref="TenderShortcut.MethodUid"/>, or <c>null</c> when the chord is not a
	/// held method's or the actor may not take that kind of tender — and in the refusal
	/// case the refusal has already been recorded, as it is for <see cref="Resolve"/>.
	/// </returns>
	public Guid? ResolveTenderMethod(ShortcutChord chord, UserActor actor)
	{
		ArgumentNullException.ThrowIfNull(actor);

		if (map.FindTender(chord) is not { } binding)
		{
			return null;
		}

		// A credit tender needs the credit permission; every other tender needs the
		// permission to create a sale.
		var permission = binding.BehaviourClass == PaymentBehaviourClass.Credit
			? Permissions.SalesCredit
			: Permissions.SalesCreate;

		if (actor.Permissions.Has(permission))
		{
			return binding.MethodUid;
		}

		recorder.RecordRefusal(actor, permission);
		return null;
	}
}
