namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every key the received-tax report's bill preview reads.
/// </summary>
/// <remarks>
/// One constant to every string on the screen. The register is in
/// <see cref="StringCatalog"/>.
/// </remarks>
public static class InvoiceStringKeys
{
    // ── The form and its key fields ─────────────────────────────────────────

    /// <remarks>An ordinary bill is the default; the other three name themselves.</remarks>
    public static readonly ResourceKey Title = ResourceKey.For("invoice.title");

    /// <summary>
    /// The catalogue must hold all three of these beside Title, because each one names its own kind
    /// of bill.
    /// </summary>
    public static readonly ResourceKey TitleReturn = ResourceKey.For("invoice.title.return");
    public static readonly ResourceKey TitleTaxInvoice = ResourceKey.For("invoice.title.tax_invoice");
    public static readonly ResourceKey TitleUnpaidBill = ResourceKey.For("invoice.title.unpaid_bill");

    /// <remarks>{number}. "No." is a label, not a value.</remarks>
    public static readonly ResourceKey FactNumber = ResourceKey.For("invoice.fact.number");
    /// <summary>
    /// The key string is lower-case with underscores, as the catalogue file must spell it.
    /// </summary>
    public static readonly ResourceKey BillTo = ResourceKey.For("invoice.bill_to");

    /// <remarks>
    /// {method}, the payment-method display.
    /// </remarks>
    public static readonly ResourceKey Payments = ResourceKey.For("invoice.payments");

    // ── The ledger's header cells and footers ───────────────────────────────

    public static readonly ResourceKey ColumnNumber =
        ResourceKey.For("invoice.column.number");

    /// <remarks>The unit, named in the column header only.</remarks>
    public static readonly ResourceKey ColumnQuantity =
        ResourceKey.For("invoice.column.quantity");

    /// <summary>
    /// Kept beside the quantity column so the header row reads number, quantity, unit price.
    /// </summary>
    public static readonly ResourceKey ColumnUnitPrice =
        ResourceKey.For("invoice.column.unit_price");

    /// <summary>
    /// Item count and page are good candidates for plural or argument forms; their entries must fit
    /// whichever call the preview makes.
    /// </summary>
    public static readonly ResourceKey ItemCount = ResourceKey.For("invoice.item_count");
    public static readonly ResourceKey AmountInWords =
        ResourceKey.For("invoice.amount_in_words");
    public static readonly ResourceKey Page = ResourceKey.For("invoice.page");

    // ── The tax detail ──────────────────────────────────────────────────────

    public static readonly ResourceKey CustomerNtn = ResourceKey.For("invoice.ntn");
    /// <summary>
    /// Both the NTN key and this one carry a customer's tax number, each under its own key, so each
    /// can be worded apart.
    /// </summary>
    public static readonly ResourceKey CustomerTaxNumber =
        ResourceKey.For("invoice.customer_tax_number");
    public static readonly ResourceKey AuthorityCode =
        ResourceKey.For("invoice.authority_code");

    // ── The footer and the window ───────────────────────────────────────────

    public static readonly ResourceKey Footer = ResourceKey.For("invoice.footer");
    /// <summary>
    /// The print button's key sits under "action", away from the outcome keys below.
    /// </summary>
    public static readonly ResourceKey PrintAction = ResourceKey.For("invoice.action.print");

    // ── The three outcomes ───────────────────────────────────────

    /// <remarks>
    /// {destination} the device's recorded name.
    /// </remarks>
    public static readonly ResourceKey CopySent = ResourceKey.For("invoice.outcome.copy_sent");

    /// <remarks>The screen says how to fix it.</remarks>
    public static readonly ResourceKey NoPrinter =
        ResourceKey.For("invoice.outcome.no_printer");

    /// <remarks>
    /// {printer} {reason}, the printer's own name and the driver's word, quoted. Truncated on a
    /// long reason, never displaced.
    /// </remarks>
    public static readonly ResourceKey Failed = ResourceKey.For("invoice.outcome.failed");
}
