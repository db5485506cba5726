/*
 * Builds this profile's read-only views of how a product relates to its suppliers. ForProduct does
 * all its work inside one writer.Read call: it lists the product's non-archived links, each with
 * its newest agreed cost, and merges in the delivery history from ProductDeliveries. It then adds
 * the active suppliers that delivered the product but have no link. CostHistory lists every
 * agreed-cost entry for one product and supplier pair. Both methods rebuild costs through
 * SqliteProductSupplierStore.CostOf and read money with the currency captured at construction.
 */
using System.Runtime.CompilerServices;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static TalroVia.Persistence.Procurement.ProcurementRead;

namespace TalroVia.Persistence.Procurement;

/// <summary>What this profile learned about the products its deliveries carried: the suppliers
/// a product is tied to, and what each commitment says about the price. Read-only, like its
/// siblings — the links are filed through <see cref="SqliteProductSupplierStore" />.</summary>
[EditionFeature(Feature.PurchaseOrderTrail)]
public sealed class SqliteProductSupplierReads : IProductSupplierReads
{
    /// <summary>
    /// Every query runs inside writer.Read, which gives the lambda a connection and returns the
    /// lambda's result.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    /// <param name="currency">The profile currency — what every <c>money</c> column is read in.</param>
    public SqliteProductSupplierReads(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <inheritdoc />
    public ProductSuppliersView ForProduct(Guid productUid)
    {
        // The product's links that are not archived, preferred first, each with its newest
        // agreed cost.
        return writer.Read(connection =>
        {
            // Link rows are collected first so the delivery history can be merged in afterwards,
            // in a single pass.
            var lines = new List<LinkRow>();

            var arguments = new SqlArguments();
            // The token that Add returns goes into the SQL in place of {0}, while the value itself
            // travels in arguments.
            var product = arguments.Add(productUid);
            // The subquery picks one cost row per link: the latest effective_day, then the latest
            // occurred_at_utc, then the highest uid to break ties. A link with no cost rows gets
            // NULL columns, so its Agreed is null. A supplier status other than 1 counts as
            // archived. Rows are ordered preferred first, then by name ignoring case, then by uid
            // so equal names keep a stable order.
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant(FormattableStringFactory.Create(@"SELECT ps.uid, ps.supplier_uid, s.name, s.status, ps.supplier_code, ps.is_preferred,
       c.cost_e4, c.quoted_cost_e4, c.quoted_factor, c.pack_uid, c.effective_day
FROM product_supplier ps
JOIN supplier s ON s.uid = ps.supplier_uid
LEFT JOIN product_supplier_cost c ON c.uid = (
    SELECT n.uid FROM product_supplier_cost n
    WHERE n.product_supplier_uid = ps.uid
    ORDER BY n.effective_day DESC, n.occurred_at_utc DESC, n.uid DESC
    LIMIT 1)
WHERE ps.product_uid = {0} AND ps.is_archived = 0
ORDER BY ps.is_preferred DESC, s.name COLLATE NOCASE, ps.uid;", product)),
                arguments,
                row => lines.Add(new LinkRow(
                    LinkUid: Uid(row, 0),
                    SupplierUid: Uid(row, 1),
                    Name: Text(row, 2),
                    Archived: raw.sqlite3_column_int(row, 3) != 1,
                    Code: Text(row, 4),
                    Preferred: raw.sqlite3_column_int(row, 5) != 0,
                    Agreed: OptionalInteger(row, 6) is { } unit
                        ? SqliteProductSupplierStore.CostOf(
                            unit,
                            OptionalInteger(row, 7),
                            OptionalInteger(row, 8),
                            OptionalUid(row, 9),
                            raw.sqlite3_column_int(row, 10),
                            currency)
                        : null)));

            // The most recent deliveries, grouped, for the whole product in one pass — never a
            // query per row of the link list.
            var deliveries = ProductDeliveries.Read(connection, productUid);

            // Each link with the last two delivered unit costs from its supplier.
            var linked = lines
                .Select(line => new ProductSupplierLine(
                    LinkUid: line.LinkUid,
                    SupplierUid: line.SupplierUid,
                    SupplierName: line.Name,
                    SupplierArchived: line.Archived,
                    SupplierCode: line.Code,
                    IsPreferred: line.Preferred,
                    Agreed: line.Agreed,
                    LastCost: deliveries.GetValueOrDefault(line.SupplierUid) is { Count: > 0 } received
                        ? received[0].UnitCost(currency)
                        : null,
                    PreviousCost: deliveries.GetValueOrDefault(line.SupplierUid) is { Count: > 1 } older
                        ? older[1].UnitCost(currency)
                        : null,
                    LastBoughtAtUtc: deliveries.GetValueOrDefault(line.SupplierUid) is { Count: > 0 } last
                        ? DateTimeOffset.FromUnixTimeSeconds(last[0].ReceivedAtUtc)
                        : null))
                .ToList();

            // These are the supplier uids already shown as links. They are used to find suppliers
            // that delivered the product without being linked.
            var listed = new HashSet<Guid>(lines.Select(line => line.SupplierUid));

            // Suppliers that delivered this product but are not in its link list; only active
            // ones are named.
            var delivered = deliveries.Keys.Where(supplier => !listed.Contains(supplier)).ToArray();
            var names = new Dictionary<Guid, string>();
            // With no unlinked deliverers, the lookup is skipped entirely, so the query never runs
            // with an empty IN list.
            if (delivered.Length > 0)
            {
                var suppliers = new SqlArguments();
                // One placeholder per supplier: three delivered suppliers give three
                // comma-separated tokens inside IN (...).
                var placeholders = string.Join(",", delivered.Select(suppliers.Add));
                SqlitePurchaseOrderReads.Read(
                    connection,
                    FormattableString.Invariant(FormattableStringFactory.Create(
                        @"SELECT uid, name FROM supplier WHERE status = 1 AND uid IN ({0});", placeholders)),
                    suppliers,
                    row => names[Uid(row, 0)] = Text(row, 1));
            }

            // Only suppliers found by the status = 1 lookup have a name, so the others drop out
            // here. Entry [0] of each delivery list is what this method treats as the latest one.
            // The result is sorted by most recent purchase, then by name ignoring case.
            var notListed = delivered
                .Where(names.ContainsKey)
                .Select(supplier => new DeliveredNotListed(
                    SupplierUid: supplier,
                    SupplierName: names[supplier],
                    LastCost: deliveries[supplier][0].UnitCost(currency),
                    LastBoughtAtUtc: DateTimeOffset.FromUnixTimeSeconds(deliveries[supplier][0].ReceivedAtUtc)))
                .OrderByDescending(each => each.LastBoughtAtUtc)
                .ThenBy(each => each.SupplierName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new ProductSuppliersView(productUid, linked, notListed, true);
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<AgreedCostEntry> CostHistory(Guid productUid, Guid supplierUid)
    {
        // Every commitment against the link, newest first, with who filed each and when.
        return writer.Read(connection =>
        {
            var found = new List<AgreedCostEntry>();
            // The two values are added in order, so the product fills {0} and the supplier fills
            // {1}.
            var arguments = new SqlArguments();
            var product = arguments.Add(productUid);
            var supplier = arguments.Add(supplierUid);

            // The inner join returns nothing for a link without cost rows. Archived links are not
            // filtered out. The user name falls back from display_name to full_name to
            // display_username, and finally to an empty string. The nullif calls treat empty names
            // as missing, and the LEFT JOIN keeps entries whose user row is absent.
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant(FormattableStringFactory.Create(@"SELECT c.cost_e4, c.quoted_cost_e4, c.quoted_factor, c.pack_uid, c.effective_day,
       coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.display_username, ''), c.occurred_at_utc
FROM product_supplier ps
JOIN product_supplier_cost c ON c.product_supplier_uid = ps.uid
LEFT JOIN app_user u ON u.uid = c.user_uid
WHERE ps.product_uid = {0} AND ps.supplier_uid = {1}
ORDER BY c.effective_day DESC, c.occurred_at_utc DESC, c.uid DESC;", product, supplier)),
                arguments,
                row =>
                {
                    // The day number is read once and feeds both CostOf and EffectiveDay.
                    // DateOnly.FromDayNumber counts from January 1 of year 1, so day 0 is that
                    // date.
                    var day = raw.sqlite3_column_int(row, 4);
                    found.Add(new AgreedCostEntry(
                        Cost: OptionalInteger(row, 0) is { } unit
                            ? SqliteProductSupplierStore.CostOf(
                                unit,
                                OptionalInteger(row, 1),
                                OptionalInteger(row, 2),
                                OptionalUid(row, 3),
                                day,
                                currency)
                            : null,
                        EffectiveDay: DateOnly.FromDayNumber(day),
                        UserName: Text(row, 5),
                        AtUtc: SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(row, 6))));
                });

            // The cast makes the lambda's result type match the IReadOnlyList this method returns.
            return (IReadOnlyList<AgreedCostEntry>)found;
        });
    }

    /// <summary>
    /// Holds the first query's columns for one link until the delivery costs and the last purchase
    /// time are merged in.
    /// </summary>
    private sealed record LinkRow(
        Guid LinkUid,
        Guid SupplierUid,
        string Name,
        bool Archived,
        string Code,
        bool Preferred,
        TalroVia.Domain.Procurement.AgreedCost? Agreed);
}
