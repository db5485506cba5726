using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// The three statements and the trial balance, composed from account balances.
/// </summary>
/// <remarks>
/// <para>
/// These are presentations of the ledger, not independent bookkeeping: every
/// figure here is the balance of one or more accounts, so the statements tie to
/// the ledger and to each other by construction. The profit and loss statement
/// closes to the sheet's equity through retained earnings; the cash flow closes to
/// the movement of the cash accounts.
/// </para>
/// <para>
/// All pure. The operations above this gate and then read the account
/// balances and movements these compose from.
/// </para>
/// </remarks>
[EditionFeature(Feature.ReportsTier1)]
public static class FinancialStatements
{
    /// <summary>
    /// Every staff pay source type is grouped under this key, so the cash flow shows all pay as one
    /// line under that type's label.
    /// </summary>
    private const int StaffPayCause = 25;
    /* ---------------------------------------------------------- trial balance */

    /// <summary>Compose the trial balance from per account movements.</summary>
    public static TrialBalance TrialBalanceOf(AccountRollup rollup, DateOnly asAt, Currency currency)
    {
        // The rollup is the only input that can be null; the date and currency are value
        // parameters.
        ArgumentNullException.ThrowIfNull(rollup);
        var lines = new List<StatementLine>();
        foreach (CodeMovement m in rollup.Movements)
        {
            // Every movement becomes a line, zero nets included. An account missing from the chart
            // still appears, under a key built from its code rather than being dropped.
            lines.Add(new StatementLine(
                m.AccountCode,
                ChartOfAccounts.Find(m.AccountCode)?.LabelKey ?? UnknownKey(m.AccountCode),
                Money.FromScaledUnits(m.Net, currency)));
        }

        // The totals are the sums of the lines' debit and credit balances, so the Totals row adds up
        // the rows shown; they agree exactly when the gross movements do.
        return new TrialBalance(asAt, lines,
            Money.FromScaledUnits(rollup.Movements.Sum(m => Math.Max(m.Net, 0)), currency),
            Money.FromScaledUnits(rollup.Movements.Sum(m => Math.Max(-m.Net, 0)), currency),
            rollup.UnclassifiedCodes());
    }

    /* ----------------------------------------------------- profit and loss */

    /// <summary>Compose the profit and loss for one range.</summary>
    /// <param name="rollup">Movements of the period from the range start.</param>
    /// <param name="range">The period.</param>
    /// <param name="currency">The report currency.</param>
    /// <param name="maySeeCost">
    /// Whether the caller holds profit visibility. Cost of sales, gross profit and
    /// the cost account lines are withheld when not, and a withheld statement is
    /// never presented as a net profit.
    /// </param>
    public static ProfitAndLoss ProfitAndLossOf(AccountRollup rollup, ReportRange range, Currency currency, bool maySeeCost)
    {
        ArgumentNullException.ThrowIfNull(rollup);

        Money revenueGross = rollup.TotalOf(StatementSection.SalesRevenue, currency);
        Money revenueReturns = rollup.TotalOf(StatementSection.SalesReturns, currency);
        Money revenueDiscounts = rollup.TotalOf(StatementSection.DiscountsGiven, currency);
        // The three revenue sections are added as they stand. Returns and discounts therefore
        // reduce net revenue only if their totals arrive negative.
        Money revenueNet = revenueGross + revenueReturns + revenueDiscounts;

        // The cost of sales total is read whatever the visibility. It only reaches the output when
        // the caller may see cost.
        Money costOfSales = rollup.TotalOf(StatementSection.CostOfGoodsSold, currency);
        Money otherIncome = rollup.TotalOf(StatementSection.OtherIncome, currency);
        // Without profit visibility, this total leaves out the accounts that hold unit cost and
        // the whole timing section. Such a total is incomplete, so it is not used for profit
        // below.
        Money totalCogs = CostOf(rollup, StatementSection.OperatingExpenses, currency, maySeeCost)
            + (maySeeCost ? rollup.TotalOf(StatementSection.OtherOperating, currency) : Money.Zero(currency))
            + CostOf(rollup, StatementSection.StockWriteOffs, currency, maySeeCost);

        // A withheld statement gets no net profit at all, rather than a figure computed from the
        // reduced cost total.
        Money? netProfit = maySeeCost ? revenueNet - costOfSales + otherIncome - totalCogs : null;

        // --- presentation, under the exact figures ---
        var lines = new List<StatementLine>();
        AddIfAny(lines, 4000, revenueGross, currency);
        AddIfAny(lines, 4100, revenueReturns, currency);
        AddIfAny(lines, 4200, revenueDiscounts, currency);
        // Net revenue is shown to every caller. Only cost and the figures derived from it are
        // withheld.
        lines.Add(Subtotal("finance.statement.net_revenue", revenueNet));
        if (maySeeCost)
        {
            AddIfAny(lines, 5100, costOfSales, currency);
            // Gross profit is shown only here and only with cost, so it cannot be worked back from
            // visible lines.
            lines.Add(Subtotal("finance.statement.gross_profit", revenueNet - costOfSales));
        }

        AddSection(lines, rollup, StatementSection.OtherIncome, currency);
        // The cost sections are listed with the same filter as their total above, so the visible
        // lines add up to the reported cost total.
        AddCostSection(lines, rollup, StatementSection.OperatingExpenses, currency, maySeeCost);
        if (maySeeCost)
        {
            AddSection(lines, rollup, StatementSection.OtherOperating, currency);
        }

        AddCostSection(lines, rollup, StatementSection.StockWriteOffs, currency, maySeeCost);
        // The net profit subtotal follows the visibility rule through the nullable value, which is
        // null exactly when cost is withheld.
        if (netProfit.HasValue)
        {
            lines.Add(Subtotal("finance.statement.net_profit", netProfit.Value));
        }

        // The final flag marks the statement as withheld. Cost of sales and gross profit are null
        // in that case, and the cost-of-goods total is the reduced one.
        return new ProfitAndLoss(range, lines,
            revenueGross,
            revenueNet,
            maySeeCost ? costOfSales : null,
            maySeeCost ? revenueNet - costOfSales : null,
            otherIncome,
            totalCogs,
            netProfit,
            !maySeeCost);
    }

