namespace TalroVia.Domain.Customers;

/// <summary>
///     A named class of customer — wholesale, retail, credit, staff — which carries a pricing
///     tier and, optionally, a default price list.
/// </summary>
/// <param name="DiscountScaledPercentage">
///     What customers of this group pay below list, as a scaled percentage.
/// </param>
/// <param name="Colour">The group's own display colour, or empty for none.</param>
/// <param name="CreditLimitScaledUnits">
///     The most the group grants on credit, in scaled units; <c>null</c> is no ceiling.
/// </param>
public sealed record CustomerGroup(
    Guid Uid,
    string Name,
    string NameUrdu,
    Guid? DefaultPriceListUid,
    bool IsArchived = false,
    long DiscountScaledPercentage = 0L,
    string Colour = "",
    long? CreditLimitScaledUnits = null);
