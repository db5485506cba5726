using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.StaffPay;

/// <param name="RangeDays">El fetch del intervalo (congelado en el dueño). Basta de
/// sourceId: el dueño lo trajo del origen — sin bootstrap cruzado.</param>
/// <param name="ActorUid">Quien paga (sesión humana) — el pagador del cuaderno.</param>
/// <param name="Basis">Opcional: lo personalizado del nómina.
/// null = snapshot del congelado (compat / abonos antiguos).</param>
/// <param name="Commission">Comisión de ventas del intervalo: remuneración net
/// del motor — null/vacía = compat (sin comisión). El dueño la congela
/// (CommissionLine) dentro del nómina; momento del acto = al cerrar.</param>
[EditionFeature(Feature.Reporting)]
public sealed record PayslipWrite(
    MakePayslip Request,
    string StaffName,
    DateOnly From,
    PayCalculation Calculation,
    IReadOnlyList<PayLine> Corrections,
    IReadOnlyList<DayFact> RangeDays,
    IReadOnlyList<DayFact> CorrectedDays,
    FinancialAccount Account,
    Guid ActorUid,
    int ObservedBasisRows,
    PayslipBasis? Basis = null,
    IReadOnlyList<PayCommissionEntry>? Commission = null);

/// <summary>
/// Final settlement input: it embeds a full PayslipWrite, so a settlement carries the same
/// calculation, corrections and worked days as a regular payslip, plus its own account and actor.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record FinalPayWrite(
    FinalPay Request,
    string StaffName,
    PayslipWrite Payslip,
    FinancialAccount Account,
    Guid ActorUid);

/// <summary>
/// Pay owed to a staff member: only the request, name, paying account and acting user, with no
/// calculation or day facts.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record PayOwedWrite(
    PayOwed Request,
    string StaffName,
    FinancialAccount Account,
    Guid ActorUid);

/// <summary>
/// Salary advance input, with the same shape as PayOwedWrite: request, staff name, paying account
/// and acting user.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record AdvanceWrite(
    GiveAdvance Request,
    string StaffName,
    FinancialAccount Account,
    Guid ActorUid);
