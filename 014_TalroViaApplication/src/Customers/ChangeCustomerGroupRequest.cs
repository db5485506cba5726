using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

/// <summary>Asks to move one customer into a group, or out of its group when <see cref="GroupUid"/> is <see langword="null"/>.</summary>
/// <param name="CustomerUid">The customer to move.</param>
/// <param name="GroupUid">The destination group, or <see langword="null"/> for none.</param>
[EditionFeature(Feature.Customers)]
public sealed record ChangeCustomerGroupRequest(Guid CustomerUid, Guid? GroupUid);
