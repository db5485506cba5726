using TalroVia.Application.Customers;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Parties;

/// <summary>
/// The pure 1:1 customer ↔ supplier pair of the opt-in party link: the seller side
/// is an ordinary <see cref="Supplier"/>, not a third money or party kind, so the pair is a
/// registration pairing and nothing more — its existence changes not one owed figure on
/// either side (the credit the customer extends him rides the supplier ledger).
/// </summary>
/// <param name="Uid">The link's stable identity.</param>
/// <param name="CustomerUid">The buying identity's customer party.</param>
/// <param name="SupplierUid">The selling identity's supplier party.</param>
public sealed record PartyLink(Guid Uid, Guid CustomerUid, Guid SupplierUid);

/// <summary>
/// The explicit two-party input of the opt-in party link — both identities already
/// exist; nothing is created. Link creation is the coordinator's, guarded
/// (<see cref="LinkPartiesOperation"/>).
/// </summary>
/// <param name="CustomerUid">The buying identity, the customer's party.</param>
/// <param name="SupplierUid">The selling identity, the supplier's party.</param>
public readonly record struct PartyLinkRequest(
	Guid CustomerUid,
	Guid SupplierUid);

/// <summary>
/// The fate of a guarded link write that reached the coordinator: <see cref="Applied"/>
/// carries the link's identity; the rest are host-resolved refusals the adapter names
/// and record — a success path never adopts rule text.
/// </summary>
/// <param name="Verdict">The outcome.</param>
/// <param name="CustomerUid">The customer side the verdict was decided on.</param>
/// <param name="SupplierUid">The supplier side the verdict was decided on.</param>
public readonly record struct PartyLinkOutcome(
	PartyLinkVerdict Verdict,
	Guid CustomerUid,
	Guid SupplierUid)
{
	/// <summary>Whether the link was in fact created.</summary>
	public bool Applied => Verdict == PartyLinkVerdict.Applied;
}

/// <summary>
/// The seller identity as seen from the customer ledger — the identity and (for a
/// viewer holding <c>supplier_view_balance</c>) what the customer is owed from the supplier
/// side, which lives on the supplier ledger. The seller side is a <see cref="Supplier"/>,
/// so its mark (4428) is the read — never a role list.
/// </summary>
/// <param name="SupplierUid">The selling identity.</param>
/// <param name="Owed">The net balance from the supplier-ledger side; <c>null</c> with the balance held back.</param>
public sealed record CustomerSellerView(Guid SupplierUid, LedgerBalance? Owed);

/// <summary>
/// One link viewed from one side — the party the viewer is <i>not</i> on, and
/// (for a viewer holding the balance permission) what the pair is owed from the other side's
/// ledger, read in its own unit.
/// </summary>
/// <param name="LinkUid">The link.</param>
/// <param name="OtherUid">The linked identity, on the viewed party's ledger kind.</param>
/// <param name="OtherName">The linked identity's card label at the moment of the read.</param>
/// <param name="OtherBalance">The net balance between the two, from the other side's ledger; <c>null</c> with it held back.</param>
/// <param name="CustomerSeller">The linked identity also sells — the mark, viewed from a customer card: it is that identity's seller side, e.g. for the account-3 pair arm excluding it (4-AU.a, 4418).</param>
public readonly record struct PartyLinkView(
	Guid LinkUid,
	Guid OtherUid,
	string OtherName,
	LedgerBalance? OtherBalance,
	bool CustomerSeller = false);

/// <summary>
/// The fate of a MakeSupplier write that reached the coordinator —
/// <see cref="Applied"/> carries the supplier's identity; the rest are host-resolved
/// refusals the adapter names and records.
/// </summary>
/// <param name="Verdict">The outcome.</param>
/// <param name="SupplierUid">The identity the verdict was decided on — the customer's seller when reached from the customer card; empty when the customer has no link.</param>
public readonly record struct MakeSupplierOutcome(
	MakeSupplierVerdict Verdict,
	Guid SupplierUid)
{
	/// <summary>Whether the reclassification was in fact applied.</summary>
	public bool Applied => Verdict == MakeSupplierVerdict.Applied;
}
