using System.Collections.Frozen;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Every alert the shop can have, declared once.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public static class AlertCatalog
{
    /// <summary>
    /// The arguments are positional past HasThreshold: the sixth is an edition feature, where null
    /// means none is named, and the seventh is a flag that is true for most alerts and false only
    /// for the register and backup ones.
    /// </summary>
    public static AlertDefinition LowStock { get; } = new(
        "low_stock", AlertSeverity.Warning, Permissions.AlertViewStock, ReportTarget.Stock,
        HasThreshold: false, null, true);

    public static AlertDefinition OutOfStock { get; } = new(
        "out_of_stock", AlertSeverity.Warning, Permissions.AlertViewStock, ReportTarget.Stock,
        HasThreshold: false, null, true);

    /// <remarks>
    /// The <b>critical</b> stock condition: a count that has gone below zero.
    /// </remarks>
    public static AlertDefinition NegativeStock { get; } = new(
        "negative_stock", AlertSeverity.Critical, Permissions.AlertViewStock, ReportTarget.Stock,
        HasThreshold: false, null, true);

    public static AlertDefinition SupplierPaymentsDue { get; } = new(
        "supplier_payments_due", AlertSeverity.Warning, Permissions.AlertViewCredit,
        ReportTarget.SupplierPayments, HasThreshold: true, null, true);

    /// <summary>
    /// Together with the backup alerts, this is the only definition whose final flag is false.
    /// </summary>
    public static AlertDefinition RegisterLeftOpen { get; } = new(
        "register_left_open", AlertSeverity.Warning, Permissions.AlertViewCash,
        ReportTarget.RegisterSessions, HasThreshold: true, null, false);

    /// <summary>
    /// The three backup alerts are critical, so every one of them is pinned and stays on screen
    /// after acknowledgement. Each also carries Feature.Backup instead of null.
    /// </summary>
    public static AlertDefinition StaleBackup { get; } = new(
        "stale_backup", AlertSeverity.Critical, Permissions.AlertViewOperations,
        ReportTarget.BackupHistory, HasThreshold: true, Feature.Backup, false);

    public static AlertDefinition BackupNotSetUp { get; } = new(
        "backup_not_set_up", AlertSeverity.Critical, Permissions.AlertViewOperations,
        ReportTarget.BackupHistory, HasThreshold: false, Feature.Backup, false);

    public static AlertDefinition FailedBackup { get; } = new(
        "failed_backup", AlertSeverity.Critical, Permissions.AlertViewOperations,
        ReportTarget.BackupHistory, HasThreshold: false, Feature.Backup, false);

    /// <summary>
    /// This is the only alert declared with Information severity.
    /// </summary>
    public static AlertDefinition HeldOrderStale { get; } = new(
        "held_order_stale", AlertSeverity.Information, Permissions.AlertViewOperations,
        ReportTarget.HeldOrders, HasThreshold: true, null, true);

    public static AlertDefinition StalledPendingWork { get; } = new(
        "stalled_pending_work", AlertSeverity.Warning, Permissions.AlertViewOperations,
        ReportTarget.PendingWork, HasThreshold: true, null, true);

    public static AlertDefinition ExpiringProducts { get; } = new(
        "expiring_products", AlertSeverity.Warning, Permissions.AlertViewStock, ReportTarget.Expiry,
        HasThreshold: false, Feature.ExpiryTracking, true);

    public static AlertDefinition ExpiredProducts { get; } = new(
        "expired_products", AlertSeverity.Warning, Permissions.AlertViewStock, ReportTarget.Expiry,
        HasThreshold: false, Feature.ExpiryTracking, true);

    public static AlertDefinition CustomersOverdue { get; } = new(
        "overdue_customer_payments", AlertSeverity.Warning, Permissions.AlertViewCredit,
        ReportTarget.Receivables, HasThreshold: false, Feature.RetailLayaway, true);

    public static AlertDefinition ReturnsWithoutReceipt { get; } = new(
        "returns_without_receipt", AlertSeverity.Warning, Permissions.AlertViewOperations,
        ReportTarget.ReturnsHistory, HasThreshold: false, null, true);

    public static AlertDefinition AccountBelowZero { get; } = new(
        "account_below_zero", AlertSeverity.Warning, Permissions.AlertViewCredit, ReportTarget.Account,
        HasThreshold: false, null, true);

    public static AlertDefinition DevicesToComplete { get; } = new(
        "devices_to_complete", AlertSeverity.Warning, Permissions.AlertViewStock,
        ReportTarget.DevicesToComplete, HasThreshold: false,
        Feature.Devices, true);

    /// <summary>
    /// A new definition must also be added to Definitions below. Without that, Find, IsDeclared,
    /// All and Count never see it.
    /// </summary>
    public static AlertDefinition ImportedProductsNeverStocked { get; } = new(
        "imported_products_never_stocked", AlertSeverity.Warning, Permissions.AlertViewStock,
        ReportTarget.NeverStockedProducts, HasThreshold: false,
        Feature.StockImport, true);

    // ID ⇄ instance, frozen and built once. The array keeps declaration order for a stable listing.
    private static readonly AlertDefinition[] Definitions =
    [
        LowStock, OutOfStock, NegativeStock, SupplierPaymentsDue, RegisterLeftOpen, StaleBackup,
        BackupNotSetUp, FailedBackup, HeldOrderStale, StalledPendingWork, ExpiringProducts,
        ExpiredProducts, CustomersOverdue, ReturnsWithoutReceipt, AccountBelowZero,
        DevicesToComplete, ImportedProductsNeverStocked,
    ];

    /// <summary>
    /// Keys compare ordinally, so "Low_Stock" is not "low_stock". ToFrozenDictionary throws on a
    /// duplicate Id, which makes two definitions sharing an Id fail when the class is first used.
    /// </summary>
    private static readonly FrozenDictionary<string, AlertDefinition> ById =
        Definitions.ToFrozenDictionary(definition => definition.Id, StringComparer.Ordinal);

    public static IReadOnlyList<AlertDefinition> All => Definitions;

    /// <summary>
    /// Reads the array, so it stays in declaration order; callers that list alerts depend on that
    /// order being stable.
    /// </summary>
    public static int Count => Definitions.Length;

    /// <summary>
    /// A null id answers false here instead of reaching the dictionary, which would throw on a null
    /// key.
    /// </summary>
    public static bool IsDeclared(string id) => id is not null && ById.ContainsKey(id);

    /// <summary>
    /// Returns null both for a null id and for an id that is not declared; callers cannot tell the
    /// two apart.
    /// </summary>
    public static AlertDefinition? Find(string id) =>
        id is not null && ById.TryGetValue(id, out AlertDefinition definition) ? definition : null;

    /// <remarks>
    /// Every alert that cannot be raised yet, with the reason that keeps it from being raised — an
    /// absent alert looks identical to a system with nothing wrong, so what is missing is written
    /// down instead of left to be rediscovered.
    /// </remarks>
    public static IReadOnlyList<(string Id, string Reason)> NotShipped { get; } =
    [
        ("customer_over_credit_limit",
            "CreditAdministration.Evaluate answers for ONE named customer and ICustomerStore " +
            "cannot enumerate the customers that have a limit. A shop-wide scan would be a read " +
            "per customer per dashboard load, and inventing a cheaper approximation would be an " +
            "alert that disagrees with the credit check at the till."),
    ];
}
