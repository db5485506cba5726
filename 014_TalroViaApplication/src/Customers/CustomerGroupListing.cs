using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// How many customers belong to a group, active and archived.
/// </summary>
/// <remarks>
/// Counted from the same branch-scoped rows a device holds, so the count agrees with
/// what that screen is showing — and a group that is empty on this branch counts zero here even
/// when it has members on another one, since every branch mirrors the full directory.
/// </remarks>
[EditionFeature(Feature.Customers)]
public readonly record struct GroupCustomerCounts(int Active, int Archived)
{
    /// <summary>Every member, archived or not — what a group shows before its totals are loaded.</summary>
    public int Total => Active + Archived;
}

/// <summary>One group, with the figures that tell somebody renaming or deleting it what they would touch.</summary>
/// <param name="Group">The group.</param>
/// <param name="ActiveCustomers">Active customers assigned to it on this branch.</param>
/// <param name="ArchivedCustomers">
/// Archived customers still assigned to it. Archiving never clears the link, so these count too —
/// a screen that forgot them would tell somebody deleting a group it has none.
/// </param>
[EditionFeature(Feature.Customers)]
public sealed record CustomerGroupSummary(
    CustomerGroup Group,
    int ActiveCustomers,
    int ArchivedCustomers)
{
    /// <summary>Every member, archived or not — what the delete prompt is about to orphan.</summary>
    public int Customers => ActiveCustomers + ArchivedCustomers;
}

/// <summary>One page of groups, each with its customer count.</summary>
/// <param name="Groups">
/// The page asked for, in display order.
/// </param>
[EditionFeature(Feature.Customers)]
public sealed record CustomerGroupListing(IReadOnlyList<CustomerGroupSummary> Groups);