    /* --------------------------------------------------------- balance sheet */

    /// <summary>
    /// Compose the balance sheet as at a date. Profit of earlier years is carried
    /// in retained earnings; the current year's profit is shown on its own line.
    /// </summary>
    public static BalanceSheet BalanceSheetOf(AccountRollup rollup, DateOnly asAt, AccountRollup yearToDate, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(rollup);
        ArgumentNullException.ThrowIfNull(yearToDate);

        var assets = new List<StatementLine>();
        var liabilities = new List<StatementLine>();
        var equity = new List<StatementLine>();

        // Asset sections are listed in this fixed order, so the sheet's layout does not depend on
        // the chart's order of sections.
        foreach (StatementSection section in new[]
        {
            StatementSection.CashAndBank,
            StatementSection.Receivables,
            StatementSection.Inventory,
            StatementSection.OtherAssets,
        })
        {
            AddSection(assets, rollup, section, currency);
        }

        foreach (StatementSection section in new[]
        {
            StatementSection.Payables,
            StatementSection.CustomerAdvances,
            StatementSection.TaxPayable,
            StatementSection.OtherLiabilities,
        })
        {
            AddSection(liabilities, rollup, section, currency);
        }

        AddSection(equity, rollup, StatementSection.Equity, currency);

        // --- current year closure so the sheet ties to the ledger ---
        //
        // Profit to date less this year's profit is what earlier years carried
        // forward into retained earnings; this year's profit is shown separately.
        Money profitToDate = rollup.TotalOf(AccountType.Revenue, currency) - rollup.TotalOf(AccountType.Expense, currency);
        Money currentProfit = yearToDate.TotalOf(AccountType.Revenue, currency) - yearToDate.TotalOf(AccountType.Expense, currency);
        // Profit to date less this year's profit is what earlier years left behind. For example,
        // 1,000 to date and 300 this year give 700 carried forward and 300 shown as current
        // profit.
        Money carriedForward = profitToDate - currentProfit;

        // A zero figure adds no line, so a first-year sheet shows no retained earnings line.
        if (!carriedForward.IsZero)
        {
            equity.Add(new StatementLine(3200, "finance.account.retained_earnings", carriedForward));
        }

        if (!currentProfit.IsZero)
        {
            // Code 0 marks a computed line that has no ledger account behind it.
            equity.Add(new StatementLine(0, "finance.statement.current_period_profit", currentProfit));
        }

        Money totalAssets = Sum(assets, currency);
        Money totalLiabilities = Sum(liabilities, currency);
        // Equity includes the two profit lines above, so the sheet can balance against assets less
        // liabilities.
        Money totalEquity = Sum(equity, currency);

        return new BalanceSheet(asAt, assets, liabilities, equity, totalAssets, totalLiabilities, totalEquity);
    }

    /* -------------------------------------------------------- cash flow */

