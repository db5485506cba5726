/*
 * Judges a batch of bulk-edit changes against what the store holds and collects the changes it
 * refuses. Check builds one set of lookups for the whole batch: SKU and barcode owners, tax rates
 * per group, and the choice lists. It then groups the changes by product, lays each product's
 * changes over its stored column values, reads a row of facts for that product, and passes each
 * change to BulkEditRules. Every read goes through the one connection the caller passes in, and
 * each prepared statement is finalized in a finally block.
 */
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Checks a bulk edit's changes against the store's current data and returns the refused rows.
/// </summary>
[EditionFeature(Feature.CatalogAdministration)]
public sealed class BulkEditRuleCheck : IBulkEditRuleCheck
{
  /// <summary>
  /// Lookups calls it with a tax group uid and null as the second argument, and also hands it to
  /// BulkEditLookups unchanged.
  /// </summary>
  private readonly Func<Guid?, Guid?, IReadOnlyList<Core.Monetary.TaxRate>>? taxRatesFor;

  /// <summary>Builds it over the connection's rate resolver; unwired, every tax group reads no rates.</summary>
  /// <param name="taxRatesFor">The connection's rate resolver, or null.</param>
  public BulkEditRuleCheck(Func<Guid?, Guid?, IReadOnlyList<Core.Monetary.TaxRate>>? taxRatesFor = null) => this.taxRatesFor = taxRatesFor;

  /// <summary>Checks every change against its product's stored row and the store's lookups.</summary>
  /// <param name="connection">An open connection.</param>
  /// <param name="input">The changes to check with the store's reads.</param>
  /// <returns>Every refused row.</returns>
  public IReadOnlyList<BulkEditRefusal> Check(DatastoreConnection connection, BulkEditRuleInput input)
  {
    ArgumentNullException.ThrowIfNull(connection);
    ArgumentNullException.ThrowIfNull(input);
    // Built once, before the loop, so every product in the batch is judged against the same lookup
    // lists.
    var lookups = Lookups(connection, input);
    var refusals = new List<BulkEditRefusal>();

    // Products this batch archives: a variant archived together with its parent passes the variant check
    var doneAsProducts = new HashSet<Guid>(input.Changes
        .Where(change => change.Key.Column == BulkEditColumn.Status && change.After.State == ProductState.Archived)
        .Select(change => change.ProductUid));

    // Grouping by product lets every change to one product be judged against the same combined
    // after-state.
    foreach (var moved in input.Changes.GroupBy(change => change.ProductUid))
    {
      if (!input.Stored.TryGetValue(moved.Key, out var stored))
      {
        // A change whose product has no stored row is skipped and produces no refusal.
        continue;
      }

      // This copy keeps stored.Values untouched. If two changes share a key, the later one wins:
      // Price 10 then Price 12 leaves 12.
      var after = new Dictionary<BulkEditColumnKey, BulkEditValue>(stored.Values);
      foreach (var change in moved)
      {
        after[change.Key] = change.After;
      }

      // Packs, and their per-pack usage queries, are read only when some change in this group
      // touches a pack column.
      var row = Row(connection, stored, moved.Any(change => BulkEditCurrent.IsPackColumn(change.Key.Column)));
      foreach (var change in moved)
      {
        // The rules see the full after-state, so a change can be judged together with the
        // product's other changes in this batch.
        var verdict = BulkEditRules.Check(row, after, change.Key, change.After, lookups);
        // The variant archive check runs only for Status changes that are not already refused, and
        // never during an undo.
        if (verdict.Kind != BulkEditVerdictKind.Refused && !input.IsUndo && change.Key.Column == BulkEditColumn.Status)
        {
          var variant = BulkEditRules.CheckVariantArchive(row.ParentUid, change.After, row.ParentUid is Guid parent && doneAsProducts.Contains(parent));
          if (variant.Kind == BulkEditVerdictKind.Refused)
          {
            verdict = variant;
          }
        }

        // A refused verdict that carries no reason adds nothing to the list.
        if (verdict.Kind == BulkEditVerdictKind.Refused && verdict.Reason is { } reason)
        {
          refusals.Add(new BulkEditRefusal(moved.Key, change.Key, reason, null, null, null));
        }
      }
    }

    return refusals;
  }

