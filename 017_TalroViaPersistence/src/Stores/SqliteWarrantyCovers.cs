using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// One product's warranty covers, device and part alike. Replaced whole:
/// written in the order given and read back by position.
///
/// Also resolves the warranty copies a sale's lines take onto the sheet
/// (<see cref="CopiesFor"/>).
/// </summary>
internal static class SqliteWarrantyCovers
{
    /// <summary>
    /// Every cover on this product, in entry order. The kind is a column, so
    /// device and part covers come back together.
    /// </summary>
    internal static IReadOnlyList<WarrantyCover> Read(DatastoreConnection connection, Guid productUid)
    {
        // Ordering by position returns covers in the order Write stored them, since position is
        // the list index.
        return CatalogRead.Many(
            connection,
            "SELECT kind, name, length, unit, start_rule, applies_to FROM product_warranty_cover WHERE product_uid = ?1 ORDER BY position;",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => new WarrantyCover(
                (WarrantyCoverKind)raw.sqlite3_column_int(statement, 0),
                raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                raw.sqlite3_column_int(statement, 2),
                (WarrantyUnit)raw.sqlite3_column_int(statement, 3),
                (WarrantyStartRule)raw.sqlite3_column_int(statement, 4)) { For = (WarrantyCoverFor)raw.sqlite3_column_int(statement, 5) });
    }

    /// <summary>
    /// The product's covers are replaced whole: all existing rows are deleted first, so an empty
    /// list leaves the product with no covers.
    /// </summary>
    internal static void Write(DatastoreConnection connection, Guid productUid, IReadOnlyList<WarrantyCover> covers)
    {
        SecurityRowStamp.Execute(
            connection,
            "DELETE FROM product_warranty_cover WHERE product_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid));
        for (var index = 0; index < covers.Count; index++)
        {
            WarrantyCover cover = covers[index];
            // The index is copied to a local so the bind callback captures this iteration's value.
            var position = index;
            SecurityRowStamp.Execute(
                connection,
                "INSERT INTO product_warranty_cover (product_uid, position, kind, name, length, unit, start_rule, applies_to) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, productUid);
                    raw.sqlite3_bind_int(statement, 2, position);
                    raw.sqlite3_bind_int(statement, 3, (int)cover.Kind);
                    raw.sqlite3_bind_text(statement, 4, cover.Name);
                    raw.sqlite3_bind_int(statement, 5, cover.Length);
                    raw.sqlite3_bind_int(statement, 6, (int)cover.Unit);
                    raw.sqlite3_bind_int(statement, 7, (int)cover.StartRule);
                    raw.sqlite3_bind_int(statement, 8, (int)cover.For);
                });
        }
    }

    /// <summary>
    /// The warranty copies for a set of sale lines, keyed by line position (the
    /// index within <paramref name="lines"/>). Each product's covers and terms
    /// are read once; a line that copies nothing is absent.
    ///
    /// A line with a device unit asks <paramref name="basisOf"/> for that unit's
    /// condition and facts, and the covers are resolved against them; otherwise
    /// the covers are copied as they stand for the sale day. A null
    /// <paramref name="basisOf"/> resolves every line with no basis.
    /// </summary>
    internal static IReadOnlyDictionary<int, string> CopiesFor(
        DatastoreConnection connection,
        IReadOnlyList<(Guid ProductUid, Guid? DeviceUnitUid)> lines,
        DateOnly saleDay,
        Func<Guid, (DeviceCondition? Condition, DeviceFacts Facts)?>? basisOf = null)
    {
        var copies = new Dictionary<int, string>();
        // Cache keyed by product so repeated products in one sale read covers and terms only once.
        var covers = new Dictionary<Guid, (IReadOnlyList<WarrantyCover> Rows, string Terms)>();
        for (var index = 0; index < lines.Count; index++)
        {
            (Guid productUid, Guid? deviceUnitUid) = lines[index];
            if (!covers.TryGetValue(productUid, out (IReadOnlyList<WarrantyCover> Rows, string Terms) unit))
            {
                IReadOnlyList<WarrantyCover> rows = Read(connection, productUid);
                // Terms are only fetched when the product has covers; a missing product row or
                // null terms reads as empty.
                var rowTerms = rows.Count == 0
                    ? string.Empty
                    : CatalogRead.One(
                        connection,
                        "SELECT warranty_terms FROM product WHERE uid = ?1;",
                        statement => SecurityRowStamp.BindUid(statement, 1, productUid),
                        statement => raw.sqlite3_column_text(statement, 0).utf8_to_string()) ?? string.Empty;
                unit = (rows, rowTerms);
                covers[productUid] = unit;
            }
            (DeviceCondition? condition, DeviceFacts facts)? basis = null;
            if (deviceUnitUid is { } value)
            {
                // With no basisOf callback a device line gets no basis and falls back to the plain
                // copy path.
                basis = basisOf is null ? null : basisOf(value);
            }
            // A line is skipped only when there are no covers and no device basis; a device unit
            // may still produce copies from its facts alone.
            if (unit.Rows.Count == 0 && basis is null)
            {
                continue;
            }
            IReadOnlyList<WarrantyCopy>? taken = null;
            if (basis is { } resolved)
            {
                ResolveCoversForUnit(unit.Rows, resolved.condition, resolved.facts, saleDay, out taken);
            }
            // Device lines use the resolved copies; other lines take the covers as they stand on
            // the sale day.
            IReadOnlyList<WarrantyCopy> written = taken ?? WarrantyCopy.Take(unit.Rows, saleDay);
            // A line whose JSON writer returns null is left out of the result, so callers must
            // treat a missing index as "no warranty copy".
            if (WarrantyCopyJson.Write(written, unit.Terms) is { } json)
            {
                copies[index] = json;
            }
        }
        return copies;
    }

    /// <summary>
    /// Resolves the covers against one unit's condition and facts, keeping every cover.
    /// </summary>
    private static void ResolveCoversForUnit(
        IReadOnlyList<WarrantyCover> covers,
        DeviceCondition? condition,
        DeviceFacts facts,
        DateOnly saleDay,
        out IReadOnlyList<WarrantyCopy> taken)
    {
        taken = TalroVia.Application.Inventory.DeviceWarranty.Resolve(covers, serialTracked: true, condition, facts, saleDay);
    }
}
