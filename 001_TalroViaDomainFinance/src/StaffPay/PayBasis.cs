using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// How one staff member is paid, and their amount in it, from a date forward.
/// <para>
/// Replaced and never edited: a change of pay is a new basis from a date.
/// </para>
/// </summary>
[EditionFeature(Feature.BasicPayroll)]
public sealed record PayBasis(DateOnly EffectiveFrom, PayBasisKind Kind, Money Amount)
{
    /// <summary>True when this is a standing salary - monthly or daily - that ticks reconcile.</summary>
    public bool IsFixedSalary => Kind is PayBasisKind.Monthly or PayBasisKind.Daily;

    /// <summary>True for every kind but <see cref="PayBasisKind.None"/>.</summary>
    public bool IsPaid => Kind is not PayBasisKind.None;
}
