namespace TalroVia.Domain.Customers;

/// <summary>
///     One reachable number belonging to a customer.
///     <para>
///     <see cref="Typed"/> is exactly what the operator entered — it is what the till reads back,
///     because <c>0300 1234567</c> is recognisable where <c>+923001234567</c> is not.
///     <see cref="Canonical"/> is the comparable form and is never shown.
///     </para>
/// </summary>
public readonly record struct CustomerPhone(string Typed, string Canonical, bool IsPrimary)
{
    public static CustomerPhone Of(string typed, bool isPrimary = false)
    {
        // Null input is treated as empty, so a missing number never throws here.
        var trimmed = (typed ?? string.Empty).Trim();
        // The canonical form comes from the trimmed text. Surrounding spaces therefore affect
        // neither what is shown nor what is matched.
        return new CustomerPhone(trimmed, CustomerIdentifiers.NormalisePhone(trimmed), isPrimary);
    }

    /// <summary>True when there is anything to match against.</summary>
    public bool IsMatchable => Canonical.Length > 0;
}

/// <summary>
///     A customer's address. Free text, deliberately — addresses here arrive hand-written and a
///     form that demands a postcode or a house number loses the sale to a competitor taking a phone
///     order.
/// </summary>
public readonly record struct CustomerAddress(
    string Line, string Area, string City, string Landmark, bool IsDelivery);
