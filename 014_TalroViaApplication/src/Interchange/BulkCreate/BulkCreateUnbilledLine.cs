using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

// One product unbilled by a preceding transaction submitted with the import: the shared RowKey
// correlating it to the group it follows, the product (by resolved Uid), and why the party never
// billed it.
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreateUnbilledLine(int RowKey, Guid ProductUid, BulkCreateUnbilledReason Reason);
