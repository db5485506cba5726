/*
 * Supplies the localised text, the grouped support number and two support actions for the
 * foreign-data stop. The constructor fills the text properties through Resolve, which overrides
 * the base class member. The WhatsApp action opens a chat carrying a localised support message.
 * The copy action writes the displayed number to the clipboard and announces only when the write
 * reports success.
 */
namespace TalroVia.Presentation.Access.Finishing;

using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The stop shown before finishing adds a tenant into a database that already
/// holds data, pointing the tenant to support.
/// </summary>
public sealed class ForeignDataNoticeViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IExternalLauncher launcher;
    private readonly IClipboardWriter clipboard;
    private readonly Action<string> announce;

    public ForeignDataNoticeViewModel(
        ILocaliser localiser,
        IExternalLauncher launcher,
        IClipboardWriter clipboard,
        Action<string> announce)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(announce);
        this.localiser = localiser;
        this.launcher = launcher;
        this.clipboard = clipboard;
        this.announce = announce;
        // These are placeholders so the non-nullable properties hold a value before Resolve
        // assigns the real text.
        Heading =
            Body =
            Note =
            WhatsAppLabel =
            CopyLabel = string.Empty;
        // Number keeps the grouped form for display and copying, while the chat call takes the
        // ungrouped digits.
        Number = TelmeZoSupport.Grouped("+15550100123");
        Resolve();
    }

    public string Heading { get; private set; }
    public string Body { get; private set; }
    public string Note { get; private set; }
    public string Number { get; }
    public string WhatsAppLabel { get; private set; }
    public string CopyLabel { get; private set; }

    public Task<bool> OpenWhatsAppAsync() => SignUpSupport.OpenChatAsync(
        launcher,
        "+15550100123",
        localiser.Text(AccessFinishingStringKeys.SupportMessage));

    public async Task CopyNumberAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the announce callback runs
        // there. A false result skips the announcement.
        if (await clipboard.WriteAsync(Number).ConfigureAwait(true))
        {
            announce(localiser.Text(AccessStringKeys.NumberCopied));
        }
    }

    protected override void Resolve()
    {
        Heading = localiser.Text(AccessFinishingStringKeys.ForeignHeading);
        Body = localiser.Text(AccessFinishingStringKeys.ForeignBody);
        Note = localiser.Text(AccessFinishingStringKeys.ForeignNote);
        WhatsAppLabel = localiser.Text(AccessStringKeys.MessageOnWhatsApp);
        CopyLabel = localiser.Text(AccessStringKeys.CopyNumber);
    }
}
