using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The rule by which what a supplier owes the shop is set off against what the shop owes
/// the supplier, pure.
/// </summary>
/// <remarks>
/// <para>
/// Some people are both a shop's supplier and its customer. When the shop owes that
/// supplier and the supplier owes the shop at the same time, the two amounts are set off
/// against each other, so the shop does not pay out money it is itself owed.
/// </para>
/// </remarks>
public static class SupplierCredit
{
   /// <summary>
   /// What the shop still owes the supplier after credit is accounted for.
   /// </summary>
   /// <param name="billsOutstanding">All of the bills' unpaid value.</param>
   /// <param name="shopOwes">
   /// The amount set off against the bills: what the supplier, as a customer, owes the shop.
   /// </param>
   /// <returns>
   /// The bills' outstanding less <paramref name="shopOwes"/>; zero where that amount
   /// covers the bills.
   /// </returns>
   public static Money Covering(Money billsOutstanding, Money shopOwes) =>
      billsOutstanding > shopOwes ? billsOutstanding - shopOwes : Money.Zero(billsOutstanding.Currency);
}
