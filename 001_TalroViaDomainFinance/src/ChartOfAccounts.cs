namespace TalroVia.Domain.Finance;

/// <summary>
/// The finance chart of accounts — transcribed off the documents and test-held.
/// </summary>
/// <remarks>
/// <para>
/// The codes, kinds, normal sides and statement sections below are the documents' word for word;
/// nothing here is chosen, and a label key here could not be missing without a test in the
/// localization suite breaking. Keep it that way: the chart is where every statement figure is
/// filed, so an account that drifted from the documents would file the whole period wrong.
/// </para>
/// <para>
/// Nothing in this file belongs to a database — the <c>accounts</c> table is reference
/// vocabulary — so it is part of the domain guarantee, not of the
/// infrastructure one.
/// </para>
/// </remarks>
public static class ChartOfAccounts
{
    /// <summary>The label-key prefix every account here shares ("finance.account.cash", …).</summary>
    private const string Prefix = "finance.account.";

    /// <summary>Every account on the chart, in the order the documents list them.</summary>
    private static readonly LedgerAccount[] AllAccounts =
    [
        Asset(1000, StatementSection.CashAndBank, "cash", true),
        Asset(1100, StatementSection.CashAndBank, "bank", true),
        Asset(1150, StatementSection.CashAndBank, "wallet", true),
        Asset(1120, StatementSection.CashAndBank, "card_settlement", true),
        Asset(AccountsReceivable, StatementSection.Receivables, "accounts_receivable", true),
        Asset(1300, StatementSection.Inventory, "inventory", true),
        Asset(SupplierAdvances, StatementSection.OtherAssets, "supplier_advances", false),
        Asset(CashMovementSuspense, StatementSection.OtherAssets, "cash_suspense", true),
        Asset(TradeInClearing, StatementSection.OtherAssets, "trade_in_clearing", true),
        Asset(1600, StatementSection.OtherAssets, "staff_advances", true),
        Asset(1610, StatementSection.OtherAssets, "staff_loans", true),
        Liability(2000, StatementSection.Payables, "accounts_payable", true),
        Liability(CustomerAdvances, StatementSection.CustomerAdvances, "customer_advances", true),
        Liability(GiftCardLiability, StatementSection.CustomerAdvances, "gift_card_liability", true),
        Liability(2200, StatementSection.TaxPayable, "tax_payable", true),
        Liability(2400, StatementSection.OtherLiabilities, "owed_to_staff", true),
        Equity(OwnerCapital, "owner_capital", true),
        Equity(OwnerDrawings, "owner_drawings", true),
        Equity(RetainedEarnings, "retained_earnings", false),
        Income(4000, StatementSection.SalesRevenue, "sales_revenue", true),
        Income(4100, StatementSection.SalesReturns, "sales_returns", true),
        Income(4200, StatementSection.DiscountsGiven, "discounts_given", true),
        Income(OtherIncome, StatementSection.OtherIncome, "other_income", true),
        Income(4900, StatementSection.OtherOperating, "cash_rounding", true),
        Income(4910, StatementSection.OtherOperating, "document_rounding", true),
        Expense(5000, StatementSection.OperatingExpenses, "operating_expense", true),
        Expense(5100, StatementSection.CostOfGoodsSold, "cost_of_goods_sold", true),
        Expense(StockWriteOffs, StatementSection.StockWriteOffs, "stock_write_offs", true),
        Expense(5200, StatementSection.OtherOperating, "purchase_price_variance", true),
        Expense(BadDebts, StatementSection.OperatingExpenses, "bad_debts", true),
        Expense(BankCharges, StatementSection.OtherOperating, "bank_charges", true),
        Expense(5600, StatementSection.OperatingExpenses, "salaries_and_wages", true),
        Expense(5700, StatementSection.OperatingExpenses, "sales_commission", true),
    ];

    /// <summary>The accounts keyed by their code.</summary>
    private static readonly Dictionary<int, LedgerAccount> ByCode = AllAccounts.ToDictionary(account => account.Code);

    // ---- named account codes the domain has to look up by — a credit sale and the customer
    // balance that feeds the shortfall rule both name the receivable ---------------------------

    /// <summary>Trade receivables — the customer balance.</summary>
    public const int AccountsReceivable = 1200;

