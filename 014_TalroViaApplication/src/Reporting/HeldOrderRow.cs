using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// <para>What one held order is, as the <i>Held orders</i> report shows it.</para>
///
/// <para>
/// A held order has been <i>parked</i> by a cashier who has not finished
/// it: it carries who held it, on which register, when, how long ago, how
/// many lines it has and what it totals.
/// </para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct HeldOrderRow(
    Guid HeldOrderUid,
    string Reference,
    string Name,
    string CustomerDisplayName,
    Guid RegisterUid,
    Guid HeldByUid,
    string HeldByName,
    DateTimeOffset HeldAtUtc,
    TimeSpan Age,
    int LineCount,
    Money Total);
