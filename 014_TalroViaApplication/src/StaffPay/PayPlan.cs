using Money = TalroVia.Core.Monetary.Money;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The pay worked out for one person over a date range, with the calculation,
/// corrections, day records, balances, loans and payslip basis behind it. The basis is null
/// where no paid basis stands at the end of the range, as for a commission-only settlement.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed record PayPlan(
    User Person,
    string Name,
    DateOnly From,
    DateOnly To,
    DateOnly? PaidThrough,
    PayCalculation Calculation,
    IReadOnlyList<PayLine> Corrections,
    IReadOnlyList<DayFact> RangeDays,
    IReadOnlyList<DayFact> CorrectedDays,
    PayBalances Balances,
    Money AgreedInstalment,
    int ObservedBasisRows,
    IReadOnlyList<LoanStanding> Loans,
    PayslipBasis? Basis = null)
{
    /// <summary>
    /// The commission lines behind <see cref="Commission"/>; empty unless set.
    /// </summary>
    public IReadOnlyList<PayCommissionEntry> CommissionEntries { get; init; } = [];

    /// <summary>
    /// The commission recognised in this period, if any.
    /// </summary>
    public PayLine? Commission { get; init; }

    /// <summary>
    /// The recognised commission alone, still in the shop's currency.
    /// </summary>
    public Money CommissionTotal =>
        Commission?.Amount ?? Money.Zero(Calculation.Earned.Currency);

    /// <summary>
    /// Everything recognised for this period — the proven earnings, settled
    /// corrections and recognised commission together.
    /// </summary>
    public Money EarnedSince =>
        Calculation.Earned + CorrectionsTotal + CommissionTotal;

    /// <summary>
    /// Sum of the correction lines in the shop's currency, and part of EarnedSince. With no
    /// corrections it is zero rather than missing, so EarnedSince still adds up.
    /// </summary>
    public Money CorrectionsTotal
    {
        get
        {
            // Starting from zero in the earnings currency keeps the result in that currency even
            // when the list is empty. For example, corrections of 20 and -5 give 15.
            var total = Money.Zero(Calculation.Earned.Currency);
            foreach (var line in Corrections) total += line.Amount;
            return total;
        }
    }
}