    /// <summary>
    /// Compose the cash flow from movements by source grouped by function.
    /// </summary>
    public static CashFlow CashFlowOf(
        IReadOnlyList<CashMovementBySource> movements,
        ReportRange range,
        Money openingCash,
        Money closingCash,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(movements);

        var operating = new List<StatementLine>();
        var investing = new List<StatementLine>();
        var financing = new List<StatementLine>();
        Money net = Money.Zero(currency);

        // Ordering by key gives the same line order on every run, whatever order the movements
        // arrive in.
        foreach (IGrouping<int, CashMovementBySource> g in movements.GroupBy(m => IsStaffPay(m.SourceType) ? StaffPayCause : m.SourceType).OrderBy(g => g.Key))
        {
            long inFlow = 0, outFlow = 0;
            foreach (CashMovementBySource m in g)
            {
                inFlow += m.In;
                outFlow += m.Out;
            }

            // The merged group is rebuilt as one movement, so its net uses the same rule as a
            // single source.
            var merged = new CashMovementBySource(g.Key, inFlow, outFlow);
            Money groupNet = Money.FromScaledUnits(merged.Net, currency);
            // Every group counts toward the net before the zero check, so skipping a zero line
            // never changes the total.
            net = net + groupNet;
            if (groupNet.IsZero)
            {
                continue;
            }

            // The label key is built from the source type. Under grouping, all staff pay uses the
            // key of type 25.
            var line = new StatementLine(0, CashFlowKey(merged.SourceType), groupNet);
            switch (SectionFor(merged.SourceType))
            {
                case CashFlowSection.Investing: investing.Add(line); break;
                case CashFlowSection.Financing: financing.Add(line); break;
                default: operating.Add(line); break;
            }
        }

        return new CashFlow(range, operating, investing, financing, openingCash, net, closingCash)
        {
            TiesToAccounts = openingCash + net == closingCash,
        };
    }

    private enum CashFlowSection { Operating = 1, Investing, Financing, }

    private static CashFlowSection SectionFor(int sourceType) => sourceType switch
    {
        22 => CashFlowSection.Financing,
        _ => CashFlowSection.Operating,
    };

    private static bool IsStaffPay(int sourceType)
        => sourceType is 25 or 26 or 27 or 94 or 97;

    private static string CashFlowKey(int sourceType) => FormattableString.Invariant($"finance.cashflow.source.{sourceType}");

    /* ----------------------------------------------------------- helpers */

    private static void AddSection(List<StatementLine> lines, AccountRollup rollup, StatementSection section, Currency currency)
    {
        // Lines follow the chart's own order, and accounts with a zero balance are left out.
        foreach (LedgerAccount account in ChartOfAccounts.All)
        {
            if (account.Section == section)
            {
                AddIfAny(lines, account.Code, rollup.BalanceOf(account.Code, currency), currency);
            }
        }
    }

    /// <summary>
    /// The filter is applied per account, so hidden cost codes are excluded without dropping the
    /// rest of the section.
    /// </summary>
    private static Money CostOf(AccountRollup rollup, StatementSection section, Currency currency, bool includeCostData = true)
    {
        Money total = Money.Zero(currency);
        foreach (LedgerAccount account in ChartOfAccounts.All)
        {
            if (account.Section == section && (includeCostData || !IsCostData(account)))
            {
                total += CostOf(rollup, account, currency);
            }
        }
        return total;
    }

    private static bool IsCostData(LedgerAccount account)
        => IsCostCode(account.Code);

    /// <summary>
    /// True for the three account codes holding product unit cost: 5200, 5600 and 5700.
    /// </summary>
    public static bool IsCostCode(int code) => code switch
    {
        5200 or
        5600 or
        5700 => true,
        _ => false,
    };

    private static Money CostOf(AccountRollup rollup, LedgerAccount account, Currency currency)
    {
        // A revenue account within a cost section reduces the cost total.
        Money balance = rollup.BalanceOf(account.Code, currency);
        // For example, a revenue account with a balance of 50 in a cost section contributes -50 to
        // the cost total.
        return account.Type == AccountType.Revenue ? -balance : balance;
    }

    private static void AddCostSection(
        List<StatementLine> lines,
        AccountRollup rollup,
        StatementSection section,
        Currency currency,
        bool includeCostData = true)
    {
        foreach (LedgerAccount account in ChartOfAccounts.All)
        {
            if (account.Section == section && (includeCostData || !IsCostData(account)))
            {
                AddIfAny(lines, account.Code, CostOf(rollup, account, currency), currency);
            }
        }
    }

    private static void AddIfAny(List<StatementLine> lines, int code, Money amount, Currency currency)
    {
        if (amount.IsZero)
        {
            return;
        }

        // An amount for a code missing from the chart still appears, under an unclassified key.
        lines.Add(new StatementLine(code, ChartOfAccounts.Find(code)?.LabelKey ?? UnknownKey(code), amount));
    }

    private static StatementLine Subtotal(string labelKey, Money amount)
        => new(0, labelKey, amount, IsSubtotal: true);

    private static Money Sum(IReadOnlyList<StatementLine> lines, Currency currency)
    {
        Money total = Money.Zero(currency);
        foreach (StatementLine line in lines)
        {
            // Subtotals are skipped so they are never counted twice alongside the lines they
            // summarise.
            if (!line.IsSubtotal)
            {
                total += line.Amount;
            }
        }

        return total;
    }

    private static string UnknownKey(int code) => FormattableString.Invariant($"finance.account.unclassified.{code}");
}
