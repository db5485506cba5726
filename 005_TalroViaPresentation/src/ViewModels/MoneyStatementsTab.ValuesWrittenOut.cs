/*
 * Three money statement tabs numbered from one; default zero matches none.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.MoneyStatements)]
public enum MoneyStatementsTab
{
    ProfitAndLoss = 1,
    CashFlow = 2,
    BalanceSheet = 3,
}
