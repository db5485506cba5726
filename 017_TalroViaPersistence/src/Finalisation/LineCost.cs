using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The unit cost the stock ledger applied to one sale line's movement, and the basis it was
/// valued on; written onto the sale line so margin reads need no ledger join.
/// </summary>
/// <param name="UnitCost">The unit cost the ledger applied.</param>
/// <param name="Basis">How that cost was arrived at.</param>
public readonly record struct LineCost(Money UnitCost, CostBasis Basis);
