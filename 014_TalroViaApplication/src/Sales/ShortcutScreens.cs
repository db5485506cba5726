namespace TalroVia.Application.Sales;

/// <summary>The screen routes a shortcut is resolved against.</summary>
public static class ShortcutScreens
{
    /// <summary>
    /// Each value is the route string a shortcut is matched against, so changing one detaches every
    /// binding made for that screen.
    /// </summary>
    public const string Counts = "counts";
    public const string Attendance = "attendance";
    public const string GoodsReceived = "goods-received";
    public const string Setup = "setup";
    public const string Dashboard = "dashboard";
    public const string SignIn = "signin";
    public const string Labels = "labels";
    public const string UnpaidBill = "unpaid-bill";

    /// <summary>The sale counter's FIND PRODUCT overlay.</summary>
    public const string FindProduct = "find-product";

    /// <summary>The product catalogue page.</summary>
    public const string Products = "products";

    /// <summary>The devices surface.</summary>
    public const string Devices = "devices";

    /// <summary>Bulk Edit's own modal shortcuts.</summary>
    public const string BulkEdit = "bulk-edit";

    /// <summary>The catalogue library route, which carries <see cref="SalesCommand.LibraryScan"/>.</summary>
    public const string CatalogueLibrary = "catalogue-library";
}
