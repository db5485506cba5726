namespace TalroVia.Application.Settings;

/// <summary>
/// Which payment answer a chosen business type suggests AS A STARTING POINT.
/// </summary>
/// <remarks>
/// A pure switch over the two answers a preset can switch on — payment methods and store credit — each
/// computed rather than carried as a set. The write side is <see cref="BusinessTypePaymentApplier"/>.
/// </remarks>
public static class BusinessTypePayments
{
    /// <summary>
    /// These codes are matched ordinally against stored method codes, so their case must match the
    /// store exactly.
    /// </summary>
    private const string CreditCode = "credit";
    /// <summary>
    /// A preset suggests only these two codes. Every other type suggests none.
    /// </summary>
    private const string ChequeCode = "cheque";

    /// <summary>
    /// The method codes <paramref name="type"/> suggests enabling.
    /// </summary>
    public static IReadOnlyList<string> MethodsOnFor(BusinessType type) => type switch
    {
        // A neighbourhood store and an electronics floor sell on tab.
        BusinessType.Kiryana or BusinessType.Electronics => [CreditCode],

        BusinessType.Computers or BusinessType.Stationery => [CreditCode, ChequeCode],

        BusinessType.Appliances => [ChequeCode],

        _ => [],
    };

    /// <summary>
    /// Whether <paramref name="type"/> suggests switching the whole store-credit ANSWER ON.
    /// </summary>
    public static bool StoreCreditFor(BusinessType type) => type == BusinessType.Supermarket;
}
