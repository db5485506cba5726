/*
 * Why a customer is skipped when adding customers to a group.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerGroups)]
public enum AddCustomersSkipReason
{
    Unknown = 1,
    WalkIn = 2,
    Archived = 3,
    AlreadyInGroup = 4,
}
