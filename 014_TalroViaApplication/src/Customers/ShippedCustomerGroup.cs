namespace TalroVia.Application.Customers;

/// <summary>A customer group shipped with the product, with its fixed uid, its name and its colour.</summary>
public sealed record ShippedCustomerGroup(Guid Uid, string Name, string Colour);
