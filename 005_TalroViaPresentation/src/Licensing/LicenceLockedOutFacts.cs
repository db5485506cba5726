using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// What the locked-out screen needs to say to a shopkeeper whose entitlement
/// could not be proved.
/// </summary>
/// <remarks>
/// "Your licence has expired" and "no licence before" are the same sentence
/// shown twice, and the second one is false - a person who never subscribed did
/// not let one lapse. <see cref="Reason"/> is what makes the difference between
/// the screen that says <i>re-link this computer</i> and the one that says
/// <i>call us, you have been locked out since 12 September</i>, and getting the
/// second one wrong sends a happy customer to ask why they paid twice.
/// <para>
/// The two timestamps are endpoints rather than a single "the trial" because
/// they are different facts: one is how long the person had before, the other
/// how long they have waited since.
/// </para>
/// </remarks>
/// <param name="ShopName">The shop, or blank when there is no attested licence to name one.</param>
/// <param name="ShopUid">The shop's UID, for support - absent exactly when the shop name is.</param>
/// <param name="TrialEndedAt">When the trial ended, or <see langword="null"/> when there was never one.</param>
/// <param name="LockedOutAt">
/// When the grace window closed and cloud scanning returned zero, or
/// <see langword="null"/> when it never did - a computer that simply has no way
/// of checking its entitlement is not a locked-out computer, and is not shown as
/// one (spec 21.6 §5e).
/// </param>
/// <param name="Reason">Why this computer is locked where it is.</param>
/// <param name="SupportWhatsApp">The support WhatsApp number, or empty when none is set.</param>
/// <param name="MasterPcName">The licence's owner, for a customer whose second PC is the one that failed.</param>
/// <param name="CanActivateByPhone">Whether this build can take a card number at all (spec 21.5 §3.7d).</param>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed record LicenceLockedOutFacts(
    string ShopName,
    Guid? ShopUid,
    DateTimeOffset? TrialEndedAt,
    DateTimeOffset? LockedOutAt,
    LicenceLockedOutReason Reason,
    string SupportWhatsApp,
    string MasterPcName,
    bool CanActivateByPhone,
    string? ComputerCode = null,
    string? DeviceCode = null,
    string? LocationLine = null)
{
    /// <summary>Gets the last four characters of the computer's own ID, ready to quote.</summary>
    /// <remarks>
    /// Four, because that is what the overlay does (spec 21.2 §10.1) and because a
    /// shopkeeper reading numbers down a phone line will not survive eight of them.
    /// It is blank rather than a guess at an ID that is not here.
    /// </remarks>
    public string? ComputerCode { get; init; } = ComputerCode;

    /// <summary>Gets the licence's device-slot code when this computer has appeared in the read model.</summary>
    public string? DeviceCode { get; init; } = DeviceCode;
}
