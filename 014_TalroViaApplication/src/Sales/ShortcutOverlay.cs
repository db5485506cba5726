namespace TalroVia.Application.Sales;

/// <summary>
/// One command's chord on this machine, for everyone or for one role.
/// </summary>
/// <remarks>
/// <see cref="Chord"/> <see cref="ShortcutChord.None"/> is a decision, not a gap: it withdraws
/// the shipped chord, and treating it as "no record" instead would resurrect every binding
/// that had been cleared.
/// </remarks>
/// <param name="RoleUid">
/// <see cref="Guid.Empty"/> is this machine for everyone; otherwise this machine for one role.
/// </param>
/// <param name="Command">The command rebound, as a <see cref="SalesCommand"/> value.</param>
/// <param name="Chord">The replacement — possibly <see cref="ShortcutChord.None"/>.</param>
public readonly record struct ShortcutOverride(
	Guid RoleUid,
	SalesCommand Command,
	ShortcutChord Chord);

/// <summary>
/// Resolves overrides over <see cref="ShortcutProfile.Shipped"/>.
/// </summary>
/// <remarks>
/// <para>Precedence:</para>
/// <list type="number">
/// <item><description>
/// <b>This role's record on this machine</b> beats the whole-machine one.
/// </description></item>
/// <item><description>
/// <b>The machine record</b> beats the shipped table.
/// </description></item>
/// <item><description>
/// <b>The shipped table fills in whatever neither record addressed</b>, so a command
/// nobody overrode costs no record and keeps its chord.
/// </description></item>
/// </list>
/// </remarks>
public static class ShortcutOverlay
{
	/// <summary>
	/// <paramref name="overrides"/> resolved for <paramref name="roleUid"/>, in the shipped
	/// table's order; a command an override cleared is left out.
	/// </summary>
	public static IReadOnlyList<ShortcutBinding> EffectiveFor(
		Guid roleUid, IReadOnlyList<ShortcutOverride> overrides)
	{
		ArgumentNullException.ThrowIfNull(overrides);
		var effective = new Dictionary<SalesCommand, ShortcutChord>();

		foreach (var shared in overrides)
		{
			// Whole-machine records are applied first so the role's pass below overwrites them;
			// the order of the two loops is the precedence.
			if (shared.RoleUid == Guid.Empty)
			{
				// A later record for the same command in the list replaces an earlier one.
				effective[shared.Command] = shared.Chord;
			}
		}

		foreach (var role in overrides)
		{
			// The Guid.Empty guard keeps a machine-wide resolution from applying the machine
			// records twice.
			if (role.RoleUid == roleUid && roleUid != Guid.Empty)
			{
				effective[role.Command] = role.Chord;
			}
		}

		var list = new List<ShortcutBinding>(ShortcutProfile.Shipped.Count);
		foreach (var shipped in ShortcutProfile.Shipped)
		{
			// A command with no record keeps its shipped binding unchanged.
			if (!effective.TryGetValue(shipped.Command, out var chord))
			{
				list.Add(shipped);
				continue;
			}

			// A None chord drops the command from the result rather than keeping it with no chord.
			if (chord.IsPresent)
			{
				// The override replaces the binding's chord and keeps its group, its
				// permission, its scope and its screen.
				list.Add(shipped with { Chord = chord });
			}
		}

		return list;
	}

	/// <summary>
	/// What <paramref name="effective"/> differs from the shipped table in, written back as
	/// whole-machine overrides.
	/// </summary>
	/// <remarks>
	/// An unchanged binding writes nothing; a moved or cleared one writes its new chord.
	/// </remarks>
	public static IReadOnlyList<ShortcutOverride> DeparturesOf(IReadOnlyList<ShortcutBinding> effective)
	{
		ArgumentNullException.ThrowIfNull(effective);
		var departures = new List<ShortcutOverride>();
		var handled = new HashSet<SalesCommand>();

		foreach (var shipped in ShortcutProfile.Shipped)
		{
			// Only the first shipped row for a command is compared; a repeated command yields at
			// most one override.
			if (!handled.Add(shipped.Command))
			{
				// One rule for each command.
				continue;
			}

			// The cast to nullable makes FirstOrDefault return null on no match, rather than a
			// default binding with a default command.
			var moved = effective.Where(binding => binding.Command == shipped.Command)
				.Select(binding => (ShortcutBinding?)binding)
				.FirstOrDefault();
			if (moved is not { } binding)
			{
				// A shipped command the resolution no longer contains is written back as
				// cleared rather than throwing on an empty match.
				departures.Add(new ShortcutOverride(Guid.Empty, shipped.Command, ShortcutChord.None));
				continue;
			}

			if (binding.Chord != shipped.Chord)
			{
				// Moved — including to None, which is how a cleared command survives the
				// round trip rather than resurrecting the shipped chord on the far side.
				departures.Add(new ShortcutOverride(Guid.Empty, shipped.Command, binding.Chord));
			}
		}

		return departures;
	}

	/// <summary>
	/// The conflicts <paramref name="overrides"/> produce for any of <paramref name="roles"/>
	/// or for the machine as a whole.
	/// </summary>
	/// <remarks>
	/// This is <see cref="ShortcutProfile.Conflicts"/>'s question asked of each resolution
	/// rather than of a table: folding an override over the shipped bindings can alias two
	/// commands to one chord.
	/// </remarks>
	public static IReadOnlyList<ShortcutConflict> ConflictsAcross(
		IReadOnlyList<Guid> roles, IReadOnlyList<ShortcutOverride> overrides)
	{
		ArgumentNullException.ThrowIfNull(roles);
		ArgumentNullException.ThrowIfNull(overrides);
		var result = new List<ShortcutConflict>();

		// Guid.Empty is appended so the machine-wide resolution is checked too, and Distinct stops
		// it being checked twice if a caller passed it.
		foreach (var candidate in roles.Append(Guid.Empty).Distinct())
		{
			foreach (var conflict in ShortcutProfile.Conflicts(EffectiveFor(candidate, overrides)))
			{
				// A conflict equal to one already reported is not added again.
				if (!result.Contains(conflict))
				{
					result.Add(conflict);
				}
			}
		}

		return result;
	}
}
