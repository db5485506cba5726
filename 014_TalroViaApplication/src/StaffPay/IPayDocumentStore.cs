using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Makes and voids payslips.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayDocumentStore
{
    /// <summary>Writes one payslip</summary>
    PayOutcome MakePayslip(PayslipWrite write);

    /// <summary>Pays what is owed, at paid time</summary>
    PayOutcome PayOwed(PayOwedWrite write);

    /// <summary>Gives an advance</summary>
    PayOutcome GiveAdvance(AdvanceWrite write);

    /// <summary>Gives a loan</summary>
    PayOutcome GiveLoan(LoanWrite write);

    /// <summary>Repays part of a loan</summary>
    PayOutcome RepayLoan(RepaymentWrite write);

    /// <summary>Records what a loan is now being recovered at, from its next payslip on</summary>
    PayOutcome ChangeInstalment(InstalmentWrite write);

    /// <summary>Writes off what is outstanding, in full</summary>
    PayOutcome WriteOff(WriteOffWrite write);

    /// <summary>Enters the balances a person already has when they are first brought in</summary>
    PayOutcome EnterOpening(OpeningWrite write);

    /// <summary>Takes a payslip back, and what it had taken with it</summary>
    PayOutcome VoidPayslip(VoidWrite write);

    /// <summary>Takes a worker off the books, and says what becomes of what they are still held to</summary>
    PayOutcome FinalPay(FinalPayWrite write);
}

/// <summary>
/// The pay rules in force.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayRulesSource
{
    /// <summary>
    /// Read per use, so a change to the saved rules shows up in the current pay rules.
    /// </summary>
    PayRules Current { get; }
}

/// <summary>
/// Stores the pay rules.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayRulesStore
{
    /// <summary>Saves the values the pay rules are made of</summary>
    IReadOnlyList<TalroVia.Application.Settings.StoredSetting> Save(PayRuleValues values);
}

/// <summary>When the pay settings last changed, so a long-running service can reload what it caches</summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPaySettingsChangeSource
{
    /// <summary>
    /// A service that caches pay settings compares this with what it last saw to decide when to
    /// reload.
    /// </summary>
    PaySettingsChange Latest();
}

/// <summary>Stores each person's pay basis and pay profile</summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayProfileStore
{
    IReadOnlyList<PayBasisRecord> BasisHistory(Guid staffUid);

    IReadOnlyList<PayBasisRecord> StandingBases(Guid staffUid);

    PayProfileRecord CurrentProfile(Guid staffUid);

    IReadOnlyList<WorkingPattern> WorkingPatterns();

    /// <summary>
    /// Appends a basis rather than replacing one. BasisHistory keeps every basis.
    /// </summary>
    BasisWriteResult AppendBasis(BasisWrite write);

    ProfileWriteResult AppendProfile(ProfileWrite write);
}

/// <summary>Whether a staff-pay report was produced</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum StaffPayReportVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Reported.
    /// </summary>
    Reported = 1,

    /// <summary>Not a coordinator - payroll is confidential</summary>
    NotCoordinator = 2
}

/// <summary>What a staff-pay write resulted in, named so the caller can turn it into a code or a queueing decision</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum StaffPayVerdict
{
    /// <summary>Written</summary>
    Applied = 1,

    /// <summary>The request had already been recorded, and nothing was written this time</summary>
    Replayed = 2,

    /// <summary>
    /// Kept apart from Replayed: the request is new, but it changes nothing.
    /// </summary>
    NoChange = 3,

    /// <summary>Not the coordinator</summary>
    NotCoordinator = 4,

    UnknownPerson = 5,

    BeforeJoining = 6,

    AfterLeaving = 7,

    FutureDayNotPresent = 8,

    /// <summary>
    /// A person cannot change their own past day. PastDayNeedsPermission covers other people's past
    /// days.
    /// </summary>
    OwnPastDay = 9,

    PastDayNeedsPermission = 10,

    /// <summary>
    /// Times are held to StaffPayLimits.LatestMinute and PairsPerDay.
    /// </summary>
    InvalidTimes = 11,

    AlreadyIn = 12,

    NotIn = 13,

    /// <summary>
    /// A note is held to StaffPayLimits.NoteLength, which is 200 characters.
    /// </summary>
    NoteTooLong = 14,

    OwnPay = 15,

    InvalidPay = 16,

    /// <summary>
    /// A write is refused when it is dated on a day a payslip has already paid for.
    /// </summary>
    DatedInsideAPaidRange = 17,

    /// <summary>The profile is not one this write can be made from</summary>
    InvalidProfile = 18,

    InvalidRules = 19,

    InvalidHoliday = 20,

    UnknownHoliday = 21,

    AlreadyRemoved = 22,

    InvalidStatus = 23
}

