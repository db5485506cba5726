/*
 * Carries the filters and paging window for a customer's devices query.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.Programs)]
public sealed record CustomerDevicesQuery(
    Guid CustomerUid,
    Guid? SupplierUid,
    DateOnly? From,
    DateOnly? To,
    string Text,
    int Offset,
    int Limit);
