/*
 * Names the three money statement tabs, numbered from one, under the MoneyReports feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.MoneyReports)]
public enum MoneyStatementsTab { ProfitAndLoss = 1, CashFlow = 2, BalanceSheet = 3 }
