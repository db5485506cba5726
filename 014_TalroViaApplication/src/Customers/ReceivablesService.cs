/*
 * Records that carry receivables data, all marked with the CustomerFinance edition feature: a
 * per-customer row whose balance is split into four age buckets, a total with the same buckets
 * plus a count, and summary tiles pairing amounts with counts.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerFinance)]
public sealed record ReceivableRow(
    Guid CustomerUid,
    string Name,
    string Phone,
    string CanonicalPhone,
    LedgerBalance Balance,
    Money Days0To30,
    Money Days31To60,
    Money Days61To90,
    Money Over90,
    Money? Limit,
    int? OldestDays,
    DateTimeOffset? LastMoneyIn,
    DateTimeOffset LastEntry,
    string GroupName = "")
{
    /// <summary>
    /// Overdue leaves out Days0To30, so 100 in that bucket plus 40 in Days31To60 gives 40.
    /// </summary>
    public Money Overdue => Days31To60 + Days61To90 + Over90;
}

[EditionFeature(Feature.CustomerFinance)]
public sealed record ReceivablesTotal(
    int Count,
    Money Balance,
    Money Days0To30,
    Money Days31To60,
    Money Days61To90,
    Money Over90)
{
    /// <summary>
    /// Overdue is computed from the same three buckets as ReceivableRow.Overdue.
    /// </summary>
    public Money Overdue => Days31To60 + Days61To90 + Over90;
}

[EditionFeature(Feature.CustomerFinance)]
public sealed record ReceivablesTiles(
    Money OwedToYou,
    int OwedCount,
    Money YouOwe,
    int YouOweCount,
    Money Overdue,
    int OverdueCount);
