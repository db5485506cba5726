using TalroVia.Core.Editions;

using TalroVia.Application.Security;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Financial reports. The finance view and the finance export gate the family;
/// the profit view is additionally required by the three statements that disclose
/// it, so a role with finance but not profit sees every report except those.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class FinancialReportCatalog : IReportFamilyCatalog
{
    /// <summary>
    /// This is the drill-down target shared by the statements and the cash and bank reports, so it
    /// is held once and not re-parsed for each entry.
    /// </summary>
    private static readonly ReportId AccountStatement = ReportId.For("RPT-FIN-007");

    /// <summary>
    /// This must match the family on every definition below, because each entry repeats
    /// ReportFamily.Financial by hand.
    /// </summary>
    public ReportFamily Family => ReportFamily.Financial;

    /// <summary>
    /// Each read builds a new list. Every report here shares the finance view and export
    /// permissions. Only the profit and loss, the balance sheet and the trial balance add the
    /// profit view, so the cash flow stays visible without it. DrillTo names the report each one
    /// drills into: most point to the account statement, and the expense summary points to
    /// every-expense. Entries with a null DrillTo declare no drill. Money owed and
    /// payables carry no dimensions, so they take neither a branch nor a register. The cash report
    /// is the only one that takes a register as well as a branch.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Definitions =>
    [
        new(ReportId.For("RPT-FIN-001"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-001.name", "reports.port.rpt-fin-001.description",
            ReportDimensions.Branch, typeof(ViewProfitAndLossReportOperation),
            DrillTo: AccountStatement)
        { AlsoRequires = Permissions.ReportViewProfit },

        new(ReportId.For("RPT-FIN-002"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-002.name", "reports.port.rpt-fin-002.description",
            ReportDimensions.Branch, typeof(ViewBalanceSheetReportOperation),
            DrillTo: AccountStatement)
        { AlsoRequires = Permissions.ReportViewProfit },

        new(ReportId.For("RPT-FIN-003"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-003.name", "reports.port.rpt-fin-003.description",
            ReportDimensions.Branch, typeof(ViewCashFlowReportOperation),
            DrillTo: AccountStatement),

        new(ReportId.For("RPT-FIN-004"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-004.name", "reports.port.rpt-fin-004.description",
            ReportDimensions.Branch, typeof(ViewTrialBalanceReportOperation),
            DrillTo: AccountStatement)
        { AlsoRequires = Permissions.ReportViewProfit },

        new(ReportId.For("RPT-FIN-005"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.financial.name.expenses", "reports.port.rpt-fin-005.description",
            ReportDimensions.Branch, typeof(ViewExpenseSummaryReportOperation),
            DrillTo: ReportId.For("RPT-FIN-006")),

        new(ReportId.For("RPT-FIN-006"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.financial.name.every-expense", "reports.port.rpt-fin-006.description",
            ReportDimensions.Branch, typeof(ViewExpenseDetailReportOperation),
            DrillTo: null, DeclaresNoDrill: true),

        new(ReportId.For("RPT-FIN-007"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-007.name", "reports.port.rpt-fin-007.description",
            ReportDimensions.Branch, typeof(ViewAccountStatementReportOperation),
            DrillTo: null, DeclaresNoDrill: true),

        new(ReportId.For("RPT-FIN-008"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.financial.name.bank-and-till", "reports.port.rpt-fin-008.description",
            ReportDimensions.Branch, typeof(ViewMoneyPositionReportOperation),
            DrillTo: AccountStatement),

        new(ReportId.For("RPT-FIN-009"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.financial.name.money-owed", "reports.port.rpt-fin-009.description",
            ReportDimensions.None, typeof(ViewMoneyOwedReportOperation),
            DrillTo: null, DeclaresNoDrill: true),

        new(ReportId.For("RPT-FIN-010"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-010.name", "reports.port.rpt-fin-010.description",
            ReportDimensions.None, typeof(ViewPayablesReportOperation),
            DrillTo: null, DeclaresNoDrill: true),

        new(ReportId.For("RPT-FIN-011"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-011.name", "reports.port.rpt-fin-011.description",
            ReportDimensions.Branch | ReportDimensions.Register, typeof(ViewCashReportOperation),
            DrillTo: AccountStatement),

        new(ReportId.For("RPT-FIN-013"), ReportFamily.Financial,
            Permissions.ReportViewFinancial, Permissions.ReportExportFinancial,
            "reports.port.rpt-fin-013.name", "reports.port.rpt-fin-013.description",
            ReportDimensions.Branch, typeof(ViewChequeRegisterOperation),
            DrillTo: null, DeclaresNoDrill: true),
    ];
}
