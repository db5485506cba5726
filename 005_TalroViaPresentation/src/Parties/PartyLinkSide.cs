/*
 * Names which side of a party link applies: customer or supplier.
 */
namespace TalroVia.Presentation.Parties;

public enum PartyLinkSide
{
    Customer = 0,
    Supplier = 1,
}
