/*
 * Holds the resource keys for the help and support page, its about panel and the update check, as
 * static fields built once by ResourceKey.For. The key strings do not all share one prefix: they
 * sit under shell.navigation., help., support., about. and update. Callers look them up through
 * ILocaliser like any other key.
 */
namespace TalroVia.Presentation.Localisation;

public static class HelpStringKeys
{
    // Help & support page (slice 3) --------------------------------
    public static readonly ResourceKey Navigation = ResourceKey.For("shell.navigation.help");
    /// <summary>
    /// The page's title and tab keys sit under help. The content keys below use support. and about.
    /// instead, so a search by a single prefix will not find them all.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("help.title");
    public static readonly ResourceKey TabSupport = ResourceKey.For("help.tab.support");
    public static readonly ResourceKey TabAbout = ResourceKey.For("help.tab.about");

    /// <summary>
    /// Each contact route has its own title, text, action and hint keys. NoBrowser belongs to the
    /// help-site route, even though its field name does not say so.
    /// </summary>
    public static readonly ResourceKey HelpSiteTitle = ResourceKey.For("support.help_site.title");
    public static readonly ResourceKey HelpSiteText = ResourceKey.For("support.help_site.text");
    public static readonly ResourceKey HelpSiteOpen = ResourceKey.For("support.help_site.open");
    public static readonly ResourceKey HelpSiteHint = ResourceKey.For("support.help_site.hint");
    public static readonly ResourceKey NoBrowser = ResourceKey.For("support.help_site.no_browser");

    public static readonly ResourceKey SupportTitle = ResourceKey.For("support.title");
    /// <summary>
    /// The email and phone routes each have a label, a hint and an action key. The phone route's
    /// action key, SupportWhatsApp, ends in whatsapp rather than open.
    /// </summary>
    public static readonly ResourceKey SupportEmailLabel = ResourceKey.For("support.email.label");
    public static readonly ResourceKey SupportEmailHint = ResourceKey.For("support.email.hint");
    public static readonly ResourceKey SupportEmailOpen = ResourceKey.For("support.email.open");
    public static readonly ResourceKey SupportPhoneLabel = ResourceKey.For("support.phone.label");
    public static readonly ResourceKey SupportPhoneHint = ResourceKey.For("support.phone.hint");
    public static readonly ResourceKey SupportWhatsApp = ResourceKey.For("support.phone.whatsapp");

    /// <summary>
    /// CopyNamed is a separate key from Copy. Copied and CopyFailed give the two outcomes of a
    /// copy.
    /// </summary>
    public static readonly ResourceKey Copy = ResourceKey.For("support.copy");
    public static readonly ResourceKey CopyNamed = ResourceKey.For("support.copy.named");
    public static readonly ResourceKey Copied = ResourceKey.For("support.copied");
    public static readonly ResourceKey CopyFailed = ResourceKey.For("support.copy.failed");

    /// <summary>
    /// These field names differ from their key strings, which both end in no_handler under
    /// support.email. and support.phone. Look them up in the resources by the key string.
    /// </summary>
    public static readonly ResourceKey NoMailClient = ResourceKey.For("support.email.no_handler");
    public static readonly ResourceKey NoWhatsApp = ResourceKey.For("support.phone.no_handler");

    /// <summary>
    /// ContactUnset has its own hint key.
    /// </summary>
    public static readonly ResourceKey ContactUnset = ResourceKey.For("support.unset");
    public static readonly ResourceKey ContactUnsetHint = ResourceKey.For("support.unset.hint");
    public static readonly ResourceKey BeforeYouContact = ResourceKey.For("support.before_contact");
    public static readonly ResourceKey GoToAbout = ResourceKey.For("support.go_to_about");

    /// <summary>
    /// Each about row has its own label key. AboutRecordCountsValue is a separate key for the value
    /// shown beside AboutRecordCounts.
    /// </summary>
    public static readonly ResourceKey AboutTitle = ResourceKey.For("about.title");
    public static readonly ResourceKey AboutVersion = ResourceKey.For("about.version");
    public static readonly ResourceKey AboutBuild = ResourceKey.For("about.build");
    public static readonly ResourceKey AboutDataLocation = ResourceKey.For("about.data_location");
    public static readonly ResourceKey AboutDatabaseSize = ResourceKey.For("about.database_size");
    public static readonly ResourceKey AboutRecordCounts = ResourceKey.For("about.record_counts");
    public static readonly ResourceKey AboutRecordCountsValue = ResourceKey.For("about.record_counts.value");
    /// <summary>
    /// AboutFigureUnreadable, AboutCounting and AboutUnavailable are separate keys, so each kind of
    /// missing figure can have its own wording.
    /// </summary>
    public static readonly ResourceKey AboutFigureUnreadable = ResourceKey.For("about.figure.unreadable");
    public static readonly ResourceKey AboutLicence = ResourceKey.For("about.licence");
    public static readonly ResourceKey AboutDevice = ResourceKey.For("about.device");
    public static readonly ResourceKey AboutLastBackup = ResourceKey.For("about.last_backup");
    /// <summary>
    /// AboutNeverBackedUp extends AboutLastBackup's key with .never, so about.last_backup is both a
    /// key and a prefix.
    /// </summary>
    public static readonly ResourceKey AboutNeverBackedUp = ResourceKey.For("about.last_backup.never");
    public static readonly ResourceKey AboutCounting = ResourceKey.For("about.counting");
    public static readonly ResourceKey AboutCopyAll = ResourceKey.For("about.copy_all");
    public static readonly ResourceKey AboutUnavailable = ResourceKey.For("about.unavailable");

    // Updates (slice 4) --------------------------------------------
    public static readonly ResourceKey UpdateTitle = ResourceKey.For("update.title");
    public static readonly ResourceKey UpdateCheck = ResourceKey.For("update.check");
    public static readonly ResourceKey UpdateInstall = ResourceKey.For("update.install");
    public static readonly ResourceKey UpdateChecking = ResourceKey.For("update.checking");
    public static readonly ResourceKey UpdateUpToDate = ResourceKey.For("update.up_to_date");
    public static readonly ResourceKey UpdateUnreachable = ResourceKey.For("update.unreachable");
    /// <summary>
    /// Each failed update check has its own key rather than one message with a filled-in reason. A
    /// new failure kind needs its own field here.
    /// </summary>
    public static readonly ResourceKey UpdateUntrusted = ResourceKey.For("update.untrusted");
    public static readonly ResourceKey UpdateMalformed = ResourceKey.For("update.malformed");
    public static readonly ResourceKey UpdateNotARelease = ResourceKey.For("update.not_a_release");
    public static readonly ResourceKey UpdateDownloadFailed = ResourceKey.For("update.download_failed");
    public static readonly ResourceKey UpdateSignatureRejected = ResourceKey.For("update.signature_rejected");
    public static readonly ResourceKey UpdateNotOffered = ResourceKey.For("update.not_offered");
}
