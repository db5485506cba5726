namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The alert ids the alert centre words item lines for, as constants a switch can name. Each is the id of the
/// matching <c>TalroVia.Application.Alerts.AlertCatalog</c> definition.
/// </summary>
public static class AlertCentreIds
{
    public const string LowStock = "low_stock";
    public const string OutOfStock = "out_of_stock";
    public const string NegativeStock = "negative_stock";
    public const string SupplierPaymentsDue = "supplier_payments_due";
    public const string RegisterLeftOpen = "register_left_open";
    public const string HeldOrderStale = "held_order_stale";
    public const string ExpiringProducts = "expiring_products";
    public const string ExpiredProducts = "expired_products";
    public const string OverdueCustomerPayments = "overdue_customer_payments";
    public const string AccountBelowZero = "account_below_zero";
    public const string DevicesToComplete = "devices_to_complete";
}
