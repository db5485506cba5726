/*
 * Holds the catalogue keys for the first-install sign-up wizard, one static readonly ResourceKey
 * per string, each built once by ResourceKey.For from a dotted name under the signup prefix. The
 * fields fall into groups: the step-indicator labels, the panel 1, 1a, 1b and 1c texts, the
 * notices, the copyable support messages and the browser fallback. The group a key belongs to in
 * the catalogue comes from the second segment of its dotted name, not from the heading it sits
 * under here, and a few fields sit under one heading while carrying another group's name.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The first-install sign-up wizard's string keys — its own family, distinct from
/// <see cref="FirstRunRegistrationStringKeys"/>.
/// </summary>
public static class SignUpStringKeys
{
    // Step-indicator labels.
    public static readonly ResourceKey StepGoogle = ResourceKey.For("signup.step.google");
    /// <summary>
    /// Code looks strings up by the dotted name passed to ResourceKey.For, not by the field name,
    /// so renaming a field keeps its catalogue entry, while editing the string needs a matching
    /// catalogue entry.
    /// </summary>
    public static readonly ResourceKey StepBusinessType = ResourceKey.For("signup.step.business_type");
    public static readonly ResourceKey StepCountry = ResourceKey.For("signup.step.country");
    public static readonly ResourceKey StepBusiness = ResourceKey.For("signup.step.business");
    public static readonly ResourceKey StepAdministrator = ResourceKey.For("signup.step.administrator");
    // Panel 1.
    public static readonly ResourceKey P1Heading = ResourceKey.For("signup.p1.heading");
    /// <summary>
    /// Each panel 1 key's dotted name starts with signup.p1, which keeps it apart from the
    /// signup.p1a, signup.p1b and signup.p1c groups below.
    /// </summary>
    public static readonly ResourceKey P1Lede = ResourceKey.For("signup.p1.lede");
    public static readonly ResourceKey P1Disclosure = ResourceKey.For("signup.p1.disclosure");
    public static readonly ResourceKey P1Privacy = ResourceKey.For("signup.p1.privacy");
    public static readonly ResourceKey P1Terms = ResourceKey.For("signup.p1.terms");
    public static readonly ResourceKey P1Offline = ResourceKey.For("signup.p1.offline");
    public static readonly ResourceKey P1Unavailable = ResourceKey.For("signup.p1.unavailable");
    public static readonly ResourceKey P1SignedInAs = ResourceKey.For("signup.p1.signed_in_as");
    public static readonly ResourceKey P1Continue = ResourceKey.For("signup.p1.continue");
    public static readonly ResourceKey P1DifferentAccount = ResourceKey.For("signup.p1.different_account");
    public static readonly ResourceKey P1MasterPc = ResourceKey.For("signup.p1.master_pc");

    // Notices.
    public static readonly ResourceKey NoticeEmailUnverified = ResourceKey.For("signup.notice.email_unverified");
    /// <summary>
    /// These notice keys, and the two declared under the panel 1a heading, all share the
    /// signup.notice name segment.
    /// </summary>
    public static readonly ResourceKey NoticeTokenFailed = ResourceKey.For("signup.notice.token_failed");
    public static readonly ResourceKey NoticeDeviceKey = ResourceKey.For("signup.notice.device_key");
    public static readonly ResourceKey NoticeBlocked = ResourceKey.For("signup.notice.blocked");
    public static readonly ResourceKey NoticeClockWrong = ResourceKey.For("signup.notice.clock_wrong");
    public static readonly ResourceKey NoticeClockFix = ResourceKey.For("signup.notice.clock_fix");
    public static readonly ResourceKey NoticeUpdateRequired = ResourceKey.For("signup.notice.update_required");
    public static readonly ResourceKey NoticeIdentityLost = ResourceKey.For("signup.notice.identity_lost");
    // Panel 1a.
    public static readonly ResourceKey P1aStepsDone = ResourceKey.For("signup.p1a.steps_done");
    /// <summary>
    /// NoticeDetails and NoticeReason are declared among panel 1a's fields but are keyed as
    /// notices, so their catalogue entries sit with the other signup.notice strings.
    /// </summary>
    public static readonly ResourceKey NoticeDetails = ResourceKey.For("signup.notice.details");
    public static readonly ResourceKey NoticeReason = ResourceKey.For("signup.notice.reason");
    public static readonly ResourceKey P1aHeading = ResourceKey.For("signup.p1a.heading");
    public static readonly ResourceKey P1aLede = ResourceKey.For("signup.p1a.lede");
    public static readonly ResourceKey P1aReconfirmNamed = ResourceKey.For("signup.p1a.reconfirm_named");
    public static readonly ResourceKey P1aReconfirm = ResourceKey.For("signup.p1a.reconfirm");
    public static readonly ResourceKey P1aChecking = ResourceKey.For("signup.p1a.checking");
    public static readonly ResourceKey P1aCancel = ResourceKey.For("signup.p1a.cancel");
    public static readonly ResourceKey P1aHelpQuestion = ResourceKey.For("signup.p1a.help_question");
    public static readonly ResourceKey P1aCopyLink = ResourceKey.For("signup.p1a.copy_link");
    public static readonly ResourceKey P1aPaste = ResourceKey.For("signup.p1a.paste");
    public static readonly ResourceKey P1aLinkCopied = ResourceKey.For("signup.p1a.link_copied");
    public static readonly ResourceKey P1aCopyFailed = ResourceKey.For("signup.p1a.copy_failed");


    // Panel 1b (step help).
    public static readonly ResourceKey P1bHeading = ResourceKey.For("signup.p1b.heading");
    public static readonly ResourceKey P1bLede = ResourceKey.For("signup.p1b.lede");
    public static readonly ResourceKey P1bStillStuck = ResourceKey.For("signup.p1b.still_stuck");
    /// <summary>
    /// This key sits under the panel 1b heading but uses the signup.support segment, the same as
    /// SupportMessageLicence further down.
    /// </summary>
    public static readonly ResourceKey SupportMessageStuck = ResourceKey.For("signup.support.message_stuck");
    // Panel 1c.
    public static readonly ResourceKey P1cHeading = ResourceKey.For("signup.p1c.heading");
    /// <summary>
    /// The panel 1c keys use the signup.p1c segment; WhatsApp stays in the key name as written.
    /// </summary>
    public static readonly ResourceKey P1cLede = ResourceKey.For("signup.p1c.lede");
    public static readonly ResourceKey P1cWhatsApp = ResourceKey.For("signup.p1c.whatsapp");
    // The copyable support message about the licence.
    public static readonly ResourceKey SupportMessageLicence = ResourceKey.For("signup.support.message_licence");
    // The browser fallback surface.
    public static readonly ResourceKey BrowserTitle = ResourceKey.For("signup.p1a.browser_title");
    /// <summary>
    /// Both browser fallback keys use the signup.p1a segment, so their catalogue entries are
    /// grouped with panel 1a's strings.
    /// </summary>
    public static readonly ResourceKey BrowserMessage = ResourceKey.For("signup.p1a.browser_message");
    /// <summary>
    /// Declared after the browser fallback keys, but its name uses the signup.p1b segment, so its
    /// catalogue entry is grouped with panel 1b's strings.
    /// </summary>
    public static readonly ResourceKey P1bTrying = ResourceKey.For("signup.p1b.trying");
}
