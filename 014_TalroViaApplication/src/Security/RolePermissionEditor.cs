using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// One row of the role permission editor's matrix: the line (one permission, or its
/// paired number line), whether the role holds it, and the number it writes.
/// </summary>
/// <param name="Line">The line on the screen.</param>
/// <param name="On">Whether the box beside it is ticked.</param>
/// <param name="Limit">The number the role holds against it.</param>
[EditionFeature(Feature.Security)]
public sealed record PermissionLineEdit(
    PermissionLine Line, bool On, PermissionLimit Limit);

/// <summary>
/// The role permission editor's per-line commit on <c>PermissionCatalog</c>, and the one
/// place its per-line holding reads are kept.
/// </summary>
[EditionFeature(Feature.Security)]
public static class RolePermissionEditor
{
    /// <summary>
    /// A ceiling that offers zero for every key, so an untyped number never grants an
    /// unlimited one.
    /// </summary>
    public static Func<PermissionKey, PermissionLimit> FailClosed => _ => PermissionLimit.UpTo(0);

    /// <summary>
    /// Applies the drafted matrix to the role's stored permissions, returning the role's
    /// resulting permission set. Turning a line off removes its keys; turning it on writes
    /// the number it carries for a limited pair, an unlimited pass for a flag, and keeps a
    /// held number or takes the offered ceiling for any other key.
    /// </summary>
    /// <param name="current">The role's stored keys, with the numbers it holds against them.</param>
    /// <param name="edits">The whole drafted matrix — every line, changed or not.</param>
    /// <param name="newCeiling">
    /// The ceiling the page offers a key that bears a number and that the role does not
    /// already hold.
    /// </param>
    public static IReadOnlyDictionary<PermissionKey, PermissionLimit> Apply(
        IReadOnlyDictionary<PermissionKey, PermissionLimit> current,
        IEnumerable<PermissionLineEdit> edits,
        Func<PermissionKey, PermissionLimit> newCeiling)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(newCeiling);

        // The matrix is applied to a copy, so current is never changed; keys on no edited line
        // pass through untouched.
        var drafted = new Dictionary<PermissionKey, PermissionLimit>(current);

        foreach (PermissionLineEdit edit in edits)
        {
            // A null row aborts the whole apply before anything is returned, so a partial draft is
            // never handed back.
            ArgumentNullException.ThrowIfNull(edit);

            PermissionLine line = edit.Line;
            LimitedPermissionPair? pair = line.Pair;

            // Off always wins for the line's keys, whatever number the row carries.
            if (!edit.On)
            {
                foreach (PermissionKey key in line.Keys)
                    drafted.Remove(key);

                // A limited pair's approver key goes with its line.
                if (pair is not null)
                    drafted.Remove(pair.ApproverKey);

                // An off line needs no number, so the blank-limit check below applies only to
                // lines turned on.
                continue;
            }

            // A limited pair is turned on with the number it writes; a blank one would
            // grant an unlimited one.
            if (pair is not null && !edit.Limit.IsHeld)
                throw new ArgumentException(
                    "A line carrying a number is turned on with the number it writes " +
                    "(ADR-0137 D13); a blank limit would grant an unlimited one.",
                    nameof(edits));

            foreach (PermissionKey key in line.Keys)
            {
                // A limited pair's doer keys carry the number the edit wrote.
                if (pair is not null && pair.DoerKeys.Contains(key))
                {
                    // Doer keys skip the catalog lookup entirely; the edit's number is written
                    // even if the key is also a flag.
                    drafted[key] = edit.Limit;
                    continue;
                }

                // Every other key on a ticked line must be known to the catalog.
                PermissionDefinition definition = PermissionCatalog.Definition(key);

                // A flag takes no number: it is an unlimited pass.
                if (!definition.BearsThreshold)
                {
                    // A flag is rewritten as unbounded even when it held a number before.
                    drafted[key] = PermissionLimit.Unbounded;
                    continue;
                }

                // A line the role already holds keeps its number, else the offered ceiling.
                if (!drafted.TryGetValue(key, out PermissionLimit held) || !held.IsHeld)
                    drafted[key] = newCeiling(key);
            }

            // Both halves of a limited pair carry the one number.
            if (pair is not null)
                drafted[pair.ApproverKey] = edit.Limit;
        }

        // Because every line is sent, the result reflects the whole matrix; an edit list missing a
        // line leaves that line's keys as stored.
        return drafted;
    }
}
