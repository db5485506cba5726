/*
 * Validates one cell of a catalog bulk edit before it is written, and returns a verdict that is
 * Ok, Refused with a reason, or Advisory. Each check reads the other columns from the effective
 * map, which is the stored row with every pending edit applied. When a column has no cell there,
 * the check falls back to the stored facts on the row. Check first throws on a value of the wrong
 * kind and refuses locked or non-editable columns, then sends the value to one check for its
 * column. Separate public helpers find SKU and barcode clashes across the whole pending set and
 * guard variants. Everything is static and shares no state between calls.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Validates one edit against the row as it would stand, so a wrong choice is refused before it is written rather
/// than in the middle of a commit.
/// </summary>
[EditionFeature(Feature.CatalogBulkEdit)]
public static class BulkEditRules
{
    /// <summary>
    /// Caps supplier codes and also SKUs, so changing it moves both limits together.
    /// </summary>
    private const int SupplierCodeLength = 64;

    /// <param name="effective">every column's value as the edit stands: the stored row with every pending edit
    /// already applied.</param>
    public static BulkEditVerdict Check(BulkEditRow row, IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditColumnKey key, BulkEditValue value, BulkEditLookups lookups)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(effective);
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(lookups);

        // A value of the wrong kind is a caller error, not a user mistake, so it throws instead of
        // returning a verdict.
        if (value.Kind != BulkEditColumns.KindOf(key.Column))
        {
            throw new ArgumentException(
                $"A {value.Kind} value cannot be put in the {key.Column} column.", nameof(value));
        }

        // Derived columns, columns that BulkEditColumns reports as written as price or as stock,
        // and any cell locked with a reason other than None are refused here, so none of the
        // column checks below ever sees them.
        if (BulkEditColumns.IsDerived(key.Column)
            || BulkEditColumns.IsWrittenAsPrice(key.Column)
            || BulkEditColumns.IsWrittenAsStock(key.Column)
            || (row.Locks.TryGetValue(key, out var lock_) && lock_ != BulkEditLockReason.None))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.NotEditable);
        }

        // The first failing rule inside each check names the refusal. Columns with no arm fall to
        // the default and always pass.
        return key.Column switch
        {
            BulkEditColumn.Name => CheckName(value),
            BulkEditColumn.ReceiptName => CheckLength(value, 40),
            BulkEditColumn.Description => CheckLength(value, 2000),
            BulkEditColumn.ShelfLocation => CheckLength(value, 60),
            BulkEditColumn.GenericName => CheckMedicineDetail(row, effective, value, 120),
            BulkEditColumn.SaltComposition => CheckMedicineDetail(row, effective, value, 300),
            BulkEditColumn.Strength => CheckMedicineDetail(row, effective, value, 60),
            BulkEditColumn.DosageForm => CheckMedicineDetail(row, effective, value, 60),
            BulkEditColumn.StorageConditions => CheckMedicineDetail(row, effective, value, 120),
            // No control character at all, and capped at SupplierCodeLength.
            BulkEditColumn.SupplierCode => CheckSupplierCode(value),

            BulkEditColumn.Sku => CheckSku(row, value, lookups),
            BulkEditColumn.Category => CheckCategory(value, lookups.Categories),
            BulkEditColumn.Brand => CheckReference(value, lookups.Brands),
            BulkEditColumn.TaxGroup => CheckTaxGroup(value, lookups.TaxGroups),
            BulkEditColumn.Barcode => CheckBarcode(row, value, lookups),
            BulkEditColumn.PreferredSupplier => CheckReference(value, lookups.Suppliers),
            BulkEditColumn.Unit => CheckUnit(row, value, lookups),
            BulkEditColumn.Kind => CheckKind(row, effective, value),
            BulkEditColumn.BatchTracked or BulkEditColumn.ExpiryTracked => CheckTracking(row, key, value),
            BulkEditColumn.Medicine => CheckMedicine(row, effective, value),

            BulkEditColumn.SalePrice => CheckSalePrice(effective, value, lookups),
            BulkEditColumn.Mrp => CheckMrp(effective, value, lookups),
            BulkEditColumn.MinPrice => CheckMinPrice(row, effective, value),
            BulkEditColumn.Cost or BulkEditColumn.AgreedCost => CheckNotNegative(value.Money),
            BulkEditColumn.GroupPrice => CheckGroupPrice(effective, value, lookups),
            BulkEditColumn.PackPrice => CheckPackPrice(row, effective, key, value, lookups),
            BulkEditColumn.PackSize => CheckPackSize(row, effective, key, value, lookups),

            BulkEditColumn.OnHand => CheckOnHand(row, value),
            BulkEditColumn.WarnAt or BulkEditColumn.ReorderAt or BulkEditColumn.ReorderQuantity =>
                value.Quantity is { IsNegative: true }
                    ? BulkEditVerdict.Refused(BulkEditRefusalReason.Negative)
                    : BulkEditVerdict.Ok,

            BulkEditColumn.Status => CheckStatus(effective, value),

            _ => BulkEditVerdict.Ok,
        };
    }

    /// <summary>
    /// The SKUs that more than one product takes in this edit, compared on the trimmed text ignoring case.
    /// </summary>
    public static IReadOnlyList<(Guid ProductUid, string Typed)> SkuClashesInSet(
        IEnumerable<(Guid ProductUid, string Typed)> pending)
    {
        ArgumentNullException.ThrowIfNull(pending);

        // Keys compare ignoring case, so "ab-1" typed for one product and "AB-1" typed for another
        // fall into one group.
        var groups = new Dictionary<string, List<(Guid ProductUid, string Typed)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (productUid, typed) in pending)
        {
            // A null, empty or whitespace-only SKU is skipped and never clashes.
            var text = (typed ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (!groups.TryGetValue(text, out var group))
            {
                groups[text] = group = [];
            }

            // The same product listed twice with one SKU counts once, so a product never clashes
            // with itself.
            if (!group.Exists(each => each.ProductUid == productUid))
            {
                group.Add((productUid, text));
            }
        }

        var clashing = new List<(Guid ProductUid, string Typed)>();
        foreach (var group in groups.Values)
        {
            // Only groups holding two or more distinct products are reported, and every member is
            // returned. Products A and B both typing "X1" yield two entries, each with its own
            // trimmed text.
            if (group.Count > 1)
            {
                clashing.AddRange(group);
            }
        }
        return clashing;
    }

    private static BulkEditVerdict CheckName(BulkEditValue value)
    {
        // Null, empty or whitespace-only names are refused as mandatory. Anything else goes on to
        // the 200-character cap.
        if (string.IsNullOrWhiteSpace(value.Text))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.MandatoryEmpty);
        }

        return CheckLength(value, 200);
    }

    /// <summary>
    /// Null text passes. Length is measured on the untrimmed text, so with a cap of 40, 39
    /// characters plus two trailing spaces is refused.
    /// </summary>
    private static BulkEditVerdict CheckLength(BulkEditValue value, int maximum) =>
        value.Text is { Length: var length } && length > maximum
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.ValueTooLong)
            : BulkEditVerdict.Ok;

    /// <summary>
    /// Null passes. Text over SupplierCodeLength and text holding any control character, such as a
    /// tab or newline, are both refused, and both with the ValueTooLong reason.
    /// </summary>
    private static BulkEditVerdict CheckSupplierCode(BulkEditValue value) =>
        value.Text is { Length: var length } code && (length > SupplierCodeLength || code.Any(char.IsControl))
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.ValueTooLong)
            : BulkEditVerdict.Ok;

    private static BulkEditVerdict CheckSku(BulkEditRow row, BulkEditValue value, BulkEditLookups lookups)
    {
        // The SKU is trimmed before any test. Blank passes, over SupplierCodeLength is refused,
        // and a code owned by another product is refused. A code owned by this same product
        // passes.
        var sku = (value.Text ?? string.Empty).Trim();

        return sku.Length switch
        {
            0 => BulkEditVerdict.Ok,
            _ when sku.Length > SupplierCodeLength => BulkEditVerdict.Refused(BulkEditRefusalReason.ValueTooLong),
            _ => SkuOwnerOf(lookups.SkuOwners, sku) is { } owner && owner != row.ProductUid
                ? BulkEditVerdict.Refused(BulkEditRefusalReason.SkuTaken)
                : BulkEditVerdict.Ok,
        };
    }

    // An exact match first; a code typed in a different case still belongs to the product that holds it.
    private static Guid? SkuOwnerOf(IReadOnlyDictionary<string, Guid> owners, string sku)
    {
        // The exact key is tried first, so an owners map with a case-sensitive comparer still
        // finds an exact match cheaply.
        if (owners.TryGetValue(sku, out var owner))
        {
            return owner;
        }

        // A map that already ignores case has nothing more to find.
        if (owners is Dictionary<string, Guid> { Comparer: var comparer } && comparer.Equals(StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // Otherwise each key is compared ignoring case and the first match in enumeration order
        // wins. If two keys differ only in case, which owner is returned follows the dictionary's
        // order.
        foreach (var (taken, claimant) in owners)
        {
            if (string.Equals(taken, sku, StringComparison.OrdinalIgnoreCase))
            {
                return claimant;
            }
        }

        return null;
    }

    /// <summary>
    /// A pending category stands for one created on save, so no row holds it yet and it is not looked up.
    /// </summary>
    private static BulkEditVerdict CheckCategory(BulkEditValue value, IReadOnlyList<BulkEditChoice> choices) =>
        BulkEditNewCategories.IsPending(value) ? BulkEditVerdict.Ok : CheckReference(value, choices);

    // A provisional rate is not a row, so it is not looked up among the choices.
    private static BulkEditVerdict CheckTaxGroup(BulkEditValue value, IReadOnlyList<BulkEditChoice> choices) =>
        value.Reference is { } typed && BulkEditTaxRate.IsProvisional(typed, out _)
            ? BulkEditVerdict.Ok
            : CheckReference(value, choices);

    /// <summary>
    /// The barcodes that more than one product takes in this edit, compared <c>Ordinal</c> on the canonical form,
    /// so two forms of one code clash too.
    /// </summary>
    public static IReadOnlyList<(Guid ProductUid, string Typed)> BarcodeClashesInSet(
        IEnumerable<(Guid ProductUid, string Typed)> pending)
    {
        ArgumentNullException.ThrowIfNull(pending);

        // Groups are keyed ordinally on the canonical form, so case and spacing inside the code
        // matter unless Canonical normalises them.
        var groups = new Dictionary<string, List<Guid>>(StringComparer.Ordinal);
        // The pending sequence is read twice below, so it is materialised once here.
        var entries = pending.ToList();
        foreach (var (productUid, typed) in entries)
        {
            var text = (typed ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // When Canonical returns null, the trimmed text itself is the key. Such a code then
            // clashes only with identical text.
            var key = GtinForms.Canonical(text) ?? text;
            if (!groups.TryGetValue(key, out var group))
            {
                groups[key] = group = [];
            }

            // A product already in the group is not added again, so it cannot clash with itself.
            if (!group.Contains(productUid))
            {
                group.Add(productUid);
            }
        }

        // Holds the text reported for each product. When a product appears more than once, its
        // last entry wins, even if that entry is blank.
        var typedBy = new Dictionary<Guid, string>();
        foreach (var (productUid, typed) in entries)
        {
            typedBy[productUid] = (typed ?? string.Empty).Trim();
        }

        var clashing = new List<(Guid ProductUid, string Typed)>();
        foreach (var (_, group) in groups)
        {
            if (group.Count > 1)
            {
                // Clashing products are reported with their own trimmed typing, not the canonical
                // key that grouped them.
                clashing.AddRange(group.Select(uid => (uid, typedBy[uid])));
            }
        }
        return clashing;
    }

    private static BulkEditVerdict CheckBarcode(BulkEditRow row, BulkEditValue value,
        BulkEditLookups lookups)
    {
        // The barcode is trimmed, and a blank one passes without any lookup.
        var barcode = (value.Text ?? string.Empty).Trim();
        if (barcode.Length == 0)
        {
            return BulkEditVerdict.Ok;
        }

        var input = new BarcodeInputRule();
        // The shape test from BarcodeInputRule and the 80-character cap both give BarcodeInvalid.
        // The check digit is left until the end.
        if (!input.Accepts(barcode) || barcode.Length > 80)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.BarcodeInvalid);
        }

        // Uniqueness against stored products is checked only when an owners map was supplied. A
        // null map skips straight to the check digit.
        if (lookups.BarcodeOwners is { } owners)
        {
            if (owners.TryGetValue(barcode, out var owner))
            {
                // Only the row's own stored barcode, unchanged, may be held already.
                var stored = row.Values.TryGetValue(new(BulkEditColumn.Barcode, null), out var saved)
                    ? (saved.Text ?? string.Empty).Trim()
                    : string.Empty;
                // On an exact hit the code must belong to this product and equal its stored
                // barcode cell. For example, retyping a stored "123" that maps to this product
                // passes. If the stored cell differs from the typed code, the hit is refused even
                // when the owner is this product.
                if (owner != row.ProductUid || !string.Equals(stored, barcode, StringComparison.Ordinal))
                {
                    return BulkEditVerdict.Refused(BulkEditRefusalReason.BarcodeTaken);
                }
            }
            else
            {
                // With no exact hit, every other form of the code is looked up. A form held by a
                // different product refuses the value, while one held by this product passes.
                foreach (var other in TalroVia.Domain.Catalog.GtinForms.OtherForms(barcode))
                {
                    if (owners.TryGetValue(other, out var held) && held != row.ProductUid)
                    {
                        return BulkEditVerdict.Refused(BulkEditRefusalReason.BarcodeTaken);
                    }
                }
            }
        }

        // A failed check digit gives only an advisory, and only after every refusal above has been
        // passed.
        return input.Validate(barcode).IsAccepted
            ? BulkEditVerdict.Ok
            : BulkEditVerdict.Advisory(BulkEditRefusalReason.BarcodeCheckDigit);
    }

    /// <summary>
    /// A null reference passes. Any other value must equal the Uid of one of the supplied choices.
    /// </summary>
    private static BulkEditVerdict CheckReference(BulkEditValue value, IReadOnlyList<BulkEditChoice> choices) =>
        value.Reference is not { } uid || choices.Any(choice => choice.Uid == uid)
            ? BulkEditVerdict.Ok
            : BulkEditVerdict.Refused(BulkEditRefusalReason.UnknownReference);

    private static BulkEditVerdict CheckUnit(BulkEditRow row, BulkEditValue value, BulkEditLookups lookups)
    {
        // A unit is mandatory: a null or empty code is refused before the lookup.
        if (string.IsNullOrEmpty(value.Code))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.MandatoryEmpty);
        }

        // The code must match a known unit exactly, with ordinal comparison that respects case.
        if (!lookups.Units.Any(unit => string.Equals(unit.Code, value.Code, StringComparison.Ordinal)))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.UnknownReference);
        }

        // Keeping the current unit passes before the pack and movement tests. A product with packs
        // or with moved stock can therefore still have its unchanged unit resubmitted.
        if (string.Equals(row.Facts.UnitCode, value.Code, StringComparison.Ordinal))
        {
            return BulkEditVerdict.Ok;
        }

        // Packs are tested before movement, so a product that has both reports PacksBlockChange.
        if (row.Facts.HasPacks)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.PacksBlockChange);
        }
        if (!row.Facts.HasMoved)
        {
            return BulkEditVerdict.Ok;
        }

        return BulkEditVerdict.Refused(BulkEditRefusalReason.UnitLockedByStock);
    }

    private static BulkEditVerdict CheckKind(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, BulkEditValue value)
    {
        // The checks run in this order: empty, unknown code, unchanged type, then, for a real
        // change, options, packs, moved stock, device tracking and finally tracking flags. The
        // first one that fails names the refusal. A change to Stocked passes the flag test
        // whatever the flags are. Any other target type needs both the batch and expiry flags off
        // as the edit stands.
        if (string.IsNullOrEmpty(value.Code))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.MandatoryEmpty);
        }

        if (BulkEditKindRules.TypeOf(value.Code) is not { } type)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.UnknownReference);
        }

        // Staying put passes.
        if (type == row.Facts.Type)
        {
            return BulkEditVerdict.Ok;
        }

        // Tracking is read as the edit stands, so a flag turned off in the same save no longer blocks the change.
        return row.OptionCount > 0
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.NotEditable)
            : row.Facts.HasPacks
                ? BulkEditVerdict.Refused(BulkEditRefusalReason.PacksBlockChange)
                : row.Facts.HasMoved
                    ? BulkEditVerdict.Refused(BulkEditRefusalReason.KindLockedByStock)
                    : row.Facts.DeviceTracked
                        ? BulkEditVerdict.Refused(BulkEditRefusalReason.KindLockedByDevice)
                        : type == ProductType.Stocked
                          || (!FlagOf(effective, BulkEditColumn.BatchTracked, row.Facts.LotTracked)
                              && !FlagOf(effective, BulkEditColumn.ExpiryTracked, row.Facts.ExpiryTracked))
                            ? BulkEditVerdict.Ok
                            : BulkEditVerdict.Refused(BulkEditRefusalReason.KindStillTracked);
    }

    /// <summary>
    /// Refuses a false or a blank, which clears the flag just the same, while medicine details,
    /// shown or not, stand behind it.
    /// </summary>
    private static BulkEditVerdict CheckMedicine(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, BulkEditValue value) =>
        value.Flag != true && (row.Facts.MedicineDetailsNotShown || CarriesMedicineDetails(effective))
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.MedicineDetailsPresent)
            : CheckMedicineAndSerial(row, effective);

    /// <summary>
    /// Refuses a detail longer than its column takes, then one that may not stand beside serial tracking.
    /// </summary>
    private static BulkEditVerdict CheckMedicineDetail(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, BulkEditValue value, int maximum) =>
        CheckLength(value, maximum) is { Kind: BulkEditVerdictKind.Refused } verdict
            ? verdict
            : CheckMedicineAndSerial(row, effective);

    // Medicine and device serial tracking exclude each other.
    private static BulkEditVerdict CheckMedicineAndSerial(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective)
    {
        // Without device tracking there is nothing for medicine to exclude.
        if (!row.Facts.DeviceTracked)
        {
            return BulkEditVerdict.Ok;
        }

        // The medicine flag typed in this edit wins, otherwise the stored flag is used. A blank
        // medicine cell keeps the stored flag here.
        var medicine = FlagOf(effective, BulkEditColumn.Medicine, row.Facts.IsMedicine);
        // Any one of the three is enough to refuse: the medicine flag, detail text shown in the
        // effective map, or details held in columns that are not shown.
        return medicine || CarriesMedicineDetails(effective) || row.Facts.MedicineDetailsNotShown
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.MedicineAndSerialExclusive)
            : BulkEditVerdict.Ok;
    }

    /// <summary>
    /// Whether the product holds a medicine detail whose column is not shown.
    /// </summary>
    public static bool HoldsUnshownMedicineDetails(Product product, Func<BulkEditColumn, bool> isShown)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(isShown);

        // Stops at the first column that holds text and is not shown. Details in shown columns do
        // not count here.
        foreach (var column in MedicineDetailColumns)
        {
            // The default arm stands for StorageConditions, the last of the five entries in
            // MedicineDetailColumns.
            var text = column switch
            {
                BulkEditColumn.GenericName => product.GenericName,
                BulkEditColumn.SaltComposition => product.SaltComposition,
                BulkEditColumn.Strength => product.Strength,
                BulkEditColumn.DosageForm => product.DosageForm,
                _ => product.StorageConditions,
            };

            // Whitespace-only text counts as no detail.
            if (!string.IsNullOrWhiteSpace(text) && !isShown(column))
            {
                return true;
            }
        }

        return false;
    }

    public static bool CarriesMedicineDetails(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective)
    {
        ArgumentNullException.ThrowIfNull(effective);

        // Only the unqualified key of each detail column is read. Text that is only whitespace
        // counts as absent.
        return MedicineDetailColumns.Any(column =>
            effective.TryGetValue(new BulkEditColumnKey(column), out var value) &&
            !string.IsNullOrWhiteSpace(value.Text));
    }

    private static bool FlagOf(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditColumn column, bool stored) =>
        effective.TryGetValue(new BulkEditColumnKey(column), out var value) && value.Flag is { } flag
            ? flag
            : stored;

    /// <summary>
    /// Refuses a change of a tracking flag once the product has moved stock.
    /// </summary>
    private static BulkEditVerdict CheckTracking(BulkEditRow row, BulkEditColumnKey key, BulkEditValue value)
    {
        // The current value is this key's stored cell, if it holds a flag. Otherwise it is the
        // matching fact, LotTracked for BatchTracked and ExpiryTracked for the other column.
        var stored = row.Values.TryGetValue(key, out var current) && current.Flag is { } flag
            ? flag
            : key.Column == BulkEditColumn.BatchTracked
                ? row.Facts.LotTracked
                : row.Facts.ExpiryTracked;
        // A null flag passes, and so does a flag equal to the stored one. Only a real change on a
        // product that has moved stock is refused.
        return value.Flag is { } typed && typed != stored && row.Facts.HasMoved
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.TrackingFlagLocked)
            : BulkEditVerdict.Ok;
    }

    /// <summary>The cell's every bound, in the order a person would break them — for Sale price, against MRP.</summary>
    private static BulkEditVerdict CheckSalePrice(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditValue value, BulkEditLookups lookups)
    {
        // Sale price is mandatory. After that the order is negative, above MRP, below the minimum
        // price, zero (an advisory), then below cost (an advisory).
        if (value.Money is not { } price)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.MandatoryEmpty);
        }

        if (price.IsNegative)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.Negative);
        }

        // MrpOf yields only a positive MRP, so a blank or zero MRP sets no ceiling. ExceedsMrp
        // weighs the tax-inclusive flag and the tax rates.
        if (MrpOf(effective) is { } mrp && ExceedsMrp(price, effective, mrp, lookups))
        {
            // The refusal carries the MRP as the bound that was broken.
            return BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, mrp);
        }

        // The minimum price is read as the edit stands, so a floor lowered in the same save
        // applies here.
        if (MoneyOf(effective, BulkEditColumn.MinPrice) is { } floor && price < floor)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, floor);
        }

        // A zero price is allowed, with an advisory. A pack price of zero is refused outright
        // further down.
        if (price.ScaledUnits == 0)
        {
            return BulkEditVerdict.Advisory(BulkEditRefusalReason.ZeroPrice);
        }

        // Cost is read as the edit stands. Selling below it is reported but not refused.
        return MoneyOf(effective, BulkEditColumn.Cost) is { } basis && price < basis
            ? BulkEditVerdict.Advisory(BulkEditRefusalReason.PriceBelowCost, basis)
            : BulkEditVerdict.Ok;
    }

    private static BulkEditVerdict CheckMrp(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditValue value, BulkEditLookups lookups)
    {
        // A blank MRP passes, since it simply removes the ceiling.
        if (value.Money is not { } mrp)
        {
            return BulkEditVerdict.Ok;
        }

        if (mrp.IsNegative)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.Negative);
        }

        // Only a positive MRP is a ceiling; zero holds no price under it.
        return TalroVia.Domain.Sales.MrpCeiling.Positive(mrp) is { } ceiling &&
               MoneyOf(effective, BulkEditColumn.SalePrice) is { } price &&
               ExceedsMrp(price, effective, ceiling, lookups)
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, mrp)
            : BulkEditVerdict.Ok;
    }

    private static BulkEditVerdict CheckMinPrice(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, BulkEditValue value)
    {
        // A blank floor passes. When set, the floor is held against both the sale price and every
        // pack price.
        if (value.Money is not { } floor)
        {
            return BulkEditVerdict.Ok;
        }

        if (floor.IsNegative)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.Negative);
        }

        // This refusal carries the sale price, whereas CheckSalePrice carries the floor when the
        // same pair breaks.
        if (MoneyOf(effective, BulkEditColumn.SalePrice) is { } price && price < floor)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, price);
        }

        // Every pack is held above the floor scaled to its size, priced as the edit stands.
        foreach (var pack in row.Facts.Packs ?? [])
        {
            // A pack's price is the typed price cell for that pack's qualifier when one exists,
            // otherwise its stored sell price. A typed cell that is blank yields null, and that
            // pack is skipped.
            var packPrice =
                effective.TryGetValue(new BulkEditColumnKey(BulkEditColumn.PackPrice, pack.Qualifier), out var typed)
                    ? typed.Money
                    : pack.SellPrice;
            if (packPrice is not { } everyPack)
            {
                continue;
            }

            try
            {
                // The floor is scaled by the pack's size as the edit stands, so a pack resized in
                // the same save is judged at its new size.
                if (PackPricing.MinimumFor(floor, EffectiveFactor(pack, effective)) is { } packFloor &&
                    everyPack < packFloor)
                {
                    return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, everyPack);
                }
            }
            catch (OverflowException)
            {
                // If scaling the floor overflows, the pack price is refused as below the minimum.
                return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, everyPack);
            }
        }

        return BulkEditVerdict.Ok;
    }

    private static BulkEditVerdict CheckGroupPrice(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditValue value, BulkEditLookups lookups)
    {
        // A blank group price passes. Here the floor is checked before the MRP, the reverse of the
        // order for the sale price.
        if (value.Money is not { } price)
        {
            return BulkEditVerdict.Ok;
        }

        if (price.IsNegative)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.Negative);
        }

        if (MoneyOf(effective, BulkEditColumn.MinPrice) is { } floor && price < floor)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, floor);
        }

        return MrpOf(effective) is { } mrp && ExceedsMrp(price, effective, mrp, lookups)
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, mrp)
            : BulkEditVerdict.Ok;
    }

    /// <remarks>
    /// The MRP ceiling, the floor and the cost are all scaled by the pack's size as the edit stands.
    /// </remarks>
    private static BulkEditVerdict CheckPackPrice(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, BulkEditColumnKey key, BulkEditValue value,
        BulkEditLookups lookups)
    {
        // The key must name a pack that exists on the row, otherwise the value is refused as
        // NotFound.
        var pack = BulkEditPackPriceKey.FindIn(row.Facts.Packs, key);
        if (pack is null)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.NotFound);
        }

        if (value.Money is not { } price)
        {
            return BulkEditVerdict.Ok;
        }

        if (price.IsNegative)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.Negative);
        }

        // A zero pack price is refused, not just flagged as it is for the sale price.
        if (price.ScaledUnits == 0)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.ZeroPrice);
        }

        // A valid size typed in this edit takes the place of the stored one for every bound below.
        var factor = EffectiveFactor(pack, effective);

        if (MrpOf(effective) is { } mrp)
        {
            Money scaled;
            try
            {
                // The MRP ceiling is scaled to the pack's size before the price is compared with
                // it.
                scaled = mrp.Multiply(factor);
            }
            catch (OverflowException)
            {
                // If scaling overflows, the price is refused as above MRP, and the refusal carries
                // the unscaled MRP.
                return BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, mrp);
            }

            if (ExceedsMrp(price, effective, scaled, lookups))
            {
                return BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, scaled);
            }
        }

        if (MoneyOf(effective, BulkEditColumn.MinPrice) is { } minimum)
        {
            try
            {
                // The product's minimum price is scaled by the same factor. An overflow refuses
                // the price and carries the unscaled minimum.
                if (PackPricing.MinimumFor(minimum, factor) is { } floor &&
                    price < floor)
                {
                    return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, floor);
                }
            }
            catch (OverflowException)
            {
                return BulkEditVerdict.Refused(BulkEditRefusalReason.BelowMinimum, minimum);
            }
        }

        // Cost is scaled through Suggest by the same factor. A pack priced below that gives an
        // advisory carrying the scaled cost.
        return MoneyOf(effective, BulkEditColumn.Cost) is { } stockBasis &&
               BulkEditPackPriceKey.Suggest(stockBasis, factor) is { } stock && price < stock
            ? BulkEditVerdict.Advisory(BulkEditRefusalReason.PriceBelowCost, stock)
            : BulkEditVerdict.Ok;
    }

    /// <summary>
    /// The pack's size as the edit stands: a valid size typed into its own cell, otherwise the stored one.
    /// </summary>
    public static long EffectiveFactor(BulkEditPackFact pack,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective) =>
        effective.TryGetValue(new BulkEditColumnKey(BulkEditColumn.PackSize, pack.Qualifier), out var typed) &&
        BulkEditPackStock.CountOf(typed) is { } count && PackLevel.IsValidFactor(count)
            ? count
            : pack.Factor;

    /// <summary>
    /// The size a level may take, kept with the other bounds on packing here.
    /// </summary>
    private static BulkEditVerdict CheckPackSize(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, BulkEditColumnKey key, BulkEditValue value,
        BulkEditLookups lookups)
    {
        // The size applies only to a pack that exists on the row.
        var pack = BulkEditPackPriceKey.FindIn(row.Facts.Packs, key);
        if (pack is null)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.NotFound);
        }

        // A quantity that is null or not specified counts as empty, so a pack size cannot be
        // cleared.
        if (value.Quantity is not { IsSpecified: true })
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.MandatoryEmpty);
        }

        // A value that CountOf cannot read as a count is refused as NotANumber.
        if (BulkEditPackStock.CountOf(value) is not { } size)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.NotANumber);
        }

        // A pack in use keeps its size.
        if (pack.InUse && size != pack.Factor)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.PackInUse);
        }

        // The size must be expressible against the unit's factor to base, or it is refused as out
        // of range.
        if (!BulkEditPackStock.TryRootSize(size, row.Facts.UnitFactorToBase, out var rootSize))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.PackSizeOutOfRange);
        }
        // Cartons and boxes are tested against the effective size of the level below them, so
        // resizing a box in the same save changes what a carton must hold.
        if (PackLadder.IsCarton(pack.UnitCode) && !IsWholeBoxes(row, effective, size))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.CartonNotInBoxes);
        }
        if (PackLadder.IsBox(pack.UnitCode) && !IsWholeStrips(row, effective, size))
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.BoxNotInStrips);
        }

        // No two packs on one size, stored or as the edit stands.
        foreach (var rung in row.Facts.Packs ?? [])
        {
            // Another pack blocks this size if either its stored size or its size as the edit
            // stands equals it. A pack moving away from a size still holds that size here.
            if (rung.Qualifier != pack.Qualifier &&
                (rung.Factor == size || EffectiveFactor(rung, effective) == size))
            {
                return BulkEditVerdict.Refused(BulkEditRefusalReason.PackSizeAlreadyHeld);
            }
        }

        // The pack's price is its typed cell if present, otherwise the stored sell price. The MRP
        // is scaled by the newly typed size rather than by EffectiveFactor.
        var typedPrice = effective.TryGetValue(BulkEditPackPriceKey.PriceKeyFor(key), out var saved)
            ? saved.Money
            : pack.SellPrice;
        // Only a positive price is held against the MRP scaled to the new size, so a blank or zero
        // price skips this test.
        if (typedPrice is { ScaledUnits: > 0 } basis && MrpOf(effective) is { } mrp)
        {
            Money scaled;
            try
            {
                scaled = mrp.Multiply(size);
            }
            catch (OverflowException)
            {
                return BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, mrp);
            }

            if (ExceedsMrp(basis, effective, scaled, lookups))
            {
                return BulkEditVerdict.Refused(BulkEditRefusalReason.AboveMrp, scaled);
            }
        }

        return BulkEditVerdict.Ok;
    }

    // A carton must hold a whole number of the configured box.
    private static bool IsWholeBoxes(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, long cartonPieces)
    {
        // The first pack that is a box decides. Its effective size must divide the carton's piece
        // count exactly.
        foreach (var pack in row.Facts.Packs ?? [])
        {
            if (!PackLadder.IsBox(pack.UnitCode))
            {
                continue;
            }

            return PackLadder.TryCountOf(cartonPieces, EffectiveFactor(pack, effective), out _);
        }

        // When there is no box level, a carton of any size passes.
        return true;
    }

    /// <summary>
    /// A box must hold a whole number of the configured strip — the same rule as <see cref="IsWholeBoxes"/>.
    /// </summary>
    private static bool IsWholeStrips(BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective, long boxPieces)
    {
        // The first pack that is a strip decides, read at its size as the edit stands.
        foreach (var pack in row.Facts.Packs ?? [])
        {
            if (!PackLadder.IsStrip(pack.UnitCode))
            {
                continue;
            }

            return PackLadder.TryCountOf(boxPieces, EffectiveFactor(pack, effective), out _);
        }

        // When there is no strip level, a box of any size passes.
        return true;
    }

    /// <summary>
    /// A stock count that is negative, or has more decimals than the unit allows, is refused.
    /// </summary>
    private static BulkEditVerdict CheckOnHand(BulkEditRow row, BulkEditValue value)
    {
        // A blank count passes. When set, it must not be negative and must fit the unit's decimal
        // places.
        if (value.Quantity is not { } quantity)
        {
            return BulkEditVerdict.Ok;
        }

        if (quantity.IsNegative)
        {
            return BulkEditVerdict.Refused(BulkEditRefusalReason.Negative);
        }

        var count = quantity.ToDecimal();
        // Rounding to the unit's decimals must leave the count unchanged. With 2 decimals, 1.234
        // becomes 1.23 and is refused, while 1.5 stays 1.5 and passes.
        return decimal.Round(count, row.Facts.UnitDecimals) != count
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.TooManyDecimals)
            : BulkEditVerdict.Ok;
    }

    /// <remarks>
    /// Archiving reads <b>On hand</b> as the edit stands, and warns while stock remains.
    /// </remarks>
    private static BulkEditVerdict CheckStatus(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditValue value) =>
        value.State is not { } state
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.MandatoryEmpty)
            : state == ProductState.Archived &&
              effective.TryGetValue(new BulkEditColumnKey(BulkEditColumn.OnHand), out var stock) &&
              stock.Quantity is { ScaledUnits: > 0 }
                ? BulkEditVerdict.Advisory(BulkEditRefusalReason.ArchivedWithStock)
                : BulkEditVerdict.Ok;

    /// <summary>
    /// HoldsUnshownMedicineDetails maps these columns through a switch whose default arm reads
    /// StorageConditions, so the switch and this list must change together.
    /// </summary>
    private static readonly BulkEditColumn[] MedicineDetailColumns =
    [
        BulkEditColumn.GenericName, BulkEditColumn.SaltComposition, BulkEditColumn.Strength,
        BulkEditColumn.DosageForm, BulkEditColumn.StorageConditions,
    ];

    /// <summary>
    /// Refuses archiving a variant unless its parent is archived in the same edit.
    /// </summary>
    public static BulkEditVerdict CheckVariantArchive(Guid? parentUid, BulkEditValue value,
        bool parentIsArchivedInSameEdit)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Products with no parent pass, and so does any state other than Archived. Only a variant
        // archived without its parent is refused.
        return parentUid is null || value.State != ProductState.Archived || parentIsArchivedInSameEdit
            ? BulkEditVerdict.Ok
            : BulkEditVerdict.Refused(BulkEditRefusalReason.VariantArchivedAlone);
    }

    /// <summary>Refuses a save that would write from the grid into a variant's composed name.</summary>
    public static BulkEditVerdict CheckVariantName(Guid? parentUid, BulkEditColumn column) =>
        parentUid is not null && column == BulkEditColumn.Name
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.VariantNameComposed)
            : BulkEditVerdict.Ok;

    /// <summary>
    /// Null and zero both pass, and only a negative amount is refused.
    /// </summary>
    private static BulkEditVerdict CheckNotNegative(Money? money) =>
        money is { IsNegative: true }
            ? BulkEditVerdict.Refused(BulkEditRefusalReason.Negative)
            : BulkEditVerdict.Ok;

    private static Money? MoneyOf(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditColumn column) =>
        effective.TryGetValue(new(column), out var value) ? value.Money : null;

    /// <summary>
    /// The MRP as the edit stands, only when it is a positive ceiling.
    /// </summary>
    private static Money? MrpOf(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective) =>
        TalroVia.Domain.Sales.MrpCeiling.Positive(MoneyOf(effective, BulkEditColumn.Mrp));

    private static bool ExceedsMrp(Money price, IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        Money mrp, BulkEditLookups lookups)
    {
        // Prices count as tax-inclusive only when the flag is set to true. A missing or blank flag
        // is read as exclusive.
        var inclusive = effective.TryGetValue(new(BulkEditColumn.PriceIncludesTax), out var tax) && tax.Flag == true;

        // The tax rates come from the tax group and category as the edit stands.
        var rates = RatesOf(effective, lookups);
        return TalroVia.Domain.Sales.MrpCeiling.ExceedsAtSave(price, inclusive, rates, mrp);
    }

    internal static IReadOnlyList<TaxRate> RatesOf(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditLookups lookups)
    {
        // Tax group and category are read as the edit stands. A missing cell gives null for that
        // one.
        var group = effective.TryGetValue(new(BulkEditColumn.TaxGroup), out var taxGroup) ? taxGroup.Reference : null;
        var category = effective.TryGetValue(new(BulkEditColumn.Category), out var chosen) ? chosen.Reference : null;

        // When lookups supply a resolver, it receives both the group and the category, and its
        // answer is used as it is.
        if (lookups.TaxRatesOf is { } ratesOf)
        {
            return ratesOf(group, category);
        }

        // Without a resolver, rates come from the preloaded map by group alone. With no group, or
        // a group that is not loaded, the list is empty.
        return group is { } uid && lookups.TaxRatesByGroup.TryGetValue(uid, out var loaded)
            ? loaded
            : [];
    }
}
