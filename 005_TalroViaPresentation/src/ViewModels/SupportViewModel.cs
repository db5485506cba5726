using System;
using System.Threading.Tasks;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The SUPPORT tab of the Help screen: the help site, the support email and the support phone,
/// each openable on this computer or copyable, and one status line saying what the last action did.
/// </summary>
public sealed class SupportViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IExternalLauncher launcher;
    private readonly IClipboardWriter clipboard;
    private readonly string version;
    private readonly string deviceId;
    private ResourceKey status;

    public SupportViewModel(
        ILocaliser localiser,
        IExternalLauncher launcher,
        IClipboardWriter clipboard,
        string email,
        string phone,
        string version,
        string deviceId,
        string helpSite = "")
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        this.localiser = localiser;
        this.launcher = launcher;
        this.clipboard = clipboard;
        Email = email ?? string.Empty;
        Phone = phone ?? string.Empty;
        HelpSite = helpSite ?? string.Empty;
        this.version = version ?? string.Empty;
        this.deviceId = deviceId ?? string.Empty;
        Resolve();
    }

    /// <summary>The support email as set; empty when none is.</summary>
    public string Email { get; }

    /// <summary>The support phone as set; empty when none is.</summary>
    public string Phone { get; }

    /// <summary>The help site's address; empty when none is.</summary>
    public string HelpSite { get; }

    public bool HasEmail => SupportLink.LooksLikeEmail(Email);
    public bool HasPhone => SupportLink.LooksLikePhone(Phone);
    public bool HasHelpSite => HelpSiteUri() is not null;

    public string Title { get; private set; } = string.Empty;
    public string HelpSiteTitle { get; private set; } = string.Empty;
    public string HelpSiteText { get; private set; } = string.Empty;
    public string HelpSiteOpenLabel { get; private set; } = string.Empty;
    public string HelpSiteHint { get; private set; } = string.Empty;
    public string EmailLabel { get; private set; } = string.Empty;
    public string EmailHint { get; private set; } = string.Empty;
    public string EmailOpenLabel { get; private set; } = string.Empty;
    public string PhoneLabel { get; private set; } = string.Empty;
    public string PhoneHint { get; private set; } = string.Empty;
    public string WhatsAppLabel { get; private set; } = string.Empty;
    public string CopyLabel { get; private set; } = string.Empty;
    public string BeforeYouContact { get; private set; } = string.Empty;
    public string GoToAboutLabel { get; private set; } = string.Empty;

    /// <summary>The email as shown: the address, or the "not set" words.</summary>
    public string EmailText { get; private set; } = string.Empty;

    /// <summary>The phone as shown: the number, or the "not set" words.</summary>
    public string PhoneText { get; private set; } = string.Empty;

    /// <summary>What the last open or copy did; null before any.</summary>
    public string? Status { get; private set; }

    public bool HasStatus => Status is not null;

    public Task<bool> OpenHelpSiteAsync() => LaunchAsync(HelpSiteUri(), HelpStringKeys.NoBrowser);

    public Task<bool> CopyHelpSiteAsync() => CopyAsync(HelpSite);

    /// <summary>Opens a mail to support whose subject carries this build's version and device, so nobody has to type them.</summary>
    public Task<bool> OpenEmailAsync() =>
        LaunchAsync(SupportLink.TryMailTo(Email, version, deviceId, out Uri? uri) ? uri : null, HelpStringKeys.NoMailClient);

    /// <summary>Opens a WhatsApp chat with support: the app link first, the web link when the app took nothing.</summary>
    public async Task<bool> OpenWhatsAppAsync()
    {
        if (!SupportLink.TryWhatsAppUris(Phone, out Uri? app, out Uri? web))
        {
            Say(HelpStringKeys.ContactUnset);
            return false;
        }

        if (app is not null && launcher.CanLaunch(app) && await launcher.LaunchAsync(app).ConfigureAwait(true))
        {
            Say(default);
            return true;
        }

        return await LaunchAsync(web, HelpStringKeys.NoWhatsApp).ConfigureAwait(true);
    }

    public Task<bool> CopyEmailAsync() => CopyAsync(Email);

    public Task<bool> CopyPhoneAsync() => CopyAsync(Phone);

    protected override void Resolve()
    {
        Title = localiser.Text(HelpStringKeys.SupportTitle);
        HelpSiteTitle = localiser.Text(HelpStringKeys.HelpSiteTitle);
        HelpSiteText = localiser.Text(HelpStringKeys.HelpSiteText);
        HelpSiteOpenLabel = localiser.Text(HelpStringKeys.HelpSiteOpen);
        HelpSiteHint = localiser.Text(HelpStringKeys.HelpSiteHint);
        EmailLabel = localiser.Text(HelpStringKeys.SupportEmailLabel);
        EmailHint = localiser.Text(HelpStringKeys.SupportEmailHint);
        EmailOpenLabel = localiser.Text(HelpStringKeys.SupportEmailOpen);
        PhoneLabel = localiser.Text(HelpStringKeys.SupportPhoneLabel);
        PhoneHint = localiser.Text(HelpStringKeys.SupportPhoneHint);
        WhatsAppLabel = localiser.Text(HelpStringKeys.SupportWhatsApp);
        CopyLabel = localiser.Text(HelpStringKeys.Copy);
        BeforeYouContact = localiser.Text(HelpStringKeys.BeforeYouContact);
        GoToAboutLabel = localiser.Text(HelpStringKeys.GoToAbout);
        EmailText = HasEmail ? Email : localiser.Text(HelpStringKeys.ContactUnset);
        PhoneText = HasPhone ? Phone : localiser.Text(HelpStringKeys.ContactUnset);
        // The status is kept as a key, so a language change re-words the last message.
        Status = status.IsPresent ? localiser.Text(status) : null;
    }

    private Uri? HelpSiteUri() =>
        Uri.TryCreate(HelpSite, UriKind.Absolute, out Uri? uri) && SupportLink.IsPermittedScheme(uri) ? uri : null;

    private async Task<bool> LaunchAsync(Uri? uri, ResourceKey refused)
    {
        if (uri is null)
        {
            Say(HelpStringKeys.ContactUnset);
            return false;
        }

        bool launched = launcher.Classify(uri) == LaunchRefusal.None && await launcher.LaunchAsync(uri).ConfigureAwait(true);
        Say(launched ? default : refused);
        return launched;
    }

    private async Task<bool> CopyAsync(string text)
    {
        if (text.Length == 0)
        {
            Say(HelpStringKeys.ContactUnset);
            return false;
        }

        // The writer reports an unreachable clipboard as false rather than throwing.
        bool written = await clipboard.WriteAsync(text).ConfigureAwait(true);
        Say(written ? HelpStringKeys.Copied : HelpStringKeys.CopyFailed);
        return written;
    }

    private void Say(ResourceKey key)
    {
        status = key;
        Status = key.IsPresent ? localiser.Text(key) : null;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }
}
