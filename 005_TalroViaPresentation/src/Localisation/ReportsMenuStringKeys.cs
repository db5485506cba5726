namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The reports overview's own keys, held apart from <see cref="PrintingStringKeys"/> for the
/// same reason the other Reports key files are: its uniqueness guard compares every wording in
/// a file, and a key the printed catalogue never sends cannot collide with one it did.
/// </summary>
public static class ReportsMenuStringKeys
{
    /// <summary>
    /// The reports overview's page names - they lead the section rows. Their own keys, beside
    /// <see cref="ReportsStringKeys"/>, so the overview does not borrow the page headings' wording
    /// for its own page names.
    /// </summary>
    public static readonly ResourceKey NavigationSales = ResourceKey.For("reports.menu.sales");

    /// <summary>
    /// The remaining page names, in the order of the overview's section rows.
    /// </summary>
    public static readonly ResourceKey NavigationStock = ResourceKey.For("reports.menu.stock");
    public static readonly ResourceKey NavigationCustomers = ResourceKey.For("reports.menu.customers");
    public static readonly ResourceKey NavigationSuppliers = ResourceKey.For("reports.menu.suppliers");
    public static readonly ResourceKey NavigationFinancial = ResourceKey.For("reports.menu.financial");
    public static readonly ResourceKey NavigationStaff = ResourceKey.For("reports.menu.staff");
}
