using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>
/// The held payment method seeded for trading stock in against a purchase.
/// </summary>
public static class TradeInTender
{
	/// <summary>
	/// The stable code the trade-in method is stored under.
	/// </summary>
	public const string Code = "trade_in";

	/// <summary>
	/// The GL account the seed books trade-ins against.
	/// </summary>
	public const int AccountCode = 1950;

	/// <summary>
	/// The behaviour class the trade-in method is seeded with.
	/// </summary>
	public const PaymentBehaviourClass Class = PaymentBehaviourClass.Standard;

	/// <summary>
	/// Whether <paramref name="methodUid"/> is the trade-in method.
	/// </summary>
	public static bool Is(Guid methodUid)
	{
		// Compares against the fixed identity, not Code, so a method stored under the trade-in
		// code with a different identity is not matched.
		return methodUid == MethodUid;
	}

	/// <summary>
	/// The trade-in method's fixed identity.
	/// </summary>
	public static Guid MethodUid { get; } = new("0199a4c6-7e00-7000-8e0c-000000000002");
}
