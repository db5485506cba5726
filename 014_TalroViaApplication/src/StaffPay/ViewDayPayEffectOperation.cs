using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Reads what one day's status does to the pay. It is shown in the per-day edit as the
/// manager marks the day. The answer is one of: not paid, priced as a correction, an
/// ordinary day, or an extra day. It also gives the amount and the rate involved.
/// </summary>
/// <remarks>
/// A client branch's register is refused rather than answered. The proposed status is
/// applied to a copy of the day and priced through the same calculator the payslip uses.
/// Nothing is written.
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewDayPayEffectOperation(
    StaffPayServices services, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
    BranchRoleSource? branchRole = null)
    : GuardedOperation<DayPayEffectRequest, StaffPayView<DayPayEffect>>(audit, branchUid, registerUid)
{
    private readonly StaffPayServices services = services ?? throw new ArgumentNullException(nameof(services));

    private readonly BranchRoleSource? branchRole = branchRole;

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    protected override async Task<StaffPayView<DayPayEffect>> ExecuteAsync(
        UserActor actor, DayPayEffectRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A client branch's register does not answer for the coordinator's pay.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
            return new StaffPayView<DayPayEffect>(StaffPayReadVerdict.NotCoordinator, null);

        // The day is both the start and the end of the range, so the input holds that one day only
        // and Days[0] is it.
        var input = services.CreateInputBuilder().Build(request.StaffUid, request.Day, request.Day);
        // A null input means the person is not known to the pay services.
        if (input is null)
            return new StaffPayView<DayPayEffect>(StaffPayReadVerdict.UnknownPerson, null);

        var zero = Money.Zero(input.Rules.Currency);
        var basis = input.Profile.BasisOn(request.Day);

        // Only a paid basis on a day the profile is active is priced.
        if (basis is null || !basis.IsPaid || !input.Profile.IsActiveOn(request.Day))
            return Read(new DayPayEffect(DayPayEffectKind.NotPaid, PayBasisKind.Monthly, zero, 0, zero, 0m));

        var current = input.Days[0];
        // A null NewStatus prices the day as it stands. The change goes onto a copy made by with,
        // so the stored day is untouched.
        var proposed = request.NewStatus is { } status ? current with { Status = status } : current;

        // A day already paid is priced as a correction under its own rule. When no rule
        // prices it, the day is an ordinary one.
        if (current.AsPaid is not null)
        {
            // Only the proposed copy is priced. When the calculator returns a line, the first one
            // is taken as the day's correction.
            var line = PayCalculator.Corrections(
                input.Profile, input.Rules, [proposed]).FirstOrDefault();

            if (line is null)
            {
                return Read(new DayPayEffect(
                    DayPayEffectKind.Ordinary, basis.Kind, zero, 0, zero, 0m));
            }

            return Read(new DayPayEffect(
                DayPayEffectKind.Correction, basis.Kind, line.Amount, line.Minutes,
                ShownRate(line.Rate, zero), 0m,
                line.Salary, line.Divisor));
        }

        // The true argument and the null are passed the way the payslip passes them, so the
        // preview matches what the slip would pay.
        var change = PayCalculator.Calculate(
            input.Profile, input.Rules, request.Day, request.Day, [proposed], null, true).Lines;
        // Only a DayExtra line makes the day an extra day. Any other lines leave it ordinary.
        var added = change.FirstOrDefault(l => l.Kind == PayLineKind.DayExtra);
        return added is null
            ? Read(new DayPayEffect(DayPayEffectKind.Ordinary, basis.Kind, zero, 0, zero, 0m))
            : Read(new DayPayEffect(
                DayPayEffectKind.Overtime, basis.Kind, added.Amount, added.Minutes,
                ShownRate(added.Multiplier > 0m ? added.Rate * added.Multiplier : added.Rate, zero),
                added.Multiplier, null, added.Divisor));
    }

    /// <summary>The rate as it is shown, rounded to four places.</summary>
    private static Money ShownRate(decimal rate, Money zero)
        => Money.FromDecimal(decimal.Round(rate, 4, MidpointRounding.AwayFromZero), zero.Currency);

    private static StaffPayView<DayPayEffect> Read(DayPayEffect effect)
        => new(StaffPayReadVerdict.Read, effect);
}
