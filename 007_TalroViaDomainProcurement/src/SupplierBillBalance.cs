namespace TalroVia.Domain.Procurement;

/// <summary>
/// What is still owed on one supplier bill, as the supplier-side sweep sees it.
/// </summary>
/// <remarks>
/// <para>
/// What is owed is derived as the total less what has already been paid, never stored.
/// </para>
/// <para>
/// One record holds the projected columns rather than a class per shape of bill.
/// </para>
/// </remarks>
public readonly record struct BillBalance(
    Guid BillUid,
    Guid SupplierUid,
    string DocumentNumber,
    // the supplier's own invoice number, where the supplier keeps one.
    string? SupplierBillNumber,
    TalroVia.Core.Monetary.Money Total,
    TalroVia.Core.Monetary.Money Paid,
    DateOnly BusinessDay,
    DateTimeOffset? DueAtUtc,
    // goods the supplier has taken back; the column is nullable and left outside the
    // outstanding calculation because that calculation did not originally know about returns.
    TalroVia.Core.Monetary.Money? Returned = null)
{
   /// <summary>
   /// Paid against the bill after undoing what was paid for goods later taken back.
   /// </summary>
   /// <remarks>
   /// <para>
   /// The returned amount is taken off what was paid only where what was paid covers it,
   /// so the result never goes below zero.
   /// </para>
   /// </remarks>
   public TalroVia.Core.Monetary.Money PaidByPayments => Returned is { } returned && Paid >= returned
         ? Paid - returned
         : Paid;

   /// <summary>How much of the bill remains owed; never negative.</summary>
   /// <remarks>
   /// A bill paid at or beyond its total owes nothing; an overpayment is not carried as a
   /// negative balance.
   /// </remarks>
   public TalroVia.Core.Monetary.Money Outstanding =>
      Paid >= Total ? TalroVia.Core.Monetary.Money.Zero(Total.Currency) : Total - Paid;

   /// <summary>True while anything is still owed on the bill.</summary>
   public bool IsOpen => Outstanding.ScaledUnits > 0L;

   /// <summary>How many whole days the outstanding amount is past its due date; zero if not yet due.</summary>
   public int DaysOverdue(DateTimeOffset asOfUtc) =>
      DueAtUtc is { } due && asOfUtc > due ? (int)(asOfUtc - due).TotalDays : 0;
}

/// <summary>
/// How much of one supplier payment was applied to one bill.
/// </summary>
/// <remarks>
/// A payment that pays several bills carries one of these per bill.
/// </remarks>
public readonly record struct PaymentAllocation(Guid BillUid, TalroVia.Core.Monetary.Money Amount);
