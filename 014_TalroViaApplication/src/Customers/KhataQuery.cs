/*
 * Query parameters for one party's ledger: an optional From/To window and a row limit.
 */
namespace TalroVia.Application.Customers;

public readonly record struct KhataQuery(Guid PartyUid, DateTimeOffset? From, DateTimeOffset? To, int Limit)
{
 /// <summary>
 /// Null bounds mean no time window.
 /// </summary>
 public static KhataQuery All(Guid partyUid, int limit) => new(partyUid, null, null, limit);
 public static KhataQuery Between(Guid partyUid, DateTimeOffset from, DateTimeOffset to, int limit) =>
 new(partyUid, from, to, limit);
}
