/*
 * Customer is 0 and so the default; Supplier is implicitly 1.
 */
namespace TalroVia.Presentation.Parties;

public enum PartyLinkSide
{
    Customer = 0,

    Supplier
}
