using TalroVia.Core.Editions;
using CommandVerdict = TalroVia.Application.StaffPay.PayVerdict;
using Edition = TalroVia.Core.Editions.Feature;
using ReadKeys = TalroVia.Presentation.Localisation.PayVerdictStringKeys;
using ReadVerdict = TalroVia.Application.StaffPay.PayReadVerdict;
using ResourceKey = TalroVia.Presentation.Localisation.ResourceKey;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Which owner-visible wording key says what went wrong with a payment attempt,
/// so the Pay page, which is self-contained, cannot quietly drift from the other page that enters
/// extra pay, and so "not found" and "not a coordinator" keep their security-neutral wording.
/// </summary>
[EditionFeature(Edition.StaffPay)]
public static class PayVerdictText
{
    /// <summary>The owner-visible key a payment verdict takes; the null case is "Applied" or "Replayed".</summary>
    public static ResourceKey? KeyOf(CommandVerdict verdict) => verdict switch
    {
        CommandVerdict.Applied => null,
        CommandVerdict.Replayed => null,
        CommandVerdict.NotCoordinator => ReadKeys.NotCoordinator,
        CommandVerdict.UnknownPerson => ReadKeys.UnknownPerson,
        CommandVerdict.OwnPay => ReadKeys.OwnPay,
        CommandVerdict.NotPaid => ReadKeys.NotPaid,
        CommandVerdict.RangeEmpty => ReadKeys.RangeEmpty,
        CommandVerdict.RangeInFuture => ReadKeys.RangeInFuture,
        CommandVerdict.HeldDays => ReadKeys.HeldDays,
        CommandVerdict.UnknownAccount => ReadKeys.UnknownAccount,
        CommandVerdict.AccountRequired => ReadKeys.AccountRequired,
        CommandVerdict.InsufficientFunds => ReadKeys.InsufficientFunds,
        CommandVerdict.InvalidAmount => ReadKeys.InvalidAmount,
        CommandVerdict.InvalidLine => ReadKeys.InvalidLine,
        CommandVerdict.NoNumberingSeries => ReadKeys.NoNumberingSeries,
        CommandVerdict.PayChangedMeanwhile => ReadKeys.PayChangedMeanwhile,
        CommandVerdict.RecoveryTooLarge => ReadKeys.RecoveryTooLarge,
        CommandVerdict.InstalmentTooLarge => ReadKeys.InstalmentTooLarge,
        CommandVerdict.NothingOwed => ReadKeys.NothingOwed,
        CommandVerdict.UnknownPayslip => ReadKeys.UnknownPayslip,
        CommandVerdict.NotLatestPayslip => ReadKeys.NotLatestPayslip,
        CommandVerdict.AlreadyVoided => ReadKeys.AlreadyVoided,
        CommandVerdict.ReasonRequired => ReadKeys.ReasonRequired,
        CommandVerdict.NoteTooLong => ReadKeys.NoteTooLong,
        CommandVerdict.ExceedsOutstanding => ReadKeys.ExceedsOutstanding,
        CommandVerdict.OpeningAlreadyEntered => ReadKeys.OpeningAlreadyEntered,
        CommandVerdict.VoidBlocked => ReadKeys.VoidBlocked,
        CommandVerdict.NothingToEnter => ReadKeys.NothingToEnter,
        CommandVerdict.NoChange => ReadKeys.NoChange,
        CommandVerdict.PartNotPermitted => ReadKeys.PartNotPermitted,
        CommandVerdict.UnknownLoan => ReadKeys.UnknownLoan,
        CommandVerdict.CommissionChangedMeanwhile => ReadKeys.CommissionChangedMeanwhile,
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null),
    };

    /// <summary>The owner-visible key a reading verdict takes; the null case is "Read".</summary>
    public static ResourceKey? KeyOf(ReadVerdict verdict) => verdict switch
    {
        ReadVerdict.Read => null,
        ReadVerdict.NotCoordinator => ReadKeys.NotCoordinator,
        ReadVerdict.UnknownPerson => ReadKeys.UnknownPerson,
        ReadVerdict.UnknownDocument => ReadKeys.UnknownDocument,
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null),
    };
}
