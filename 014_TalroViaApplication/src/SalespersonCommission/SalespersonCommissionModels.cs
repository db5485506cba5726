using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>One person's commission figures for a period: earned, given back, settled, waiting,
/// held and payable amounts, with the payslips that settled them.</summary>
[EditionFeature(Feature.HourlyPay)]
public sealed record CommissionPersonRow(
    Guid StaffUid,
    string Name,
    bool IsSalesperson,
    bool OnPay,
    bool HasLeft,
    Money Earned,
    Money GivenBack,
    Money Settled,
    IReadOnlyList<string> PayslipNumbers,
    Money Waiting,
    int WaitingCount,
    Money Held,
    DateOnly? HeldUntil,
    Money Payable,
    Money NotRecovered,
    DateOnly? LeftOn)
{
    /// <summary><c>Earned</c> plus <c>GivenBack</c>.</summary>
    public Money Net => Earned + GivenBack;

    /// <summary>The amount not recovered, negated. <c>Money.Zero</c> unless the person has left
    /// and there is something not recovered.</summary>
    public Money NotRecoveredAmount =>
        LeftOn is not null && !NotRecovered.IsZero ? -NotRecovered : Money.Zero(Waiting.Currency);

    /// <summary>True when something is payable and the person has either left or is not on pay.</summary>
    public bool PayableAfterLeaving => (LeftOn is not null || !OnPay) && Payable.ScaledUnits > 0;

    /// <summary>True when the person is not on pay, has waiting pay and nothing payable.</summary>
    public bool NotOnPayYet => !OnPay && !Waiting.IsZero && Payable.ScaledUnits <= 0;
}

/// <summary>The commission page's figures for a period, one row per person, with the period's
/// totals.</summary>
[EditionFeature(Feature.HourlyPay)]
public sealed record CommissionOverview(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<CommissionPersonRow> Rows,
    Money Earned,
    Money GivenBack,
    Money Settled,
    Money Waiting)
{
    /// <summary><c>Earned + GivenBack</c>.</summary>
    public Money Net => Earned + GivenBack;
}

/// <summary>Asks for one person's commission entries between two dates.</summary>
[EditionFeature(Feature.HourlyPay)]
public readonly record struct CommissionEntriesRequest(Guid StaffUid, DateOnly From, DateOnly To);