  private static BulkEditRow Row(DatastoreConnection connection, BulkEditStoredProduct stored, bool readPacks)
  {
    var product = stored.Product;
    var uid = product.Uid;
    // A unit code with no unit row gives 0 decimal places, and its root factor below falls back to
    // 1.
    var decimals = ScalarInt(connection, "SELECT decimal_places FROM unit WHERE code = ?1;", product.UnitCode) ?? 0;
    var facts = new BulkEditRowFacts(
        product.UnitCode,
        decimals,
        product.Type,
        Exists(connection, "SELECT 1 FROM stock_ledger WHERE product_uid = ?1 LIMIT 1;", uid),
        Exists(connection, "SELECT 1 FROM product_pack WHERE product_uid = ?1 AND is_archived = 0 LIMIT 1;", uid),
        product.BatchTracked,
        product.ExpiryTracked,
        product.SerialCaptureMode != SerialCaptureMode.Off,
        product.IsIncomplete,
        stored.PreferredSupplierLinkUid,
        readPacks ? PacksOf(connection, product) : null,
        ScalarInt(connection, "SELECT factor_to_base FROM unit WHERE code = ?1;", product.UnitCode) ?? 1,
        BulkEditRules.HoldsUnshownMedicineDetails(product, column => stored.Values.ContainsKey(new BulkEditColumnKey(column))),
        product.IsMedicine || product.CarriesMedicineDetails);
    // HasOptions counts as 1 when it is true or null, and as 0 only when it is false. The lock
    // dictionary starts empty.
    return new BulkEditRow(uid, product.ParentUid, stored.HasOptions != false ? 1 : 0, product.Name, string.Empty, stored.Values, new Dictionary<BulkEditColumnKey, BulkEditLockReason>(), facts);
  }

