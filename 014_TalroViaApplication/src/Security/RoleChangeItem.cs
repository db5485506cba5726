using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// One reviewable change to a role's permissions. Which fields are
/// meaningful depends on <see cref="Kind"/>.
/// </summary>
[EditionFeature(Feature.OwnerApp)]
public sealed record RoleChangeItem(
    RoleChangeKind Kind,
    PermissionLine Line,
    PermissionLimit Before,
    PermissionLimit After,
    int OtherCount);

/// <summary>
/// Turns the removed and added halves of a role's permission change into
/// the reviewable summary the owner is asked to approve. No database
/// access and no guard of its own.
/// </summary>
[EditionFeature(Feature.OwnerApp)]
public static class RoleChangeDescription
{
    /// <summary>
    /// The changes described by two role strings. Every key that no menu
    /// line claims is counted in one last item, so an edit the rest of the
    /// editor does not know about is still seen rather than hidden.
    /// </summary>
    public static IReadOnlyList<RoleChangeItem> Describe(string removed, string added)
    {
        // Both strings are required; an empty string is passed on to the parser.
        ArgumentNullException.ThrowIfNull(removed);
        ArgumentNullException.ThrowIfNull(added);

        // Each parsed delta maps a key name to its limit, where a null value means held without
        // bound (see LimitIn).
        var before = RoleDelta.Parse(removed);
        var after = RoleDelta.Parse(added);

        var items = new List<RoleChangeItem>();
        // Names already accounted for by a line, so the closing Other item counts only what no
        // line claims.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in PermissionLabelMap.Lines)
        {
            // The approver key of the line's pair is compared with the line's own keys, so
            // granting only the approver still shows against this line.
            var names = line.Keys.Select(key => key.Name).ToList();
            if (line.Pair is { } pair)
            {
                names.Add(pair.ApproverKey.Name);
            }

            var gainedKeys = names.Where(name => after.ContainsKey(name) && !before.ContainsKey(name)).ToList();
            var lostKeys = names.Where(name => before.ContainsKey(name) && !after.ContainsKey(name)).ToList();
            var keptKeys = names.Where(name => before.ContainsKey(name) && after.ContainsKey(name)).ToList();
            // Lines the role touches in neither string produce no item.
            if (gainedKeys.Count + lostKeys.Count + keptKeys.Count == 0)
            {
                continue;
            }

            claimed.UnionWith(gainedKeys);
            claimed.UnionWith(lostKeys);
            claimed.UnionWith(keptKeys);

            // The first doer key found in either string, and failing that the approver, is the key
            // whose limit a turned-off or limit-changed item shows.
            var doerBox = line.Pair is { } twoSided
                ? twoSided.DoerKeys.Select(key => key.Name).Concat([twoSided.ApproverKey.Name])
                    .FirstOrDefault(name => before.ContainsKey(name) || after.ContainsKey(name))
                : null;

            // A doer key kept in both strings makes this a limit change even when other keys on
            // the line were gained or lost.
            var movedKey = line.Pair is not null
                ? line.Pair.DoerKeys.Select(key => key.Name).FirstOrDefault(keptKeys.Contains)
                : null;

            // Checked first, so a kept doer key is never reported as turned on or off.
            if (movedKey is not null)
            {
                items.Add(new RoleChangeItem(
                    RoleChangeKind.LimitChanged,
                    line,
                    LimitIn(before, movedKey),
                    LimitIn(after, movedKey),
                    0));
                continue;
            }

            // Only a line where everything it held was removed counts as turned off; the before
            // limit comes from the first doer key found, or from the approver.
            if (lostKeys.Count > 0 && gainedKeys.Count == 0 && keptKeys.Count == 0)
            {
                items.Add(new RoleChangeItem(
                    RoleChangeKind.TurnedOff,
                    line,
                    LimitIn(before, doerBox),
                    PermissionLimit.NotHeld,
                    0));
                continue;
            }

            // Keys kept on both sides with no gain or loss count as a limit change only when the
            // line has a pair; a line with no pair falls through to the final case.
            if (keptKeys.Count > 0 && gainedKeys.Count == 0 && lostKeys.Count == 0 && doerBox is not null)
            {
                items.Add(new RoleChangeItem(
                    RoleChangeKind.LimitChanged,
                    line,
                    LimitIn(before, doerBox),
                    LimitIn(after, doerBox),
                    0));
                continue;
            }

            // Every remaining case, including a mix of gained and lost keys, is shown as turned
            // on.
            items.Add(new RoleChangeItem(
                RoleChangeKind.TurnedOn,
                line,
                PermissionLimit.NotHeld,
                LimitIn(after, line.Pair is { } gainedSide
                    ? gainedSide.DoerKeys.Select(key => key.Name).Concat([gainedSide.ApproverKey.Name])
                        .FirstOrDefault(name => after.ContainsKey(name))
                    : null),
                0));
        }

        // A name in both strings is counted once. For example, "x" removed and "x" added, with "x"
        // on no line, gives a count of 1.
        var otherCount = before.Keys.Concat(after.Keys)
            .Where(name => !claimed.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .Count();
        // Only emitted when something is unclaimed, and always last.
        if (otherCount > 0)
        {
            // This item has no line; readers must check the kind before using Line.
            items.Add(new RoleChangeItem(
                RoleChangeKind.Other,
                Line: null!,
                PermissionLimit.NotHeld,
                PermissionLimit.NotHeld,
                otherCount));
        }

        return items;
    }

    private static PermissionLimit LimitIn(
        IReadOnlyDictionary<string, long?> holdings,
        string? name)
    {
        // An absent name, or no name at all, reads as not held; a null value in the map reads as
        // unbounded.
        if (name is not null && holdings.TryGetValue(name, out var limit))
        {
            return limit is long units
                ? PermissionLimit.UpTo(units)
                : PermissionLimit.Unbounded;
        }

        return PermissionLimit.NotHeld;
    }
}
