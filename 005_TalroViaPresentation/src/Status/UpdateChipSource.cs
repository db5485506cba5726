using FluentIcons.Common;
using TalroVia.Application.Updates;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Status;

/// <summary>
/// The status chip that tells the cashier an update is offered; pressing it opens the update page.
/// </summary>
public sealed class UpdateChipSource : IStatusChipSource
{
    /// <summary>
    /// Exposed as the key this source claims; any other source that used the same key would claim
    /// this chip's key.
    /// </summary>
    public const string ChipKey = "update";

    private readonly IUpdateFlow flow;
    private readonly ILocaliser localiser;
    /// <summary>
    /// The bool result of open is ignored; a press completes at once whether or not the page
    /// opened.
    /// </summary>
    private readonly Func<bool> open;

    public UpdateChipSource(IUpdateFlow flow, ILocaliser localiser, Func<bool> open)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(open);

        this.flow = flow;
        this.localiser = localiser;
        this.open = open;
    }

    public string Key => ChipKey;

    /// <summary>
    /// Always true, because the chip can be pressed whenever it is shown.
    /// </summary>
    public bool CanActivate => true;

    /// <remarks>
    /// Shown only while the flow says the notice should show and an offer exists.
    /// </remarks>
    public StatusChipReading Read()
    {
        // Both conditions must hold; ShouldShowNotice alone hides the chip even when an offer
        // exists.
        if (!flow.ShouldShowNotice() || flow.Snapshot.Offer is not { } offer)
        {
            return StatusChipReading.Hidden;
        }

        // One variable set serves both the text and the tooltip, so both can name the offered
        // version.
        var vars = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["version"] = offer.Version
        };

        // The chip names the offer in the ready card's own headline; update.chip words the installed copy.
        return new StatusChipReading(
            Visible: true,
            Glyph: Symbol.ArrowUpload,
            Text: localiser.Text(UpdateStringKeys.ReadyTitle, vars),
            Tooltip: localiser.Text(UpdateStringKeys.ChipTip, vars),
            Tone: StatusChipTone.Neutral);
    }

    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        open();

        return Task.CompletedTask;
    }
}
