using TalroVia.Application.Inventory;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The shortfall check a stock write runs inside its own transaction: the movements are
/// walked in order against what each location (and, for lot-tracked takes, each lot)
/// holds now, so two takes of the same stock in one write are seen together.
/// </summary>
internal static class StockAvailability
{
    /// <summary>
    /// The first decreasing movement of a measured product that would take more than is
    /// held, or null when every take fits or the policy lets stock go below zero. Only a
    /// <see cref="NegativeStockPolicy.Blocked"/> policy refuses; products absent from
    /// <paramref name="measured"/> are not judged. With <paramref name="checkLots"/> a take
    /// that names a lot must also fit that lot's holding at the location.
    /// </summary>
    internal static StockShortfall? FirstShortfallWithin(
        DatastoreConnection connection,
        IReadOnlyList<StockMovementRequest> movements,
        IReadOnlyDictionary<Guid, StockedProduct> measured,
        NegativeStockPolicy policy,
        bool checkLots = true)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(measured);
        if (policy != NegativeStockPolicy.Blocked)
        {
            return null;
        }

        var held = new Dictionary<(Guid Product, Guid Location), long>();
        var lotHeld = new Dictionary<(Guid Lot, Guid Location), long>();
        for (var index = 0; index < movements.Count; index++)
        {
            var movement = movements[index];
            if (!measured.TryGetValue(movement.ProductUid, out var product))
            {
                continue;
            }

            var delta = movement.Quantity.ToBase().ScaledUnits;
            var signed = movement.Direction == MovementDirection.Decrease ? -delta : delta;
            var key = (movement.ProductUid, movement.LocationUid);
            if (!held.TryGetValue(key, out var onHand))
            {
                onHand = Read(connection,
                    "SELECT total_qty_e6 FROM stock_position WHERE product_uid = ?1 AND location_uid = ?2;",
                    movement.ProductUid, movement.LocationUid);
            }

            held[key] = onHand + signed;
            long? lotLeft = null;
            if (checkLots && movement.BatchUid is { } lot)
            {
                var lotKey = (lot, movement.LocationUid);
                if (!lotHeld.TryGetValue(lotKey, out var inLot))
                {
                    inLot = Read(connection,
                        "SELECT qty_e6 FROM batch_position WHERE batch_uid = ?1 AND location_uid = ?2;",
                        lot, movement.LocationUid);
                }

                lotHeld[lotKey] = inLot + signed;
                lotLeft = inLot;
            }

            if (movement.Direction != MovementDirection.Decrease)
            {
                continue;
            }

            // The figure reported is what the take could have had: the lot's holding when the
            // lot is the tighter bound, otherwise the location's, never below zero.
            var available = Math.Max(0, lotLeft is { } lotBefore ? Math.Min(lotBefore, onHand) : onHand);
            if (delta > available)
            {
                return new StockShortfall(index, movement.ProductUid,
                    Quantity.FromScaledUnits(available, product.BaseUnit));
            }
        }

        return null;
    }

    private static long Read(DatastoreConnection connection, string sql, Guid first, Guid second)
    {
        var rows = CatalogRead.Many(connection, sql,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, first);
                SecurityRowStamp.BindUid(statement, 2, second);
            },
            statement => raw.sqlite3_column_int64(statement, 0));
        return rows.Count > 0 ? rows[0] : 0;
    }
}

/// <summary>The first take that does not fit: its index in the write, its product and what was there.</summary>
internal readonly record struct StockShortfall(int MovementIndex, Guid ProductUid, Quantity Available);
