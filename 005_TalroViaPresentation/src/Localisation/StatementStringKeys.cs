/*
 * Holds the resource keys the income statement uses for its totals, for each entry's source label
 * and for account names. Each key is a static read-only field built once by ResourceKey.For from a
 * dotted id. StatementSources.KeyFor returns the Source keys here for the sales, purchase,
 * payment, expense, stock, void and owner source types, and SourceOther for any value none of its
 * cases match. The staff source types take their keys from StaffMoneyStringKeys instead. The ids
 * are exact strings in two styles: source ids join words with hyphens, while statement and account
 * ids use underscores.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;
/// <summary>
/// The Income Statement's headings and the source / account names it prints.
/// </summary>
public static class StatementStringKeys
{
	/// <summary>
	/// NetRevenue, GrossProfit and NetProfit are the statement's totals; CurrentPeriodProfit has
	/// its own id under finance.statement and is a separate key from NetProfit.
	/// </summary>
	public static readonly ResourceKey NetRevenue = ResourceKey.For("finance.statement.net_revenue");
	public static readonly ResourceKey GrossProfit = ResourceKey.For("finance.statement.gross_profit");
	public static readonly ResourceKey NetProfit = ResourceKey.For("finance.statement.net_profit");
	public static readonly ResourceKey CurrentPeriodProfit = ResourceKey.For("finance.statement.current_period_profit");
	/// <summary>
	/// Each Source key is reached through StatementSources.KeyFor, which casts the stored source
	/// number to SourceType, so a number with no case there never reaches these keys and gets
	/// SourceOther instead.
	/// </summary>
	public static readonly ResourceKey SourceSale = ResourceKey.For("finance.source.sale");
	public static readonly ResourceKey SourceSaleReturn = ResourceKey.For("finance.source.sale-return");
	public static readonly ResourceKey SourceReturnVoid = ResourceKey.For("finance.source.return-void");
	public static readonly ResourceKey SourceOwnerCapital = ResourceKey.For("finance.source.owner-capital");
	public static readonly ResourceKey SourceOwnerDrawings = ResourceKey.For("finance.source.owner-drawings");
	public static readonly ResourceKey SourceCustomerPayment = ResourceKey.For("finance.source.customer-payment");
	public static readonly ResourceKey SourceCustomerRefund = ResourceKey.For("finance.source.customer-refund");
	public static readonly ResourceKey SourceSupplierPayment = ResourceKey.For("finance.source.supplier-payment");
	public static readonly ResourceKey SourcePurchaseBill = ResourceKey.For("finance.source.purchase-bill");
	public static readonly ResourceKey SourcePurchaseReturn = ResourceKey.For("finance.source.purchase-return");
	public static readonly ResourceKey SourceExpense = ResourceKey.For("finance.source.expense");
	public static readonly ResourceKey SourceStockAdjustment = ResourceKey.For("finance.source.stock-adjustment");
	/// <summary>
	/// SourceOther is the fallback label: KeyFor returns it for every source number outside its
	/// listed SourceType cases, so a new source type shows this generic name until KeyFor gains a
	/// case for it.
	/// </summary>
	public static readonly ResourceKey SourceOther = ResourceKey.For("finance.source.other");
	/// <summary>
	/// Account names start here; StatementSources returns none of them, because it maps only source
	/// types.
	/// </summary>
	public static readonly ResourceKey AccountCash = ResourceKey.For("finance.account.cash");
	public static readonly ResourceKey AccountBank = ResourceKey.For("finance.account.bank");
	public static readonly ResourceKey AccountWallet = ResourceKey.For("finance.account.wallet");
	public static readonly ResourceKey AccountCardSettlement = ResourceKey.For("finance.account.card_settlement");
	/// <summary>
	/// Some field names shorten their ids, as AccountReceivable for accounts_receivable,
	/// AccountPayable for accounts_payable and AccountGiftCard for gift_card_liability, so search
	/// by the id when tracing a printed name.
	/// </summary>
	public static readonly ResourceKey AccountReceivable = ResourceKey.For("finance.account.accounts_receivable");
	public static readonly ResourceKey AccountInventory = ResourceKey.For("finance.account.inventory");
	public static readonly ResourceKey AccountSupplierAdvances = ResourceKey.For("finance.account.supplier_advances");
	public static readonly ResourceKey AccountPayable = ResourceKey.For("finance.account.accounts_payable");
	public static readonly ResourceKey AccountCustomerAdvances = ResourceKey.For("finance.account.customer_advances");
	public static readonly ResourceKey AccountGiftCard = ResourceKey.For("finance.account.gift_card_liability");
	public static readonly ResourceKey AccountTaxPayable = ResourceKey.For("finance.account.tax_payable");
	public static readonly ResourceKey AccountOwnerCapital = ResourceKey.For("finance.account.owner_capital");
	public static readonly ResourceKey AccountOwnerDrawings = ResourceKey.For("finance.account.owner_drawings");
	public static readonly ResourceKey AccountRetainedEarnings = ResourceKey.For("finance.account.retained_earnings");
	public static readonly ResourceKey AccountSalesRevenue = ResourceKey.For("finance.account.sales_revenue");
	public static readonly ResourceKey AccountSalesReturns = ResourceKey.For("finance.account.sales_returns");
	public static readonly ResourceKey AccountDiscountsGiven = ResourceKey.For("finance.account.discounts_given");
	public static readonly ResourceKey AccountOtherIncome = ResourceKey.For("finance.account.other_income");
	public static readonly ResourceKey AccountCashRounding = ResourceKey.For("finance.account.cash_rounding");
	public static readonly ResourceKey AccountDocumentRounding = ResourceKey.For("finance.account.document_rounding");
	public static readonly ResourceKey AccountOperatingExpense = ResourceKey.For("finance.account.operating_expense");
	public static readonly ResourceKey AccountCostOfGoodsSold = ResourceKey.For("finance.account.cost_of_goods_sold");
	public static readonly ResourceKey AccountStockWriteOffs = ResourceKey.For("finance.account.stock_write_offs");
	public static readonly ResourceKey AccountPurchasePriceVariance = ResourceKey.For("finance.account.purchase_price_variance");
	public static readonly ResourceKey AccountBadDebts = ResourceKey.For("finance.account.bad_debts");
	public static readonly ResourceKey AccountBankCharges = ResourceKey.For("finance.account.bank_charges");
	/// <summary>
	/// The staff accounts StaffAdvances, StaffLoans, OwedToStaff and SalariesAndWages are named
	/// here, while the source labels for the staff entries come from StaffMoneyStringKeys.
	/// </summary>
	public static readonly ResourceKey AccountStaffAdvances = ResourceKey.For("finance.account.staff_advances");
	public static readonly ResourceKey AccountStaffLoans = ResourceKey.For("finance.account.staff_loans");
	public static readonly ResourceKey AccountOwedToStaff = ResourceKey.For("finance.account.owed_to_staff");
	public static readonly ResourceKey AccountSalariesAndWages = ResourceKey.For("finance.account.salaries_and_wages");
	public static readonly ResourceKey AccountTradeInClearing = ResourceKey.For("finance.account.trade_in_clearing");
	public static readonly ResourceKey AccountSalesCommission = ResourceKey.For("finance.account.sales_commission");
}
