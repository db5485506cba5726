/*
 * Outcomes of printing an unpaid bill, including not printed yet.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.UnpaidBills)]
public enum UnpaidBillPrintOutcome
{
    Printed = 1,
    NoPrinter = 2,
    Failed = 3,
    NotPrintedYet = 4,
}
