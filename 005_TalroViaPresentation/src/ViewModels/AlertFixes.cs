using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// How to start fixing each alert from its card, keyed by alert id.
///
/// <para>An alert absent from this map has no fix.</para>
/// </summary>
[EditionFeature(Feature.OperateAlerts)]
public static class AlertFixes
{
    /// <summary>
    /// Built once when the class is first used and never changed afterwards, so lookups need no
    /// locking. Keys compare ordinally on both the builder and the frozen copy, so case and
    /// spelling must match the alert id exactly: "Low_Stock" finds no fix, and the card then offers
    /// none. Entries are set through the indexer, so a repeated key raises no error and silently
    /// replaces the earlier entry, with the last one winning. Each alert id should appear only
    /// once. Entries of kind OpenAlert pair with NavigationDestination.None because they lead to no
    /// screen. Leave the destination as None when adding such an entry. Only negative_stock sets
    /// both FallbackLabel and Fallback. An entry should set both or neither, so a fallback label
    /// never shows without somewhere to go. ReplacesOpen is true only for backup set-up, supplier
    /// payments and closing the till.
    /// </summary>
    private static readonly FrozenDictionary<string, AlertFix> Table = new Dictionary<string, AlertFix>(StringComparer.Ordinal)
    {
        // An operator who has not set up backup is sent to the backup set-up, which replaces the open screen.
        ["backup_not_set_up"] = new AlertFix(AlertCentreStringKeys.FixSetUpBackup,
            AlertFixKind.Navigate, NavigationDestination.SetupBackup, ReplacesOpen: true, null, null),

        // A stale or a failed backup both offer the same action: take a backup now.
        ["stale_backup"] = new AlertFix(AlertCentreStringKeys.FixBackUpNow,
            AlertFixKind.BackUpNow, NavigationDestination.SetupBackup, ReplacesOpen: false, null, null),
        ["failed_backup"] = new AlertFix(AlertCentreStringKeys.FixBackUpNow,
            AlertFixKind.BackUpNow, NavigationDestination.SetupBackup, ReplacesOpen: false, null, null),

        // Low and missing stock lead to the reorder screen.
        ["low_stock"] = new AlertFix(AlertCentreStringKeys.FixCreatePurchaseOrder,
            AlertFixKind.Navigate, NavigationDestination.StockReorder, ReplacesOpen: false, null, null),
        ["out_of_stock"] = new AlertFix(AlertCentreStringKeys.FixCreatePurchaseOrder,
            AlertFixKind.Navigate, NavigationDestination.StockReorder, ReplacesOpen: false, null, null),

        // Counting is offered first; adjusting is the fallback. This is the one fix that carries a fallback.
        ["negative_stock"] = new AlertFix(AlertCentreStringKeys.FixCountThese,
            AlertFixKind.Navigate, NavigationDestination.StockCounts, ReplacesOpen: false,
            AlertCentreStringKeys.FixAdjustThese, NavigationDestination.StockAdjustments),

        // Paying bills is started from the alert itself rather than from another screen.
        ["supplier_payments_due"] = new AlertFix(AlertCentreStringKeys.FixPayBills,
            AlertFixKind.OpenAlert, NavigationDestination.None, ReplacesOpen: true, null, null),

        // Closing the till leads to cash management and replaces the open screen.
        ["register_left_open"] = new AlertFix(AlertCentreStringKeys.FixCloseTill,
            AlertFixKind.Navigate, NavigationDestination.CashManagement, ReplacesOpen: true, null, null),

        // Leads to the product list, where the products still to complete can be finished.
        ["devices_to_complete"] = new AlertFix(AlertCentreStringKeys.FixViewProductsToComplete,
            AlertFixKind.Navigate, NavigationDestination.ProductsProducts, ReplacesOpen: false, null, null),

        // Opens the alert itself; there is no screen to navigate to.
        ["imported_products_never_stocked"] = new AlertFix(ProductsTidyStringKeys.FixViewNeverStocked,
            AlertFixKind.OpenAlert, NavigationDestination.None, ReplacesOpen: false, null, null),

        // Expired products are written off through stock adjustments.
        ["expired_products"] = new AlertFix(AlertCentreStringKeys.FixWriteOffExpired,
            AlertFixKind.Navigate, NavigationDestination.StockAdjustments, ReplacesOpen: false, null, null),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The fix for <paramref name="alertId"/>, or <see langword="null"/> when it has none.</summary>
    public static AlertFix? For(string alertId)
        => alertId is not null && Table.TryGetValue(alertId, out var fix) ? fix : null;
}

/// <summary>
/// The terse symbol beside an alert's severity word.
///
/// <para>The word carries the meaning; the symbol lets the grade be read at a glance.</para>
/// </summary>
[EditionFeature(Feature.OperateAlerts)]
public static class AlertGlyphs
{
    /// <summary>A double exclamation mark: <c>‼</c>.</summary>
    public static string Critical => "‼";

    /// <summary>A warning sign: <c>⚠</c>.</summary>
    public static string Warning => "⚠";

    /// <summary>An information sign: <c>ℹ</c>.</summary>
    public static string Information => "ℹ";
}
