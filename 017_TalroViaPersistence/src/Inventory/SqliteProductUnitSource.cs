using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using SQLitePCL;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Catalog;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The unit-level inventory read behind the product screen's "Units in
/// stock" disclosure: the devices the product and its variations hold, in
/// stock or awaiting repair, as one exact count and at most <c>max</c> rows
/// in the floor's order, each with the codes that identify it.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class SqliteProductUnitSource : IProductUnitSource
{
  /// <summary>The read ceiling: the floor never fetches more than it shows.</summary>
  private const int Ceiling = 200;

  /// <summary>
  /// The held set's filter: the product and its variations, in the two
  /// shelf states. Sold devices leave the disclosure.
  /// </summary>
  private const string HeldFilter =
    "s.product_uid IN (SELECT uid FROM product WHERE uid = ?1 OR parent_uid = ?1)"
    + " AND s.state IN (1, 3)";

  /// <summary>
  /// This repeats HeldFilter word for word; both must change together or the total will disagree
  /// with the rows listed.
  /// </summary>
  private const string CountSql =
    "SELECT count(*) FROM serial s WHERE s.product_uid IN"
    + " (SELECT uid FROM product WHERE uid = ?1 OR parent_uid = ?1)"
    + " AND s.state IN (1, 3);";

  private const string UnitsSql =
    "SELECT s.uid, s.product_uid, s.state, s.condition, s.selling_price_e4,"
    + " s.created_at_utc, s.battery_health_percent,\n"
    + "       s.condition_note, s.cost_e4, s.facts_json\n"
    + "FROM serial s\nWHERE " + HeldFilter + "\nORDER BY (s.uid = ?2) DESC,"
    + " s.created_at_utc, s.uid\nLIMIT ?3;";

  private readonly DatastoreWriter writer;
  private readonly Currency currency;

  public SqliteProductUnitSource(DatastoreWriter writer, Currency currency)
  {
    ArgumentNullException.ThrowIfNull(writer);
    this.writer = writer;
    this.currency = currency;
  }

  /// <summary>
  /// <c>preferred</c> is the unit the user came from: when it names one of
  /// the held rows, that row leads even past the ceiling — the ORDER BY
  /// hoists it.
  /// </summary>
  public ProductUnits Read(
    Guid productUid,
    int max,
    Guid? preferred,
    string country)
  {
    // max is held to 0..200: a negative value reads no rows, and anything above the ceiling reads
    // only 200.
    var limit = Math.Clamp(max, 0, Ceiling);
    var currency = this.currency;
    var (total, rows, codes) = writer.Read(connection =>
    {
      var total = CatalogRead.Count(
        connection,
        CountSql,
        statement => SecurityRowStamp.BindUid(statement, 1, productUid));
      // With no held units, or no rows asked for, the row and code queries are skipped but the
      // exact total is still returned.
      if (total == 0 || limit == 0)
      {
        return (
          total,
          (IReadOnlyList<UnitRow>)[],
          (IReadOnlyList<(Guid Unit, string Code, int Kind, int Position)>)[]);
      }
      var units = CatalogRead.Many(
        connection,
        UnitsSql,
        statement =>
        {
          SecurityRowStamp.BindUid(statement, 1, productUid);
          // Binding Guid.Empty when nothing is preferred means no row is hoisted, and the order
          // falls back to oldest first.
          SecurityRowStamp.BindUid(statement, 2, preferred ?? Guid.Empty);
          raw.sqlite3_bind_int(statement, 3, limit);
        },
        statement => new UnitRow(
          Uid: InventoryRead.Uid(statement, 0),
          Product: InventoryRead.Uid(statement, 1),
          State: (SerialState)raw.sqlite3_column_int(statement, 2),
          Condition: raw.sqlite3_column_type(statement, 3) is raw.SQLITE_NULL
            ? null
            : (DeviceCondition)raw.sqlite3_column_int(statement, 3),
          Price: Nullable(statement, 4),
          CreatedSeconds: raw.sqlite3_column_int64(statement, 5),
          Battery: raw.sqlite3_column_type(statement, 6) is raw.SQLITE_NULL
            ? null
            : raw.sqlite3_column_int(statement, 6),
          Note: Text(statement, 7),
          Cost: Nullable(statement, 8),
          Facts: Text(statement, 9)));
      // The code query binds one numbered parameter per listed unit, e.g. three units give
      // "?1,?2,?3", so it grows with the page and stays within the 200-row ceiling.
      var codes = CatalogRead.Many(
        connection,
        "SELECT serial_uid, code, kind, position FROM serial_code"
          + $" WHERE serial_uid IN ({string.Join(',', units.Select((_, index) => "?" + (index + 1).ToString(CultureInfo.InvariantCulture)))})"
          + " ORDER BY serial_uid, position;",
        statement =>
        {
          for (var slot = 0; slot < units.Count; slot++)
          {
            SecurityRowStamp.BindUid(statement, slot + 1, units[slot].Uid);
          }
        },
        statement => (
          Unit: InventoryRead.Uid(statement, 0),
          Code: Text(statement, 1),
          Kind: raw.sqlite3_column_int(statement, 2),
          Position: raw.sqlite3_column_int(statement, 3)));
      return (total, units, codes);
    });
    // A unit with no codes gets an empty group from the lookup rather than a missing key.
    var byUnit = codes.ToLookup(
      code => code.Unit,
      code => new ProductUnitCode(code.Code, code.Kind));
    // PTA approval is read only on markets that ask for it.
    var reads = DeviceFactsPolicy.AsksForPta(country);
    return new ProductUnits(
      Units: [.. rows.Select(row =>
      {
        // A corrupt stored document is not a reason to abort the whole
        // disclosure.
        var facts = Parse(row.Facts);
        return new ProductUnitDetail(
          row.Uid,
          row.Product,
          [.. byUnit[row.Uid]],
          row.State,
          row.Condition,
          reads ? facts.PtaApproved : null,
          [.. facts.CoverEnds.Select(cover => new ProductUnitCover(cover.Key, cover.Value))],
          row.Price is { } price ? Money.FromScaledUnits(price, currency) : null,
          DateTimeOffset.FromUnixTimeSeconds(row.CreatedSeconds),
          row.Battery,
          row.Note,
          row.Cost is { } cost ? Money.FromScaledUnits(cost, currency) : null);
      })],
      Count: total);
  }

  /// <summary>
  /// Only FormatException is caught; any other exception from parsing still ends the whole read.
  /// </summary>
  private static DeviceFacts Parse(string json)
  {
    try
    {
      return DeviceFacts.Parse(json);
    }
    catch (FormatException)
    {
      return DeviceFacts.Empty;
    }
  }

  /// <summary>
  /// Money columns keep NULL apart from zero, so a missing price or cost stays unset instead of
  /// becoming zero.
  /// </summary>
  private static long? Nullable(sqlite3_stmt statement, int index) =>
    raw.sqlite3_column_type(statement, index) is raw.SQLITE_NULL
      ? null
      : raw.sqlite3_column_int64(statement, index);

  /// <summary>
  /// SQL NULL text is read as an empty string, so Note and Facts are never null.
  /// </summary>
  private static string Text(sqlite3_stmt statement, int index) =>
    raw.sqlite3_column_type(statement, index) is raw.SQLITE_NULL
      ? string.Empty
      : raw.sqlite3_column_text(statement, index).utf8_to_string();

  private sealed record UnitRow(
    Guid Uid,
    Guid Product,
    SerialState State,
    DeviceCondition? Condition,
    long? Price,
    long CreatedSeconds,
    int? Battery,
    string Note,
    long? Cost,
    string Facts);
}
