/*
 * Label and text pair for one field of a purchase sheet.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.PurchaseDocuments;

public sealed record PurchaseSheetField(string Label, string Value);
