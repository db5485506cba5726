using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Invoice;

/// <summary>
/// Base of the marks an invoice-enabled edition carries onto the printed
/// receipt and its downloadable document.
/// </summary>
[EditionFeature(Feature.InvoicePortal)]
public abstract record InvoiceMark;
