using TalroVia.Core.Localisation;
using TalroVia.Domain.Licensing;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The appearance of <see cref="Edition"/>, and the licence page's words. A name reads the
/// same wherever it is shown, so the words live here rather than in each screen.
/// Key ids keep the original dotted names.
/// </summary>
public static class LicenceStringKeys
{
    /// <summary>
    /// Edition names read the same on every screen that shows an edition, so screens take these
    /// keys rather than their own.
    /// </summary>
    public static readonly ResourceKey EditionLite = ResourceKey.For("licence.edition.lite");
    public static readonly ResourceKey EditionBasic = ResourceKey.For("licence.edition.basic");
    public static readonly ResourceKey EditionProfessional = ResourceKey.For("licence.edition.professional");

    /// <summary>
    /// The licence page's own heading and labels follow.
    /// </summary>
    public static readonly ResourceKey PageTitle = ResourceKey.For("licence.page.title");
    public static readonly ResourceKey ThisComputer = ResourceKey.For("licence.page.this_computer");
    /// <summary>"Licence" label.</summary>
    public static readonly ResourceKey LabelLicence = ResourceKey.For("licence.page.label.licence");
    /// <summary>"Business" label.</summary>
    public static readonly ResourceKey LabelBusiness = ResourceKey.For("licence.page.label.business");
    /// <summary>"Subscriptions" label.</summary>
    public static readonly ResourceKey LabelSubscriptions = ResourceKey.For("licence.page.label.subscriptions");
    /// <summary>
    /// Header states for the licence; exactly one applies to a computer at a time.
    /// </summary>
    public static readonly ResourceKey StateNone = ResourceKey.For("licence.page.state.none");
    /// <summary>"Trial · N days remaining".</summary>
    public static readonly ResourceKey StateTrial = ResourceKey.For("licence.page.state.trial");
    /// <summary>"Trial ended · N days ago".</summary>
    public static readonly ResourceKey StateTrialEnded = ResourceKey.For("licence.page.state.trial_ended");
    /// <summary>
    /// Paid, inactive, wrong edition and update required are the remaining header states beside
    /// none and the trial states.
    /// </summary>
    public static readonly ResourceKey StatePaid = ResourceKey.For("licence.page.state.paid");
    public static readonly ResourceKey StateInactive = ResourceKey.For("licence.page.state.inactive");
    public static readonly ResourceKey StateWrongEdition = ResourceKey.For("licence.page.state.wrong_edition");
    public static readonly ResourceKey StateUpdateRequired = ResourceKey.For("licence.page.state.update_required");
    /// <summary>
    /// Side note shown on the licence page.
    /// </summary>
    public static readonly ResourceKey AsideReady = ResourceKey.For("licence.page.aside");
    /// <summary>"No active subscriptions" muted value.</summary>
    public static readonly ResourceKey SubscriptionsNone = ResourceKey.For("licence.page.subscriptions.none");
    /// <summary>Note on a paid subscription row.</summary>
    public static readonly ResourceKey SubscriptionPaid = ResourceKey.For("licence.page.subscription.paid");
    /// <summary>Warn note on a subscription in grace.</summary>
    public static readonly ResourceKey SubscriptionGrace = ResourceKey.For("licence.page.subscription.grace");
    /// <summary>Danger note on an ended subscription.</summary>
    public static readonly ResourceKey SubscriptionEnded = ResourceKey.For("licence.page.subscription.ended");
    /// <summary>
    /// Names of the known subscriptions; any subscription that has no name of its own here falls to
    /// the unknown key.
    /// </summary>
    public static readonly ResourceKey SubscriptionFbr = ResourceKey.For("licence.subscription.fbr");
    public static readonly ResourceKey SubscriptionPra = ResourceKey.For("licence.subscription.pra");
    public static readonly ResourceKey SubscriptionFoodpanda = ResourceKey.For("licence.subscription.foodpanda");
    public static readonly ResourceKey SubscriptionCloudSync = ResourceKey.For("licence.subscription.cloud_sync");
    public static readonly ResourceKey SubscriptionUnknown = ResourceKey.For("licence.subscription.unknown");
    /// <summary>
    /// The manual check button's label.
    /// </summary>
    public static readonly ResourceKey CheckNow = ResourceKey.For("licence.page.check_now");
    /// <summary>"Computer" label variant.</summary>
    public static readonly ResourceKey LabelComputer = ResourceKey.For("licence.page.label.computer");
    /// <summary>
    /// Computer by number, and a second form for when the computer has a name.
    /// </summary>
    public static readonly ResourceKey ComputerNumber = ResourceKey.For("licence.page.computer");
    public static readonly ResourceKey ComputerNamed = ResourceKey.For("licence.page.computer_named");

    // Activation-confirmation gate: the one mechanical fact, then the account.
    /// <summary>Header state, the countdown to the confirmation deadline.</summary>
    public static readonly ResourceKey StateConfirm = ResourceKey.For("licence.page.state.confirm");
    /// <summary>Header state once the confirmation deadline has passed.</summary>
    public static readonly ResourceKey StateConfirmLapsed = ResourceKey.For("licence.page.state.confirm_lapsed");
    /// <summary>
    /// These confirmation keys live under the access prefix rather than licence, so keep their ids
    /// as they stand when moving them.
    /// </summary>
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("access.confirm.title");
    public static readonly ResourceKey ConfirmBody = ResourceKey.For("access.confirm.body");
    /// <summary>The phrase saying how far away the deadline is.</summary>
    public static readonly ResourceKey ConfirmCountdown = ResourceKey.For("access.confirm.countdown");
    /// <summary>The countdown's today face.</summary>
    public static readonly ResourceKey ConfirmCountdownToday = ResourceKey.For("access.confirm.countdown_today");
    /// <summary>The countdown's tomorrow face.</summary>
    public static readonly ResourceKey ConfirmCountdownTomorrow = ResourceKey.For("access.confirm.countdown_tomorrow");
    /// <summary>The countdown's lapsed face.</summary>
    public static readonly ResourceKey ConfirmLapsed = ResourceKey.For("access.confirm.lapsed");
    /// <summary>
    /// Outcomes of the confirmation attempt, from waiting through each failure to closing the
    /// dialog.
    /// </summary>
    public static readonly ResourceKey ConfirmWaiting = ResourceKey.For("access.confirm.waiting");
    public static readonly ResourceKey ConfirmConfirmed = ResourceKey.For("access.confirm.confirmed");
    public static readonly ResourceKey ConfirmDifferentAccount = ResourceKey.For("access.confirm.different_account");
    public static readonly ResourceKey ConfirmNoLink = ResourceKey.For("access.confirm.no_link");
    public static readonly ResourceKey ConfirmSignInFailed = ResourceKey.For("access.confirm.sign_in_failed");
    public static readonly ResourceKey ConfirmUnavailable = ResourceKey.For("access.confirm.unavailable");
    public static readonly ResourceKey ConfirmUnreachable = ResourceKey.For("access.confirm.unreachable");
    public static readonly ResourceKey ConfirmRefused = ResourceKey.For("access.confirm.refused");
    public static readonly ResourceKey ConfirmClose = ResourceKey.For("access.confirm.close");
}
