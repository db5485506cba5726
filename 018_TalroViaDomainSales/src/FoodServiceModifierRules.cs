namespace TalroVia.Domain.Sales;

/// <summary>
/// One modifier chosen against a cart line, carrying the depth it was chosen at rather
/// than a bare string list. A flat string list per line is a dead end: restructuring a
/// modifier tree — a sub-modifier moved into a separate line — needs to know which
/// modifier each selection sits under, or a Depth-1 selection orphans under the wrong
/// parent when the tree shape changes.
///
/// A modifier tree has at most two levels. `ParentName` is only
/// meaningful at Depth 1, naming the depth-0 modifier this selection is reached
/// from; it is empty at Depth 0.
/// </summary>
/// <param name="Group">
/// The modifier group this selection belongs to.
/// </param>
/// <param name="Name">The modifier's name.</param>
/// <param name="PriceDelta">
/// Signed — a negative delta is a discount. The delta is kept apart from the line's
/// base price rather than folded into it.
/// </param>
/// <param name="Depth">0 for a direct selection, 1 for a sub-modifier reached from `ParentName`.</param>
public readonly record struct CartLineModifier(
	string Group,
	string Name,
	Core.Monetary.Money PriceDelta,
	int Depth,
	string ParentName = ""
);

/// <summary>The domain rules a modifier tree and its required groups have to satisfy.</summary>
/// <remarks>
/// These are about the *shape* of a chosen modifier list.
/// Kept pure (no database) so the rule is exercised without standing up a whole database.
/// </remarks>
public static class FoodServiceModifierRules
{
	/// <summary>
	/// Rejects a modifier list whose tree is deeper than the two-level bound,
	/// or whose depth-1 entries name no parent.
	/// </summary>
	/// <param name="modifiers">The modifier list to check, before any row is written.</param>
	/// <exception cref="ArgumentException">A modifier's depth falls outside the legal two-level range, or a depth-1 modifier has no parent.</exception>
	public static void ValidateDepth(IReadOnlyList<CartLineModifier> modifiers)
	{
		ArgumentNullException.ThrowIfNull(modifiers);

		// The first bad entry throws, so later entries go unchecked; an empty list passes with no
		// error.
		foreach (CartLineModifier modifier in modifiers)
		{
			// Only depths 0 and 1 pass; a negative depth is rejected here too, not only a third
			// level.
			if (modifier.Depth is < 0 or > 1)
			{
				throw new ArgumentException(
					FormattableString.Invariant($"'{modifier.Name}' is at depth {modifier.Depth}. UX-BIZ-043 caps a modifier tree at two levels (0 and 1) -- a third level is restructured into a separate item rather than represented here."),
					nameof(modifiers));
			}

			// An empty ParentName counts as no parent, but a null one would throw on Length rather
			// than reach this message.
			if (modifier.Depth == 1 && modifier.ParentName.Length == 0)
			{
				throw new ArgumentException(
					FormattableString.Invariant($"'{modifier.Name}' is at depth 1 and names no parent. A sub-modifier chosen under nothing is a tree with no top -- UX-BIZ-042's 'reached from the committed line' has nothing to reach it from."),
					nameof(modifiers));
			}
		}
	}

	/// <summary>
	/// Whether any of <paramref name="requiredGroups"/> has no selection yet in
	/// <paramref name="chosen"/>.
	/// </summary>
	public static bool HasUnmetRequiredGroup(
		IReadOnlyList<string> requiredGroups,
		IReadOnlyList<CartLineModifier> chosen
	)
	{
		ArgumentNullException.ThrowIfNull(requiredGroups);
		ArgumentNullException.ThrowIfNull(chosen);

		// An empty requiredGroups returns false, and a group listed twice is checked twice with
		// the same result.
		foreach (string group in requiredGroups)
		{
			bool found = false;

			foreach (CartLineModifier modifier in chosen)
			{
				// Ordinal match, so group names must agree in case exactly; one selection at any
				// depth is enough to meet a group.
				if (string.Equals(modifier.Group, group, StringComparison.Ordinal))
				{
					found = true;
					break;
				}
			}

			if (!found)
			{
				// Stops at the first unmet group, so the caller learns that one is missing, not
				// which or how many.
				return true;
			}
		}

		return false;
	}
}
