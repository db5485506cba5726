using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The <c>stf.pay.verdict.</c> names under which the Salary page explains a refused save.
/// There is one per <see cref="PayVerdict"/> constant in Domain, its value equal to the
/// constant's own text. Every word lives here in the catalogue, so no English
/// reaches the screen from Domain.
/// </summary>
[EditionFeature(Feature.ShopStaff)]
public static class PayVerdictStringKeys
{
    /// <summary>
    /// Each key's text must equal the matching PayVerdict constant's text. Changing either side
    /// alone leaves that refusal with no wording.
    /// </summary>
    public static readonly ResourceKey NotCoordinator = ResourceKey.For("stf.pay.verdict.not_coordinator");
    public static readonly ResourceKey UnknownPerson = ResourceKey.For("stf.pay.verdict.unknown_person");
    /// <summary>
    /// A coordinator cannot save their own pay.
    /// </summary>
    public static readonly ResourceKey OwnPay = ResourceKey.For("stf.pay.verdict.own_pay");
    public static readonly ResourceKey NotPaid = ResourceKey.For("stf.pay.verdict.not_paid");
    /// <summary>
    /// The date range must not be empty or in the future.
    /// </summary>
    public static readonly ResourceKey RangeEmpty = ResourceKey.For("stf.pay.verdict.range_empty");
    public static readonly ResourceKey RangeInFuture = ResourceKey.For("stf.pay.verdict.range_in_future");
    /// <summary>
    /// Some days in the range are held.
    /// </summary>
    public static readonly ResourceKey HeldDays = ResourceKey.For("stf.pay.verdict.held_days");
    public static readonly ResourceKey UnknownAccount = ResourceKey.For("stf.pay.verdict.unknown_account");
    public static readonly ResourceKey AccountRequired = ResourceKey.For("stf.pay.verdict.account_required");
    /// <summary>
    /// The chosen account cannot cover the pay.
    /// </summary>
    public static readonly ResourceKey InsufficientFunds = ResourceKey.For("stf.pay.verdict.insufficient_funds");
    public static readonly ResourceKey InvalidAmount = ResourceKey.For("stf.pay.verdict.invalid_amount");
    public static readonly ResourceKey InvalidLine = ResourceKey.For("stf.pay.verdict.invalid_line");
    /// <summary>
    /// No numbering series is set up for the pay document.
    /// </summary>
    public static readonly ResourceKey NoNumberingSeries = ResourceKey.For("stf.pay.verdict.no_numbering_series");
    /// <summary>
    /// The pay changed between the read and the save, so the save would overwrite it; the user
    /// reloads and tries again.
    /// </summary>
    public static readonly ResourceKey PayChangedMeanwhile = ResourceKey.For("stf.pay.verdict.pay_changed_meanwhile");
    /// <summary>
    /// A recovery or instalment larger than what it is taken against.
    /// </summary>
    public static readonly ResourceKey RecoveryTooLarge = ResourceKey.For("stf.pay.verdict.recovery_too_large");
    public static readonly ResourceKey InstalmentTooLarge = ResourceKey.For("stf.pay.verdict.instalment_too_large");
    public static readonly ResourceKey NothingOwed = ResourceKey.For("stf.pay.verdict.nothing_owed");
    public static readonly ResourceKey UnknownPayslip = ResourceKey.For("stf.pay.verdict.unknown_payslip");
    /// <summary>
    /// Only the latest payslip may be changed.
    /// </summary>
    public static readonly ResourceKey NotLatestPayslip = ResourceKey.For("stf.pay.verdict.not_latest_payslip");
    public static readonly ResourceKey AlreadyVoided = ResourceKey.For("stf.pay.verdict.already_voided");
    public static readonly ResourceKey ReasonRequired = ResourceKey.For("stf.pay.verdict.reason_required");
    public static readonly ResourceKey NoteTooLong = ResourceKey.For("stf.pay.verdict.note_too_long");
    /// <summary>
    /// An amount above what is outstanding.
    /// </summary>
    public static readonly ResourceKey ExceedsOutstanding = ResourceKey.For("stf.pay.verdict.exceeds_outstanding");
    /// <summary>
    /// The opening balance can be entered only once.
    /// </summary>
    public static readonly ResourceKey OpeningAlreadyEntered = ResourceKey.For("stf.pay.verdict.opening_already_entered");
    public static readonly ResourceKey VoidBlocked = ResourceKey.For("stf.pay.verdict.void_blocked");
    public static readonly ResourceKey NothingToEnter = ResourceKey.For("stf.pay.verdict.nothing_to_enter");
    /// <summary>
    /// A save that changes nothing is refused rather than written.
    /// </summary>
    public static readonly ResourceKey NoChange = ResourceKey.For("stf.pay.verdict.no_change");

    // The loans' own reasons.
    /// <summary>A part payment the loan's terms do not permit.</summary>
    public static readonly ResourceKey PartNotPermitted = ResourceKey.For("stf.pay.verdict.part_not_permitted");
    /// <summary>A loan key the counter found nothing under.</summary>
    public static readonly ResourceKey UnknownLoan = ResourceKey.For("stf.pay.verdict.unknown_loan");
    /// <summary>The commission changed between the read and the save.</summary>
    public static readonly ResourceKey CommissionChangedMeanwhile = ResourceKey.For("stf.pay.verdict.commission_changed_meanwhile");
    /// <summary>
    /// The document key resolves to nothing.
    /// </summary>
    public static readonly ResourceKey UnknownDocument = ResourceKey.For("stf.pay.verdict.unknown_document");
}