    /// <summary>Supplier advances held as an asset until an open purchase claims them.</summary>
    public const int SupplierAdvances = 1500;

    /// <summary>Cash movements that cannot be cash — the exchange-difference holding code.</summary>
    public const int CashMovementSuspense = 1900;

    /// <summary>The intake spine between stage 1 and Stage 4.</summary>
    public const int TradeInClearing = 1950;

    /// <summary>Customer deposits and exchange credit — old names "customer_advances" and "store_credit".</summary>
    public const int CustomerAdvances = 2100;

    /// <summary>A gift-card balance — the one liability the drawer never carries, so no separate float.</summary>
    public const int GiftCardLiability = 2300;

    /// <summary>The owner's direct capital movements.</summary>
    public const int OwnerCapital = 3000;

    /// <summary>The owner's drawings — how money legitimately leaves the business out of the drawer.</summary>
    public const int OwnerDrawings = 3100;

    /// <summary>Retained earnings — the close entry's target; no account posts here directly.</summary>
    public const int RetainedEarnings = 3200;

    /// <summary>Write-up income — bought low, sold high.</summary>
    public const int OtherIncome = 4500;

    /// <summary>Write-off expense, minus any liquidator recovery.</summary>
    public const int StockWriteOffs = 5300;

    /// <summary>Uncollectible receivables, defaulted loans.</summary>
    public const int BadDebts = 5400;

    /// <summary>Bank and merchant fees.</summary>
    public const int BankCharges = 5500;

    /// <summary>Every account, lowest code first — the order the statements and recon read in.</summary>
    public static IReadOnlyList<LedgerAccount> All { get; } = [.. AllAccounts.OrderBy(account => account.Code)];

    /// <summary>The account for a code, or nothing for a code this chart does not use.</summary>
    public static LedgerAccount? Find(int code) => ByCode.TryGetValue(code, out var account) ? account : null;

    /// <summary>Whether a code is a cash account — the drawer-facing set.</summary>
    public static bool IsCash(int code) => Find(code) is { Section: StatementSection.CashAndBank };

    /// <summary>
    /// Every asset grows on the debit side; only the section, key and writer flag vary. For
    /// example, Asset(1300, Inventory, "inventory", true) yields the key
    /// "finance.account.inventory" with a debit normal balance.
    /// </summary>
    private static LedgerAccount Asset(int code, StatementSection section, string key, bool writer) =>
        new(
            code,
            AccountType.Asset,
            NormalBalance.Debit,
            section,
            Prefix + key,
            writer);

    /// <summary>
    /// Liabilities grow on the credit side. The section still varies, so 2100 and 2300 can share
    /// CustomerAdvances while 2000 lands in Payables.
    /// </summary>
    private static LedgerAccount Liability(int code, StatementSection section, string key, bool writer) =>
        new(
            code,
            AccountType.Liability,
            NormalBalance.Credit,
            section,
            Prefix + key,
            writer);

    /// <summary>
    /// Equity takes no section argument: every equity account lands in StatementSection.Equity and
    /// is credit-normal. Retained earnings passes false for the writer flag, so no door command
    /// posts to it.
    /// </summary>
    private static LedgerAccount Equity(int code, string key, bool writer) =>
        new(
            code,
            AccountType.Equity,
            NormalBalance.Credit,
            StatementSection.Equity,
            Prefix + key,
            writer);

    /// <summary>
    /// Income is credit-normal even for returns and discounts given. Those accounts carry a debit
    /// balance against that side, and their own sections keep them apart from sales revenue on the
    /// statements.
    /// </summary>
    private static LedgerAccount Income(int code, StatementSection section, string key, bool writer) =>
        new(
            code,
            AccountType.Income,
            NormalBalance.Credit,
            section,
            Prefix + key,
            writer);

    /// <summary>
    /// Expenses are debit-normal. A code listed twice in AllAccounts would make the ToDictionary
    /// call behind ByCode throw when the type first loads, so every code on the chart must appear
    /// once.
    /// </summary>
    private static LedgerAccount Expense(int code, StatementSection section, string key, bool writer) =>
        new(
            code,
            AccountType.Expense,
            NormalBalance.Debit,
            section,
            Prefix + key,
            writer);
}
