
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Password recovery's surfaces: P12, the window-wide verification screen (Core
/// pw-recovery.v1 ui.p12.*), and P12b, the same window's input screen for
/// the custodian's own new password (ui.p12b.*). Mirrored literally because the recovery
/// copy — unlike every other subsystem's — lives inside the UniFFI-safe projection envelope
/// rather than as top-level payload fields. Words and layout follow the shared recovery
/// mockup (ui.p12-verification / ui.p12b-password); the window surface lands first, with the
/// logged-out <c>--dev-password-reset</c> bind as chrome-safe development scaffolding.
/// </summary>
public static class PasswordRecoveryStringKeys
{
    /// <summary>
    /// The p12 keys belong to the verification screen and the p12b keys to the new-password input
    /// screen; the prefix in each key id must match the screen that renders it.
    /// </summary>
    public static readonly ResourceKey P12Heading = ResourceKey.For("pwrecovery.p12.heading");
    public static readonly ResourceKey P12Body = ResourceKey.For("pwrecovery.p12.body");
    public static readonly ResourceKey P12Reassurance = ResourceKey.For("pwrecovery.p12.reassurance");
    public static readonly ResourceKey P12Waiting = ResourceKey.For("pwrecovery.p12.waiting");
    public static readonly ResourceKey P12Offline = ResourceKey.For("pwrecovery.p12.offline");
    public static readonly ResourceKey P12Unavailable = ResourceKey.For("pwrecovery.p12.unavailable");
    public static readonly ResourceKey P12NoAccount = ResourceKey.For("pwrecovery.p12.no_account");
    public static readonly ResourceKey P12Different = ResourceKey.For("pwrecovery.p12.different");
    public static readonly ResourceKey P12Expired = ResourceKey.For("pwrecovery.p12.expired");
    public static readonly ResourceKey P12Cancel = ResourceKey.For("pwrecovery.p12.cancel");
    /// <summary>
    /// Offline, Unavailable, NoAccount, Different and Expired are separate outcomes of
    /// verification, each with its own line rather than one generic failure.
    /// </summary>
    public static readonly ResourceKey P12BrowserNote = ResourceKey.For("pwrecovery.p12.browser_note");
    public static readonly ResourceKey P12OwnerLost = ResourceKey.For("pwrecovery.p12.owner_lost");
    public static readonly ResourceKey P12WhatsApp = ResourceKey.For("pwrecovery.p12.whatsapp");
    public static readonly ResourceKey P12SupportMessage = ResourceKey.For("pwrecovery.p12.support_message");
    /// <summary>
    /// P12b keys reuse the same window, so P12bCancel and P12Cancel stay distinct keys even though
    /// both abandon recovery.
    /// </summary>
    public static readonly ResourceKey P12bHeading = ResourceKey.For("pwrecovery.p12b.heading");
    public static readonly ResourceKey P12bPassword = ResourceKey.For("pwrecovery.p12b.password");
    public static readonly ResourceKey P12bConfirm = ResourceKey.For("pwrecovery.p12b.confirm");
    public static readonly ResourceKey P12bPasswordHint = ResourceKey.For("pwrecovery.p12b.password_hint");
    public static readonly ResourceKey P12bConfirmHint = ResourceKey.For("pwrecovery.p12b.confirm_hint");
    public static readonly ResourceKey P12bSignsInAfter = ResourceKey.For("pwrecovery.p12b.signs_in_after");
    public static readonly ResourceKey P12bSave = ResourceKey.For("pwrecovery.p12b.save");
    public static readonly ResourceKey P12bCancel = ResourceKey.For("pwrecovery.p12b.cancel");
    /// <summary>
    /// Refused, Done and Gone are the three ends of the password save, each shown as its own
    /// message.
    /// </summary>
    public static readonly ResourceKey P12bRefused = ResourceKey.For("pwrecovery.p12b.refused");
    public static readonly ResourceKey P12bDone = ResourceKey.For("pwrecovery.p12b.done");
    public static readonly ResourceKey P12bGone = ResourceKey.For("pwrecovery.p12b.gone");
}