  private static List<BulkEditPackFact> PacksOf(DatastoreConnection connection, Product product)
  {
    var packs = new List<BulkEditPackFact>();
    // The currency is taken from the MRP first, then the retail price, then the cost price. With
    // none of these, no pack gets a sell price.
    var currency = product.Mrp?.Currency ?? product.RetailPrice?.Currency ?? product.CostPrice?.Currency;
    var rootFactor = ScalarInt(connection, "SELECT factor_to_base FROM unit WHERE code = ?1;", product.UnitCode) ?? 1;
    var read = SqliteCall.PrepareForRead(
        connection.Handle,
        "SELECT uid, unit_code, factor, is_sold, sell_price_e4 FROM product_pack WHERE product_uid = ?1 AND is_archived = 0;");
    try
    {
      SecurityRowStamp.BindUid(read, 1, product.Uid);
      while (SqliteCall.Step(read, connection.Handle))
      {
        var unitCode = SQLitePCL.raw.sqlite3_column_text(read, 1).utf8_to_string();
        var factor = SQLitePCL.raw.sqlite3_column_int64(read, 2);
        // The sell price stays null when there is no currency or when the column is NULL or 0.
        var sellPrice = currency is { } money && SQLitePCL.raw.sqlite3_column_type(read, 4) != SQLitePCL.raw.SQLITE_NULL && SQLitePCL.raw.sqlite3_column_int64(read, 4) != 0
            ? (Core.Monetary.Money?)Core.Monetary.Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(read, 4), money)
            : null;

        // A pack counts as used only when its size converts exactly to the product's root unit
        var rootSize = BulkEditPackStock.TryRootSize(factor, rootFactor, out var exact);
        // When the size does not convert, the usage query is skipped and the pack reads as unused.
        var used = rootSize && PackUsage.IsUsedOn(connection, product.Uid, unitCode, exact);
        // Column 3 counts as sold only when it equals 1. The unit code fills both the third and
        // fourth fields.
        packs.Add(new BulkEditPackFact(Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(read, 0)), BulkEditPackPriceKey.QualifierOf(unitCode), unitCode, unitCode, factor, SQLitePCL.raw.sqlite3_column_int(read, 3) == 1, sellPrice, used));
      }
    }
    finally
    {
      SQLitePCL.raw.sqlite3_finalize(read);
    }

    return packs;
  }

  private BulkEditLookups Lookups(DatastoreConnection connection, BulkEditRuleInput input)
  {
    // SKU and GTIN ownership reads run inside this already-open connection: a second connection would meet a write this connection holds and wait out its full busy timeout
    var skus = input.Changes.Where(change => change.Key.Column == BulkEditColumn.Sku).Select(change => (change.After.Text ?? string.Empty).Trim()).ToList();
    // SKUs are trimmed before lookup, and a null text is treated as an empty string, which
    // SkuOwners drops.
    var skuOwners = SkuOwners(connection, skus);
    foreach (var moved in input.Changes.Where(change => change.Key.Column == BulkEditColumn.Sku).GroupBy(change => change.ProductUid))
    {
      // This drops every code held by a product that is itself changing its SKU in this batch. For
      // example, if A holds "X1" and moves to "Y" while B moves to "X1", then "X1" no longer names
      // A as its holder.
      foreach (var code in skuOwners.Where(each => each.Value == moved.Key).Select(each => each.Key).ToList())
      {
        skuOwners.Remove(code);
      }
    }

    var ratesByGroup = new Dictionary<Guid, IReadOnlyList<Core.Monetary.TaxRate>>();
    // Groups come from each stored product and from each TaxGroup change. Nulls are dropped, and
    // each group is resolved only once.
    foreach (var group in input.Stored.Values.Select(stored => stored.Product.TaxGroupUid).Concat(input.Changes.Where(change => change.Key.Column == BulkEditColumn.TaxGroup).Select(change => change.After.Reference)).OfType<Guid>().Distinct())
    {
      ratesByGroup[group] = taxRatesFor?.Invoke(group, null) ?? [];
    }

    var categories = Choices(connection, "SELECT uid, name FROM category;");
    var brands = Choices(connection, "SELECT uid, name FROM brand;");
    var units = Codes(connection);
    var taxGroups = Choices(connection, "SELECT uid, name FROM tax_group;");
    var suppliers = Choices(connection, "SELECT uid, name FROM supplier;");
    var customerGroups = Choices(connection, "SELECT uid, name FROM customer_group;");
    var reasons = AdjustmentReasons.Selectable;
    // Serial settings and currencies are passed as empty lists.
    var serialSettings = Array.Empty<string>();
    var currencies = Array.Empty<string>();
    // Barcodes are trimmed the same way as SKUs before their owners are looked up.
    var barcodeOwners = BarcodeOwners(connection, input.Changes.Where(change => change.Key.Column == BulkEditColumn.Barcode).Select(change => (change.After.Text ?? string.Empty).Trim()).ToList());
    return new BulkEditLookups(categories, brands, units, taxGroups, suppliers, customerGroups, reasons, serialSettings, currencies, skuOwners, ratesByGroup, taxRatesFor, barcodeOwners);
  }

  private static Dictionary<string, Guid> BarcodeOwners(DatastoreConnection connection, IReadOnlyCollection<string> codes)
  {
    var owners = new Dictionary<string, Guid>(StringComparer.Ordinal);
    // Each code's other forms from GtinForms are queried too. Empty and duplicate values are
    // dropped, and values are sent in chunks of 500 to keep each IN list bounded.
    foreach (var chunk in codes.Concat(codes.SelectMany(GtinForms.OtherForms)).Where(code => code.Length > 0).Distinct(StringComparer.Ordinal).Chunk(500))
    {
      var args = new SqlArguments();
      var list = string.Join(",", chunk.Select(args.Add));
      // Each returned value is keyed exactly as stored. A later row with the same value overwrites
      // the earlier one.
      SqlitePurchaseOrderReads.Read(connection, $"SELECT value, product_uid FROM product_barcode WHERE value IN ({list});", args, row => owners[SQLitePCL.raw.sqlite3_column_text(row, 0).utf8_to_string()] = Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(row, 1)));
    }

    return owners;
  }

  private static List<BulkEditChoice> Choices(DatastoreConnection connection, string sql)
  {
    var rows = new List<BulkEditChoice>();
    var read = SqliteCall.PrepareForRead(connection.Handle, sql);
    try
    {
      while (SqliteCall.Step(read, connection.Handle))
      {
        // Column 0 is read as a uid blob and column 1 as the display name. The code field stays
        // null.
        rows.Add(new BulkEditChoice(Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(read, 0)), null, SQLitePCL.raw.sqlite3_column_text(read, 1).utf8_to_string(), null));
      }
    }
    finally
    {
      SQLitePCL.raw.sqlite3_finalize(read);
    }

    return rows;
  }

  private static List<BulkEditChoice> Codes(DatastoreConnection connection)
  {
    // Only units that are not archived are offered, so an edit into an archived unit reads as an unknown reference
    var rows = new List<BulkEditChoice>();
    var read = SqliteCall.PrepareForRead(connection.Handle, "SELECT code, name FROM unit WHERE is_archived = 0;");
    try
    {
      while (SqliteCall.Step(read, connection.Handle))
      {
        // Units are keyed by code rather than uid, so the uid field is null and the code fills the
        // second field.
        rows.Add(new BulkEditChoice(null, SQLitePCL.raw.sqlite3_column_text(read, 0).utf8_to_string(), SQLitePCL.raw.sqlite3_column_text(read, 1).utf8_to_string(), null));
      }
    }
    finally
    {
      SQLitePCL.raw.sqlite3_finalize(read);
    }

    return rows;
  }

  private static bool Exists(DatastoreConnection connection, string sql, Guid uid)
  {
    var read = SqliteCall.PrepareForRead(connection.Handle, sql);
    try
    {
      SecurityRowStamp.BindUid(read, 1, uid);
      // The result is true when the query yields at least one row. Callers append LIMIT 1, so the
      // read stops at the first match.
      return SqliteCall.Step(read, connection.Handle);
    }
    finally
    {
      SQLitePCL.raw.sqlite3_finalize(read);
    }
  }

  private static int? ScalarInt(DatastoreConnection connection, string sql, string text)
  {
    var read = SqliteCall.PrepareForRead(connection.Handle, sql);
    try
    {
      SQLitePCL.raw.sqlite3_bind_text(read, 1, text);
      // Returns null when no row matches, which lets callers choose their own default with ??.
      return SqliteCall.Step(read, connection.Handle) ? SQLitePCL.raw.sqlite3_column_int(read, 0) : null;
    }
    finally
    {
      SQLitePCL.raw.sqlite3_finalize(read);
    }
  }

  private static Dictionary<string, Guid> SkuOwners(DatastoreConnection connection, IReadOnlyCollection<string> codes)
  {
    // SKUs are matched without regard to case
    var owners = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
    foreach (var chunk in codes.Where(code => code.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(500))
    {
      var args = new SqlArguments();
      var list = string.Join(",", chunk.Select(args.Add));
      // The NOCASE collation matches the case-insensitive dictionary, and blank SKUs are excluded.
      // Keys are stored trimmed.
      SqlitePurchaseOrderReads.Read(connection, $"SELECT sku, uid FROM product WHERE sku <> '' AND sku COLLATE NOCASE IN ({list});", args, row => owners[SQLitePCL.raw.sqlite3_column_text(row, 0).utf8_to_string().Trim()] = Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(row, 1)));
    }

    return owners;
  }
}
