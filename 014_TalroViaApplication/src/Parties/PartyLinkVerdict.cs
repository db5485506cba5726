/*
 * Names the outcomes of linking or unlinking a customer and a supplier.
 */
namespace TalroVia.Application.Parties;

public enum PartyLinkVerdict
{
    Applied = 1,
    UnknownCustomer = 2,
    UnknownSupplier = 3,
    CustomerAlreadyLinked = 4,
    SupplierAlreadyLinked = 5,
    WalkInCannotBeLinked = 6,
    NotLinked = 7,
}
