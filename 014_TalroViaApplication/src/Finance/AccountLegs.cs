namespace TalroVia.Application.Finance;

/// <summary>The shape of an account's postings a store reads, before the
/// application names them for the register.</summary>
/// <param name="OpeningE4">What the account held at the start of the range,
/// in scaled units.</param>
/// <param name="Legs">The postings, oldest first.</param>
public readonly record struct AccountLegs(long OpeningE4, IReadOnlyList<AccountLeg> Legs)
{
}
