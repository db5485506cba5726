/*
 * Immutable records describe an invoice page as a size plus a list of placed marks, with a
 * bar-pattern mark and a logo mark, each tagged with the invoice-print edition feature.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Invoice;

[EditionFeature(Feature.InvoicePrint)]
public sealed record InvoicePage(double Width, double Height, IReadOnlyList<InvoiceMark> Marks);

/// <summary>
/// Modules holds one flag per module of width Module, so the mark spans Modules.Count times Module,
/// e.g. 10 flags at 0.5 span 5.
/// </summary>
[EditionFeature(Feature.InvoicePrint)]
public sealed record InvoiceBarsMark(double X, double Y, double Module, double Height, IReadOnlyList<bool> Modules) : InvoiceMark;

[EditionFeature(Feature.InvoicePrint)]
public sealed record InvoiceLogoMark(double X, double Y, double Width, double Height, InvoiceLogo Logo) : InvoiceMark;
