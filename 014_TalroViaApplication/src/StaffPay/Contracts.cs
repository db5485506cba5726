using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>What a pay write made of its answer.</summary>
/// <param name="Verdict">The verdict.</param>
/// <param name="Uid">The persisted pay mark's identity when there is one.</param>
/// <param name="Count">How many extra pay holidays were added or removed.</param>
/// <param name="OnPayslip">The payslip the changed day is on, when there is one.</param>
/// <param name="Skipped">How many days of a recurring series were skipped because a pay holiday landed on them.</param>
[EditionFeature(Feature.StaffAttendance)]
public readonly record struct StaffPayOutcome(
    StaffPayVerdict Verdict,
    Guid Uid = default,
    int Count = 0,
    PayslipReference? OnPayslip = null,
    int Skipped = 0)
{
    /// <summary>Whether the fact changed.</summary>
    public bool Applied => Verdict == StaffPayVerdict.Applied;

    /// <summary>Whether this was a replay of an answer already given.</summary>
    public bool Replayed => Verdict == StaffPayVerdict.Replayed;

    /// <summary>Whether the write went through — freshly or as a replay.</summary>
    public bool Succeeded => Verdict is StaffPayVerdict.Applied or StaffPayVerdict.Replayed;

    /// <summary>A rejection with none of the detail the other verdicts carry.</summary>
    public static StaffPayOutcome Refused(StaffPayVerdict verdict) => new(verdict);
}

/// <summary>Which payslip a day is on.</summary>
/// <param name="PayslipUid">The payslip UID.</param>
/// <param name="DocumentNumber">The document number the printed payslip carries.</param>
/// <param name="From">Inclusive start of the paid window.</param>
/// <param name="To">Inclusive end of the paid window.</param>
/// <param name="MadeAt">When the payslip was made.</param>
/// <param name="PaidAt">When it was paid, non-null once it has been PAID.</param>
[EditionFeature(Feature.StaffAttendance)]
public sealed record PayslipReference(
    Guid PayslipUid,
    string DocumentNumber,
    DateOnly From,
    DateOnly To,
    DateTimeOffset MadeAt,
    DateTimeOffset? PaidAt);

/// <summary>A day inside a paid payslip, with the record the payslip stored for it.</summary>
/// <param name="Day">The LOCAL day held. No timezone.</param>
/// <param name="Payslip">Which payslip holds it.</param>
/// <param name="AsPaid">The record the payslip stored for the day at the time of payment.</param>
[EditionFeature(Feature.StaffAttendance)]
public sealed record PaidDay(DateOnly Day, PayslipReference Payslip, DayFact AsPaid);

/// <summary>The answer a build without the payslip area gives — so attendance is sellable by itself.</summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class NullPayslipCoverageReader : IPayslipCoverageReader
{
    /// <summary>The one instance a build without the payslip area reads through.</summary>
    public static NullPayslipCoverageReader Instance { get; } = new();

    /// <inheritdoc/>
    public DateOnly? PaidThrough(Guid staffUid) => null;

    /// <inheritdoc/>
    public IReadOnlyList<PaidDay> PaidDays(Guid staffUid, DateOnly from, DateOnly last) =>
        Array.Empty<PaidDay>();
}
