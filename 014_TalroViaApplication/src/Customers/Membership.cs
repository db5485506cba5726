using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

/// <summary>
/// Adding a batch of customers to a group, and the outcome of moving a whole
/// group out.
///
/// <para>
/// Adding is the clean case: everyone lands in the target, and already-there
/// and not-found are reported rather than counted.
/// </para>
/// </summary>

[EditionFeature(Feature.CustomerManagement)]
public sealed record AddCustomersToGroupRequest(
    Guid                  GroupUid,
    IReadOnlyList<Guid>   CustomerUids)
{
    /// <summary>
    /// The most customers a single request may name.
    /// </summary>
    public const int MaxCustomers = 200;
}

/// <summary>
/// A customer named in the request but not added is listed here with its reason instead of being
/// counted.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record SkippedCustomer(
    Guid                CustomerUid,
    AddCustomersSkipReason Reason);

/// <summary>
/// Which customers a group moved out actually moved — and which it did not, and
/// why.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record MovedCustomer(
    Guid        CustomerUid,
    Guid?       PreviousGroupUid);

/// <summary>
/// Moved and Skipped are separate lists, so a customer appears in one or the other according to
/// what the move did.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record GroupMoveResult(
    IReadOnlyList<MovedCustomer>  Moved,
    IReadOnlyList<SkippedCustomer> Skipped);

/// <summary>
/// What adding a batch of customers to a group did. The verdict — not a bare
/// count — is the whole point: the caller needs to know whether a re-add
/// changed anything at all.
/// </summary>
[EditionFeature(Feature.CustomerManagement)]
public sealed record AddCustomersToGroupOutcome(
    CustomerVerdict                 Verdict,
    int                  Moved,
    IReadOnlyList<SkippedCustomer> Skipped);
