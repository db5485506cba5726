namespace TalroVia.Application.Printing;

/// <summary>
/// Which tax regime a fiscal document is in - the pending invoice designator and the ID registration type in new-format invoice
/// data, and the receipt photograph plus the pending-registration blocks on a printed receipt, which the afternoon pairing pass
/// replaces with an FBR code sealing the FBR's own invoice number once the branch registration number comes back. None, the
/// default, migrates a database whose business locations predate a regime setting, so no mode arrives from a migration.
/// <para>
/// The raw byte is what a location's setting carries and what the data contract maps: <c>None</c> writes the historical eighteen
/// fields and draws a code no authority verifies; <c>FbrDigitalInvoicing</c> keeps that data and puts the FBR's own verification
/// at <c>https://iris.fbr.gov.pk</c> in codes and receipts; <c>FbrPointOfSale</c> also fills the eight pharmacy fields with
/// placeholders where a transaction carries none; <c>FbrPending</c> marks invoices awaiting the morning batch, overwritten by
/// the next synchronisation from the database once they are registered.
/// </para>
/// </summary>
public enum TaxRegimeState
{
    /// <summary>
    /// The value a database whose locations predate a regime setting carries, so no regime arrives
    /// from migration.
    /// </summary>
    None = 0,

    /// <summary>
    /// FBR digital invoicing.
    /// </summary>
    FbrDigitalInvoicing = 2,

    /// <summary>
    /// FBR point of sale; fills the pharmacy fields with placeholders where a transaction has none.
    /// </summary>
    FbrPointOfSale = 3,

    /// <summary>
    /// Invoices awaiting registration, overwritten by the next synchronisation once they are
    /// registered.
    /// </summary>
    FbrPending = 4,
}
