using System.Collections.Generic;

namespace TalroVia.Application.Inventory;

/// <summary>One page of the stock list with its tiles, display flags and locations.</summary>
public sealed record StockListPage(
    IReadOnlyList<StockListRow> Rows,
    int TotalRows,
    int PageIndex,
    int PageSize,
    StockTiles Tiles,
    bool ShowsCost,
    bool ShowsLocations,
    bool ShowsLevels,
    bool ShowsExpiry,
    IReadOnlyList<StockLocationFacts> Locations);
