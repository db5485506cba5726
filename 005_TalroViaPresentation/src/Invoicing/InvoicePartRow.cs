using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Invoicing;

/// <summary>
/// One display row of an A4 invoice's goods / service-parts table:
/// the running number, the part name and its summary.
/// </summary>
[EditionFeature(Feature.Invoicing)]
public sealed record InvoicePartRow(string Number, string Name, string Summary);
