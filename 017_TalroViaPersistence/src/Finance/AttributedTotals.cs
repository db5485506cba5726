/*
 * Carries debit and credit totals and an optional seconds value, and derives an overflow-checked
 * net.
 */
namespace TalroVia.Persistence.Finance;

internal readonly record struct AttributedTotals(long DebitE4, long CreditE4, long? LastSeconds)
{
	internal long NetE4 => checked(DebitE4 - CreditE4);
}