/// <summary>What a pay-document write resulted in</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum PayVerdict
{
    /// <summary>
    /// Numbered from 1 to 32. Replayed means the request was already written, and nothing is
    /// written again.
    /// </summary>
    Applied = 1,
    Replayed = 2,
    NotCoordinator = 3,
    UnknownPerson = 4,
    OwnPay = 5,
    NotPaid = 6,
    RangeEmpty = 7,
    RangeInFuture = 8,
    /// <summary>
    /// Kept apart from RangeEmpty and RangeInFuture, which are about the range itself rather than
    /// the days in it.
    /// </summary>
    HeldDays = 9,
    UnknownAccount = 10,
    AccountRequired = 11,
    InsufficientFunds = 12,
    InvalidAmount = 13,
    InvalidLine = 14,
    NoNumberingSeries = 15,
    /// <summary>
    /// Returned when the pay figures changed after the payslip was begun, so the caller should
    /// rebuild it.
    /// </summary>
    PayChangedMeanwhile = 16,
    RecoveryTooLarge = 17,
    InstalmentTooLarge = 18,
    NothingOwed = 19,
    UnknownPayslip = 20,
    /// <summary>
    /// Only the latest payslip can be voided, so earlier ones return this.
    /// </summary>
    NotLatestPayslip = 21,
    AlreadyVoided = 22,
    ReasonRequired = 23,
    NoteTooLong = 24,
    ExceedsOutstanding = 25,
    OpeningAlreadyEntered = 26,
    /// <summary>
    /// Kept apart from NotLatestPayslip and AlreadyVoided, which have their own verdicts.
    /// </summary>
    VoidBlocked = 27,
    NothingToEnter = 28,
    NoChange = 29,
    PartNotPermitted = 30,

    /// <summary>No loan by that number belongs to this person</summary>
    UnknownLoan = 31,

    /// <summary>The commission earned over the payslip's range changed while the payslip was being filled in</summary>
    CommissionChangedMeanwhile = 32
}

/// <summary>What a staff-pay document read resulted in</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum PayReadVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Read.
    /// </summary>
    Read = 1,
    NotCoordinator = 2,
    UnknownPerson = 3,
    UnknownDocument = 4
}

/// <summary>Whether a payslip could be shared</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum PayslipShareVerdict
{
    Shared = 1,
    NotCoordinator = 2,
    UnknownPayslip = 3,
    Voided = 4,
    /// <summary>
    /// A payslip with no number cannot be shared.
    /// </summary>
    NoNumber = 5
}

/// <summary>What a staff-pay read resulted in</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum StaffPayReadVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Read.
    /// </summary>
    Read = 1,
    NotCoordinator = 2,
    UnknownPerson = 3
}

/// <summary>What becomes of what a leaving worker is still owed</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum FinalPayChoice
{
    /// <summary>
    /// With LeaveOwed, what the worker is owed stays on the books after final pay. WriteOff clears
    /// it instead.
    /// </summary>
    LeaveOwed = 1,
    WriteOff = 2
}

/// <summary>What is being written off</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum WriteOffKind
{
    /// <summary>
    /// An advance and a loan are written off separately. Each has its own PayEntryType.
    /// </summary>
    Advance = 1,
    Loan = 2
}

/// <summary>How one step of a staff-pay write fared</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum WriteStep
{
    /// <summary>
    /// Reports how each step of a write fared. Replayed and NoChange both mean nothing new was
    /// written.
    /// </summary>
    Written = 1,
    Replayed = 2,
    NoChange = 3
}

/// <summary>The limits staff-pay entries are held to</summary>
[EditionFeature(Feature.StaffAttendance)]
public static class StaffPayLimits
{
    /// <summary>
    /// The note limit, counted in characters. A longer note is refused with NoteTooLong.
    /// </summary>
    public const int NoteLength = 200;

    /// <summary>
    /// Up to 16 entry and exit pairs in one day, so at most 32 punches.
    /// </summary>
    public const int PairsPerDay = 16;

    /// <summary>
    /// Minutes counted from the start of the day, over two days: 2 × 1440 − 1 = 2879, the last
    /// minute of the next day. This lets an exit after midnight stay on the day it started.
    /// </summary>
    public const int LatestMinute = 2879;
}
