using TalroVia.Application.Finance;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The <b>one</b> mapping from a <see cref="SourceType"/> to the statement's localised source
/// label, so every source type carries the same name everywhere.
/// </summary>
public static class StatementSources
{
  /// <summary>The resource key for a source type. An unmapped type falls back to the generic label.</summary>
  public static ResourceKey KeyFor(int sourceType)
    => (SourceType) sourceType switch
    {
      SourceType.Sale => StatementStringKeys.SourceSale,
      SourceType.SaleReturn => StatementStringKeys.SourceSaleReturn,
      SourceType.CustomerPayment => StatementStringKeys.SourceCustomerPayment,
      SourceType.CustomerRefund => StatementStringKeys.SourceCustomerRefund,
      SourceType.SupplierPayment => StatementStringKeys.SourceSupplierPayment,
      SourceType.PurchaseBill => StatementStringKeys.SourcePurchaseBill,
      SourceType.PurchaseReturn => StatementStringKeys.SourcePurchaseReturn,
      SourceType.Expense => StatementStringKeys.SourceExpense,
      SourceType.StockAdjustment => StatementStringKeys.SourceStockAdjustment,
      SourceType.ReturnVoid => StatementStringKeys.SourceReturnVoid,
      SourceType.OwnerCapital => StatementStringKeys.SourceOwnerCapital,
      SourceType.OwnerDrawings => StatementStringKeys.SourceOwnerDrawings,
      // The staff & cash book's sources, named in the menu's own terms.
      SourceType.Payslip => StaffMoneyStringKeys.SourcePayslip,
      SourceType.PayslipVoid => StaffMoneyStringKeys.SourcePayslipVoid,
      SourceType.StaffPayment => StaffMoneyStringKeys.SourcePayment,
      SourceType.StaffAdvanceGiven => StaffMoneyStringKeys.SourceAdvance,
      SourceType.StaffLoanGiven => StaffMoneyStringKeys.SourceLoan,
      SourceType.StaffLoanRepaid => StaffMoneyStringKeys.SourceLoanRepaid,
      SourceType.WriteOff => StaffMoneyStringKeys.SourceWrittenOff,
      SourceType.Opening => StaffMoneyStringKeys.SourceOpening,
      _ => StatementStringKeys.SourceOther,
    };
}
