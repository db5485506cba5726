using System;
using System.Collections.Generic;
using TalroVia.Application.Inventory;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>A stock position the integrity check could not resolve, identified by its product
/// and location.</summary>
public sealed record UnresolvedStockPosition(Guid ProductUid, Guid LocationUid);

/// <summary>The stock-integrity report: every drift the check found, plus the positions it could
/// not attribute.</summary>
public sealed record StockIntegrityReport(
    int PositionsChecked,
    IReadOnlyList<StockIntegrityFinding> Findings,
    IReadOnlyList<UnresolvedStockPosition> Unresolvable);
