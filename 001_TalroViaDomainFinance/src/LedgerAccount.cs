namespace TalroVia.Domain.Finance;

/// <summary>
/// One account on the chart — everything later work needs to know about it:
/// where it sits, which side it grows on, where it lands on the statements, and whether
/// it is a door posting code or only ever reached through a domain path.
/// </summary>
/// <param name="Code">The stable numeric code.</param>
/// <param name="Type">Kind.</param>
/// <param name="Normal">Debit or credit balance.</param>
/// <param name="Section">Where it lands on both statements.</param>
/// <param name="LabelKey">Lookup key for its display name.</param>
/// <param name="HasWriter">Whether a door command posts to it.</param>
public readonly record struct LedgerAccount(
    int Code,
    AccountType Type,
    NormalBalance Normal,
    StatementSection Section,
    string LabelKey,
    bool HasWriter);
