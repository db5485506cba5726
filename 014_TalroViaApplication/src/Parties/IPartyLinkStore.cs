/*
 * Reads links from either side, lists them all, adds one with a user identifier, and removes one
 * by identifier.
 */
namespace TalroVia.Application.Parties;

public interface IPartyLinkStore
{
    PartyLink OfCustomer(Guid customerUid);

    PartyLink OfSupplier(Guid supplierUid);

    IReadOnlyList<PartyLink> All();

    void Add(PartyLink link, Guid userUid);

    void Remove(Guid linkUid);
}
