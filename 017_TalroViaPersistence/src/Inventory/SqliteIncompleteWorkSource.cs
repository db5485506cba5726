using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The one scan behind the needs-completion badge and the floor's other
/// "needs a look" worklists. The flag is written by the upkeep writers, so
/// this class is nothing but its reads: each side is counted exactly, and at
/// most <c>limit</c> rows of each side come back (devices oldest first,
/// products by name), each naming the gaps it still has.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class SqliteIncompleteWorkSource : IIncompleteWorkSource
{
  /// <summary>
  /// The product side's predicate, shared by the count and the page so they
  /// cannot drift: the flag itself, minus every tracked (serial-capture)
  /// product whose category has been chosen — a serial template, which has
  /// no bar code and no prices of its own to supply.
  /// </summary>
  private const string ProductPredicate =
    "p.state = 1 AND p.is_incomplete = 1 AND"
    + " NOT (p.serial_capture_mode <> 0 AND p.category_uid IS NOT NULL)";
  private readonly DatastoreWriter writer;
  private readonly Currency currency;

  public SqliteIncompleteWorkSource(DatastoreWriter writer, Currency currency)
  {
    ArgumentNullException.ThrowIfNull(writer);
    this.writer = writer;
    this.currency = currency;
  }

  public IncompleteWork Read(int limit)
  {
    // A negative limit is treated as zero, so both lists come back empty while the two counts are
    // still exact.
    var take = Math.Max(limit, 0);
    return writer.Read(connection =>
    {
      // The counts ignore take: they always report the full totals, so the badge stays right when
      // the page is capped.
      var devices = CatalogRead.Count(
        connection,
        $"SELECT count(*) FROM serial s {SqliteSerialListSource.CountJoins}"
          + $" WHERE {SqliteSerialListSource.IncompletePredicate};",
        _ => { });
      // This count uses the same ProductPredicate as the page below, so the badge total and the
      // listed rows agree.
      var products = CatalogRead.Count(
        connection,
        $"SELECT count(*) FROM product p WHERE {ProductPredicate};",
        _ => { });
      // With take at zero the page queries are skipped; LIMIT 0 would return nothing anyway.
      var deviceItems = take == 0
        ? []
        : CatalogRead.Many(
          connection,
          $"SELECT s.uid, s.serial_no, COALESCE(pp.name, p.name),"
            + SqliteSerialListSource.VariantLabelSql
            + $", s.created_at_utc, s.selling_price_e4, COALESCE(sup.customer_seller, 0), p.retail_price_e4\n"
            + $"FROM serial s {SqliteSerialListSource.CountJoins}\n"
            + "LEFT JOIN product pp ON pp.uid = p.parent_uid\nWHERE "
            + $"{SqliteSerialListSource.IncompletePredicate}\nORDER BY s.created_at_utc ASC, s.uid ASC LIMIT {take};",
          null,
          statement => new IncompleteDeviceItem(
            SerialUid: InventoryRead.Uid(statement, 0),
            Name: Text(statement, 2),
            // The inbox shows the variation's choices, not the line name
            // alone.
            VariantLabel: SqliteSerialListSource.VariantLabel(Text(statement, 3)),
            Code: Text(statement, 1),
            // The sold-at price of the record and the product's retail
            // price decide the price gaps.
            Gaps: DeviceCompleteness.Gaps(
              raw.sqlite3_column_int(statement, 6) == 1,
              CatalogRead.NullableMoney(statement, 5, currency),
              CatalogRead.NullableMoney(statement, 7, currency)),
            CameIn: DateTimeOffset.FromUnixTimeSeconds(
              raw.sqlite3_column_int64(statement, 4))));
      // Ordering by name without case, then uid, keeps the page stable when two products share a
      // name.
      var productItems = take == 0
        ? []
        : CatalogRead.Many(
          connection,
          "SELECT p.uid, p.name, p.sku, p.category_uid, p.tax_group_uid,"
            + " cat.default_tax_group_uid, p.serial_capture_mode, p.retail_price_e4,\n"
            + "       EXISTS (SELECT 1 FROM product v WHERE v.parent_uid = p.uid)\n"
            + "FROM product p LEFT JOIN category cat ON cat.uid = p.category_uid\n"
            + $"WHERE {ProductPredicate}\nORDER BY p.name COLLATE NOCASE ASC, p.uid ASC LIMIT {take};",
          null,
          statement => new IncompleteProductItem(
            ProductUid: InventoryRead.Uid(statement, 0),
            Name: Text(statement, 1),
            Sku: Text(statement, 2),
            Gaps: ProductCompleteness.Gaps(
              categoryUid: InventoryRead.OptionalUid(statement, 3),
              productTaxGroupUid: InventoryRead.OptionalUid(statement, 4),
              categoryTaxGroupUid: InventoryRead.OptionalUid(statement, 5),
              tracksDevices: raw.sqlite3_column_int(statement, 6) != 0,
              hasVariants: raw.sqlite3_column_int(statement, 8) == 1,
              price: CatalogRead.NullableMoney(statement, 7, currency))));
      // Counts are not the list lengths: devices may exceed deviceItems.Count when more rows match
      // than take allows.
      return new IncompleteWork(devices, products, deviceItems, productItems);
    });
  }

  private static string Text(sqlite3_stmt statement, int index) =>
    SqliteStockNameDirectory.Text(statement, index);
}
