/*
 * Documents for an unpaid bill: receipt or invoice.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.UnpaidBills)]
public enum UnpaidBillDocument
{
    Receipt = 1,
    Invoice = 2,
}
