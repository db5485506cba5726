namespace TalroVia.Application.Catalog;

/// <summary>
/// A barcode to add to a product — the value and its multiplier, read by the
/// scanner, not typed. The operation checks each barcode against the GS1 check digit,
/// rejects one already held by any product, and writes a
/// <see cref="TalroVia.Domain.Catalog.BarcodeAssignment"/>, holding one that is
/// manufacturer-assigned and the only one on the product when `<see cref="PackUid"/>`
/// is left without a pack level.
/// </summary>
/// <param name="ProductUid">The product to add the barcode to.</param>
/// <param name="Value">The barcode, read by the scanner.</param>
/// <param name="QuantityMultiplier">
/// Units scanning one counts as against the product; must be a positive whole number.
/// One unless a <paramref name="PackUid"/> names a pack level, in which case the backend supplies
/// that level's own multiplier and this value is not read.
/// </param>
/// <param name="PackUid">
/// The pack level the barcode counts through — `null` for a loose item.
/// Entering a level's barcode shows the screen already on that level, and saves the level's own
/// multiplier rather than whatever was typed.
/// </param>
public readonly record struct AssignBarcodeRequest(
    Guid ProductUid,
    string Value,
    int QuantityMultiplier = 1,
    Guid? PackUid = null);
