using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Financial family (RPT-FIN-001, 005-009), assembled from <see cref="ReportFamily.Financial"/>. The profit-and-loss
/// statement, the expenses listing, every payment out, the bank and till summary, an account statement over a chosen
/// account, and what is owed to you.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class FinancialReports
{
    /// <summary>RPT-FIN-001 — Profit and Loss Statement.</summary>
    public static readonly ReportId ProfitAndLoss = ReportId.For("RPT-FIN-001");

    /// <summary>RPT-FIN-005 — Expenses Report.</summary>
    public static readonly ReportId Expenses = ReportId.For("RPT-FIN-005");

    /// <summary>RPT-FIN-006 — Payment out report.</summary>
    public static readonly ReportId EveryExpense = ReportId.For("RPT-FIN-006");

    /// <summary>RPT-FIN-007 — Account statement over a chosen account.</summary>
    public static readonly ReportId AccountStatement = ReportId.For("RPT-FIN-007");

    /// <summary>RPT-FIN-008 — Cash and bank report.</summary>
    public static readonly ReportId BankAndTill = ReportId.For("RPT-FIN-008");

    /// <summary>RPT-FIN-009 — What is owed to you.</summary>
    public static readonly ReportId MoneyOwed = ReportId.For("RPT-FIN-009");

    /// <summary>An account statement's one filter: the account.</summary>
    public static readonly ResourceKey Account = ResourceKey.For("reports.financial.subject.account");

    /// <summary>An account statement's empty choice, before one has been chosen.</summary>
    public static readonly ResourceKey ChooseAccount = ResourceKey.For("reports.financial.subject.choose-account");

    /// <summary>
    /// Assembles the family: the profit-and-loss statement, the expenses listing, every payment out, the bank-and-till
    /// summary, an account statement (its account read from <paramref name="accounts"/>, named through
    /// <paramref name="nameOf"/>), and what is owed to you. Column widths: 280/170/170 the statement,
    /// 240/110/150/90/130/150 the expenses row, 130/150/190/190/170/150 every expense row, 160/260/160/160/160
    /// the summary, 130/180/160/160/160 the account statement, 240/200/200 the outstanding.
    /// </summary>
    public static ReportFamilyDefinition Definition(
        Func<IReadOnlyList<ReportFilterOption>> accounts,
        Func<string, string> nameOf)
    {
        // Both delegates are kept and called later, when the account statement fills its chooser
        // and names the chosen account, so a null one is refused here instead of failing only when
        // that tab is opened.
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(nameOf);
        // The tabs are listed in the order shown: the profit-and-loss statement at 0 through what
        // is owed at 5. An initial tab of 6 is past the last of these six, and what the definition
        // does with that index is left to it.
        return new ReportFamilyDefinition(
            ReportFamily.Financial,
            [
                ReportTabDefinition.Report(ProfitAndLoss, new()
                {
                    ColumnWidths = Widths(280, 170, 170),
                }),
                ReportTabDefinition.Report(Expenses, new()
                {
                    ColumnWidths = Widths(240, 110, 150, 90, 130, 150),
                }),
                ReportTabDefinition.Report(EveryExpense, new()
                {
                    ColumnWidths = Widths(130, 150, 190, 190, 170, 150),
                }),
                ReportTabDefinition.Report(BankAndTill, new()
                {
                    ColumnWidths = Widths(160, 260, 160, 160, 160),
                }),
                ReportTabDefinition.Report(AccountStatement, new()
                {
                    Subject = new(Account, ChooseAccount) { Choices = accounts, NameOf = nameOf },
                    ColumnWidths = Widths(130, 180, 160, 160, 160),
                }),
                ReportTabDefinition.Report(MoneyOwed, new()
                {
                    ColumnWidths = Widths(240, 200, 200),
                })
            ],
            DefaultPeriod: ReportPreset.ThisWeek);
    }

    /// <summary>
    /// Turns the widths into a map keyed by column position, so 280, 170, 170 become {0: 280, 1:
    /// 170, 2: 170}. A tab with fewer widths than columns leaves the later columns unkeyed.
    /// </summary>
    private static Dictionary<int, double> Widths(params double[] widths) =>
        widths.Select((width, index) => (width, index)).ToDictionary(pair => pair.index, pair => pair.width);
}
