using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Pays all staff up to the To date.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayEveryone(DateOnly To, Guid RequestUid = default)
{
    /// <summary>
    /// One row per person to pay; starts empty rather than null, so a request built without rows is
    /// still a valid empty list.
    /// </summary>
    public IReadOnlyList<PayEveryoneRow> Rows { get; init; } = [];

    /// <summary>
    /// Null means no fallback account is given.
    /// </summary>
    public Guid? DefaultAccountUid { get; init; }
}

/// <summary>One wage to work out and to pay, with the name of the person it goes to.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayEveryoneLine(Guid StaffUid, string Name, PayOutcome Outcome);

/// <summary>One account money leaves. Cash and bank are separate <em>physical</em> balances and
/// this surface pays both, so the result reports <em>each account</em>, not only the grand total.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record AccountOutflow(Guid AccountUid, string AccountName, Money Amount);

/// <summary>What one pass made and what each person got.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayEveryoneResult(
    PayVerdict Verdict,
    IReadOnlyList<PayEveryoneLine> People,
    Money TotalPaid,
    IReadOnlyList<AccountOutflow> ByAccount)
{
    /// <summary>
    /// Counts lines whose outcome was applied, while Skipped counts lines that did not succeed, so
    /// the two are separate tests and need not add up to People.Count.
    /// </summary>
    public int Made => People.Count(line => line.Outcome.Applied);

    /// <summary>A person whose pay did not go through stays on the list and is counted here.</summary>
    public int Skipped => People.Count(line => !line.Outcome.Succeeded);
}

[EditionFeature(Feature.StaffPayroll)]
public sealed record GiveAdvance(
    Guid StaffUid,
    Money Amount,
    Guid AccountUid,
    string Note = "",
    Guid RequestUid = default);

/// <summary>
/// The loan is repaid in instalments of Instalment, starting on StartsOn.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record GiveLoan(
    Guid StaffUid,
    Money Amount,
    Guid AccountUid,
    Money Instalment,
    DateOnly StartsOn,
    string Note = "",
    Guid RequestUid = default);
