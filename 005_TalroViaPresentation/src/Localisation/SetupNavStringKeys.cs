namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every field is static readonly, so each key is built once when the type is first used. The
/// checklist string breaks this file's "setup.nav.menu." pattern, so a rename must follow the
/// shared entry.
/// </summary>
public static class SetupNavStringKeys
{
    // The checklist's label key lives in the shared setup resources;
    // only the submenu's own rows stay local here.
    public static readonly ResourceKey MenuChecklist = ResourceKey.For("setup.checklist.row_label");
    /// <summary>
    /// The four submenu keys share the "setup.nav.menu." prefix; a new row needs a matching entry
    /// under that prefix.
    /// </summary>
    public static readonly ResourceKey MenuReceiptDesign = ResourceKey.For("setup.nav.menu.receipt_design");
    public static readonly ResourceKey MenuInvoiceDesign = ResourceKey.For("setup.nav.menu.invoice_design");
    public static readonly ResourceKey MenuIntegrations = ResourceKey.For("setup.nav.menu.integrations");
    public static readonly ResourceKey MenuNetwork = ResourceKey.For("setup.nav.menu.network");
}
