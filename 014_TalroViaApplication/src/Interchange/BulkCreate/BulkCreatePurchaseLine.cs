using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

// One optional line of the preceding transaction submitted with the import: the shared RowKey
// correlating it to the group whose rows it follows, the product the party received (by resolved
// Uid), the quantity, and the unit purchase cost ‚ÄĒ the valuation basis of the line.
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreatePurchaseLine(int RowKey, Guid ProductUid, decimal Quantity, Money UnitCost);
