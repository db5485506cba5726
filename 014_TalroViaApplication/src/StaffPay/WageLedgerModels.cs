using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One line of the staff-wages ledger: a payslip, or a hand-typed salary entry.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="DocumentNumber"/> is deliberately the number SHOWN ON THE PAPER, not the POS's
/// internal number. So <b>the ledger is the one place those two numbering series are stitched
/// back together</b>: a yearly wage report run off the POS's internal numbers would silently
/// DROP every paper document from its own total, and the totals meeting in this one list is
/// what proves it didn't.
/// </para>
/// <para>
/// <see cref="At"/> is the time the document was SAVED (the paper's time when one was given),
/// and <see cref="BusinessDay"/> is the day the salary was FOR — the two differ for exactly
/// the documents a payroll run drops and the next catches up, and both are carried so the
/// list keeps a real chronology instead of sorting every catch-up cheque onto the run date.
/// </para>
/// </remarks>
/// <param name="From">
/// The payslip's PERIOD START — or, for a hand-typed entry, the same <paramref name="BusinessDay"/>
/// it was entered for. A wage LINE has no period, only a day, and two columns read better than
/// one column that means two different things.
/// </param>
/// <param name="To">
/// The payslip's PERIOD END — or, for a hand-typed entry, <see cref="From"/> (a one-day
/// period), so the two kinds answer "through when?" the same way.
/// </param>
/// <param name="PayslipUid">
/// The payslip a <see cref="WageLineKind.Payslip"/> came from — <see cref="Uid"/> there is
/// the LEDGER ROW, this is the payslip's own key. EMPTY for a
/// <see cref="WageLineKind.HandTyped"/> line, which has no payslip.
/// </param>
[EditionFeature(Feature.StaffPay)]
public sealed record WageLine(
    WageLineKind Kind,
    Guid Uid,
    string DocumentNumber,
    Guid StaffUid,
    string StaffName,
    DateOnly From,
    DateOnly To,
    DateOnly BusinessDay,
    DateTimeOffset At,
    string ByName,
    Money Amount,
    Guid PayslipUid = default);

/// <summary>
/// A salary entry typed onto paper rather than computed — the VOUCHER behind a cash
/// advance or an ad-hoc payment to staff.
/// </summary>
/// <remarks>
/// <para>
/// Kept DELIBERATELY separate from <c>Payslip</c>: a payslip is computed from attendance, so
/// its gross is derived and approval locks it, but a salary entry is whatever was PAID and
/// whatever it was FOR is written in <see cref="Note"/>. Folding the two into one shape would
/// have to invent an attendance-derived gross and an approval step for a voucher — which is why
/// <see cref="WageLine"/> mixes the two only at the ledger, where the kind is carried as a
/// discriminant rather than forced to agree.
/// </para>
/// <para>
/// A CHEQUE, A TRANSFER OR PETTY CASH. Payroll records the VOUCHER; the rail that moved the
/// money is the books' business.
/// </para>
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed record HandTypedSalary(
    Guid Uid,
    string DocumentNumber,
    string Note,
    string Payee,
    DateOnly BusinessDay,
    DateTimeOffset At,
    string ByName,
    Money Amount);

/// <summary>
/// The two totals a <see cref="WageLine"/> list decomposes into.
/// </summary>
/// <param name="FromPayslips">Gross over the <see cref="WageLineKind.Payslip"/> lines.</param>
/// <param name="HandTyped">Amount over the <see cref="WageLineKind.HandTyped"/> lines.</param>
/// <param name="Payslips">Count of payslip lines — a count, and therefore a plain int.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record WageTotals(Money FromPayslips, Money HandTyped, int Payslips);
