namespace TalroVia.Presentation.Licensing;

/// <summary>Why the shop is locked out.</summary>
public enum LicenceLockedOutReason
{
    TrialEnding,
    TrialEnded,
    PaymentNeeded,
    NoLicenceRecord,
    StartsLimitReached,
}
