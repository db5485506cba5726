namespace TalroVia.Application.Security;

using TalroVia.Core.Editions;

/// <summary>
/// Given a role set and a limited permission pair, returns one approval step
/// per distinct bounded limit held by a non-archived role, in ascending order
/// of that limit.
/// </summary>
/// <remarks>
/// <para><b>Which rungs count.</b> A role contributes a rung when it is not
/// archived and its limit for the pair's kind is held and bounded. Rungs sort
/// ascending by their scaled units, then by role name. Rungs with the same
/// ceiling collapse to a single step, owned by the first role at that
/// ceiling.</para>
///
/// <para><b>Approvers within a step.</b> <c>Approvers</c> lists every
/// non-archived role whose approver limit is held and either unbounded or
/// strictly above the step's ceiling, ordered by role name with the shipped
/// administrator role last.</para>
/// </remarks>
[EditionFeature(Feature.RoleManagement)]
public static class ApprovalLadder
{
    /// <summary>
    /// Returns an empty list when no non-archived role holds a bounded limit for the pair's kind,
    /// including when the role set is empty.
    /// </summary>
    public static IReadOnlyList<ApprovalStep> For(
        IEnumerable<Role> roles,
        LimitedPermissionPair pair)
    {
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(pair);

        // Materialised once because it is walked again for every step.
        var nonArchived = roles.Where(role => !role.IsArchived).ToList();

        // Unbounded and absent limits are excluded here; unbounded roles can
        // still appear as approvers but never form a rung of their own.
        var bounded = nonArchived
            .Select(role => (Role: role, Limit: PermissionLabelMap.LimitOf(role.Permissions, pair.Kind)))
            .Where(rung => rung.Limit.IsHeld && !rung.Limit.IsUnbounded)
            .OrderBy(rung => rung.Limit.ScaledUnits)
            .ThenBy(rung => rung.Role.Name, StringComparer.CurrentCulture)
            .ToList();

        var steps = new List<ApprovalStep>();

        foreach (var (owner, limit) in bounded)
        {
            var ceiling = limit.ScaledUnits;
            // Bounded is sorted by ceiling then name, so the first role reaching a ceiling owns
            // the step; later roles at the same ceiling add nothing. For example, limits 50, 50,
            // 200 give two steps.
            if (steps.Any(step => step.Ceiling == ceiling))
            {
                continue;
            }

            // An approver must exceed the ceiling strictly, so a role whose approver limit equals
            // the step's ceiling cannot approve that step.
            var approvers = nonArchived
                .Where(role => role.Permissions.TryGetValue(pair.ApproverKey, out var approverLimit)
                    && approverLimit.IsHeld
                    && (approverLimit.IsUnbounded || approverLimit.ScaledUnits > ceiling))
                .OrderBy(role => role.Uid == ShippedRoles.AdministratorUid ? 1 : 0)
                .ThenBy(role => role.Name, StringComparer.CurrentCulture)
                .ToList();

            steps.Add(new ApprovalStep(owner, ceiling, approvers));
        }

        return steps;
    }
}
