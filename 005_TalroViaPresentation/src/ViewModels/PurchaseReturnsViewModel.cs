using System;
using System.Collections.Generic;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A supplier the record-return dialog can pick: which supplier and how she's shown.
/// </summary>
/// <param name="Uid">Which supplier.</param>
/// <param name="Name">Her name as shown.</param>
[EditionFeature(Feature.Procurement)]
public readonly record struct PurchaseReturnSupplier(Guid Uid, string Name);

/// <summary>
/// The returns page's own read seam over the store, for the record-return dialog's
/// suppliers, reasons, balances, products and units.
/// </summary>
[EditionFeature(Feature.Procurement)]
public interface IPurchaseReturnsPageSources
{
    /// <summary>The suppliers to choose from; the archived ones only when asked for.</summary>
    IReadOnlyList<PurchaseReturnSupplier> Suppliers(bool includeArchived);

    /// <summary>The reason wordings the dialog offers.</summary>
    IReadOnlyList<string> Reasons();

    /// <summary>The named supplier's net balance, its sign kept.</summary>
    Money SupplierNet(Guid supplierUid);

    /// <summary>The product a code names; null when the code names none.</summary>
    Guid? ProductOfCode(string code);

    /// <summary>The signed-in clerk's own name.</summary>
    string UserName();

    /// <summary>The unit's own names; null when the source has none to tell.</summary>
    public PackUnitNames? UnitNames(string unitCode) => null;

    /// <summary>Refresh the source's read of the configured unit names; a source with no own
    /// snapshot has nothing to refresh.</summary>
    void RefreshUnitNames() {}
}

/// <summary>
/// One choice on the record-return dialog's supplier picker — the supplier, or none, with
/// the name the page shows for it.
/// </summary>
/// <param name="Key">Which supplier; null for none.</param>
/// <param name="Name">The page's own name for it.</param>
[EditionFeature(Feature.Procurement)]
public sealed record PurchaseReturnChoice(Guid? Key, string Name);

/// <summary>
/// One choice on the dialog's reason dropdown.
/// </summary>
/// <param name="Reason">The wording kept for the return.</param>
/// <param name="Name">The page's own name for it in the list.</param>
[EditionFeature(Feature.Procurement)]
public sealed record PurchaseReturnReasonChoice(string Reason, string Name);

/// <summary>
/// One of the returns page's rows, its texts already rendered.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed class PurchaseReturnListRowViewModel
{
    /// <summary>
    /// Every text is rendered at construction and the properties have no setters, so a row never
    /// changes after it is built.
    /// </summary>
    internal PurchaseReturnListRowViewModel(
        PurchaseReturnRow source, IValueFormatter formatter, ILocaliser localiser)
    {
        Uid = source.ReturnUid;
        Number = source.DocumentNumber;
        When = formatter.DateAndTime(source.PostedAtUtc);
        Supplier = source.SupplierName;
        Why = source.Reason;
        string whatWent;
        // The quantity form is used only when the return has lines and the first one carries a
        // quantity; otherwise the row falls back to the bare product name, so a return with no
        // lines shows whatever name the source gives for its first product.
        if (source.LineCount != 0 && source.FirstQuantity.IsSpecified)
        {
            // The placeholder dictionaries use ordinal keys, so "product" and "Product" are
            // different names to the localiser.
            whatWent = localiser.Text(
                PurchaseReturnsStringKeys.RowWhatWent,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = source.FirstProductName,
                    ["quantity"] = formatter.QuantityPlain(source.FirstQuantity),
                });
        }
        else
        {
            // No quantity placeholder here, so an unspecified quantity never reaches the
            // formatter.
            whatWent = source.FirstProductName;
        }

        WhatWent = whatWent;
        // OtherLines counts the lines beyond the first; zero or a negative count leaves HasMore
        // false and More empty.
        HasMore = source.OtherLines > 0;
        // The plural form is picked by the raw count, while the shown number goes through the
        // formatter, so three other lines pick the "three" form and render as the formatter writes
        // 3.
        More = HasMore
            ? localiser.Plural(
                PurchaseReturnsStringKeys.RowAndMore,
                source.OtherLines,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(source.OtherLines),
                })
            : string.Empty;
        // GotText and GotLine are rendered apart so the page can lay the word and the bill
        // reference out separately.
        GotText = localiser.Text(PurchaseReturnsStringKeys.GotLowered);
        GotLine = localiser.Text(
            PurchaseReturnsStringKeys.GotOnBill,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["bill"] = source.BillNumber,
            });
        // The total is rendered once here; the row keeps only text, so a change of formatter or
        // language needs new rows.
        Worth = formatter.Amount(source.Total);
        By = source.ByName;
    }

    /// <summary>Which return this row is.</summary>
    public Guid Uid { get; }

    /// <summary>The return's own number.</summary>
    public string Number { get; }

    /// <summary>When it was recorded.</summary>
    public string When { get; }

    /// <summary>Which supplier the goods went back to.</summary>
    public string Supplier { get; }

    /// <summary>The noted reason.</summary>
    public string Why { get; }

    /// <summary>What went: the first line's product, with its quantity when one is given.</summary>
    public string WhatWent { get; }

    /// <summary>Whether the return has more lines than the row shows.</summary>
    public bool HasMore { get; }

    /// <summary>The "and more" text; empty when there's none.</summary>
    public string More { get; }

    /// <summary>The "got" word's own rendered text.</summary>
    public string GotText { get; }

    /// <summary>The bill reference's own rendered text.</summary>
    public string GotLine { get; }

    /// <summary>The return's total worth.</summary>
    public string Worth { get; }

    /// <summary>Who recorded it.</summary>
    public string By { get; }
}
