/*
 * Reports a unit operation's verdict, with the unit's uid, code and product count.
 */
namespace TalroVia.Application.Catalog;

public readonly record struct UnitOutcome(
    UnitVerdict Verdict,
    Guid Uid,
    string Code,
    int ProductCount);
