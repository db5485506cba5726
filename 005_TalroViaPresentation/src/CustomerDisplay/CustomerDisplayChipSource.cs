using System;
using System.Threading;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The status strip's item for the customer display. It is plural from the day it was written: the
/// strip takes every source it is given and lays them out side by side, each owning its own key — so a
/// second chip is a second source in the wiring, not an edit to this one.
/// </summary>
/// <remarks>
/// <para>
/// <b>"Off" is a row, not an absence.</b> The obvious rule — no control, no status line — would make
/// the chip read as broken on every till without one, which is most of them. It says so, so the
/// setting and this line agree about what the customer will and will not see.
/// </para>
/// <para>
/// The chip does not disable itself while a sale is on the table, and that is a decision rather than an
/// oversight. The screen is drawn from whatever is in the cart, so an edit made without it changes
/// nothing the customer would see — but that equivalence is not obvious from the chip's side, and
/// "greyed out" reads as "nothing will happen", which is the exact misreading the explanation exists to
/// remove.
/// </para>
/// </remarks>
[EditionFeature(Feature.CustomerDisplayScreen)]
public sealed class CustomerDisplayChipSource : IStatusChipSource
{
    /// <summary>The registry key. Existing keepers' saved orders name it by this string — renaming it quietly un-ticks the chip on every till that has one, which is the one mistake this key must never make.</summary>
    public const string ChipKey = "customer_display";

    /// <summary>
    /// The callbacks are read on every Read and every CanActivate call, never cached, so the chip
    /// always reflects the shell's current state.
    /// </summary>
    private readonly ILocaliser localiser;
    private readonly Func<CustomerDisplayStanding> standing;
    private readonly Func<bool> open;
    private readonly Func<bool> mayOpen;

    /// <summary>
    /// Builds one over what the shell already holds. Every collaborator is a callback rather than the
    /// services themselves, because the chip is mounted once and the shell reshapes the till around
    /// it.
    /// </summary>
    public CustomerDisplayChipSource(
        ILocaliser localiser,
        Func<CustomerDisplayStanding> standing,
        Func<bool> open,
        Func<bool> mayOpen)
    {
        // Checked here so that a bad wiring fails when the chip is mounted, not when the strip
        // first reads it.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(standing);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(mayOpen);

        this.localiser = localiser;
        this.standing = standing;
        this.open = open;
        this.mayOpen = mayOpen;
    }

    /// <inheritdoc/>
    public string Key => ChipKey;

    /// <inheritdoc/>
    public bool CanActivate => mayOpen();

    /// <inheritdoc/>
    public StatusChipReading Read() => standing() switch
    {
        CustomerDisplayStanding.On => Reading(
            StatusChipStringKeys.CustomerDisplayOn,
            StatusChipStringKeys.CustomerDisplayOnTip,
            StatusChipTone.Good),
        // The saved choice names a screen that is not (or not any longer) attached. Warning, not
        // Good: the setting and the screen disagree, so a sale today cannot show what the till is
        // configured to show.
        CustomerDisplayStanding.NoScreen => Reading(
            StatusChipStringKeys.CustomerDisplayNoScreen,
            StatusChipStringKeys.CustomerDisplayNoScreenTip,
            StatusChipTone.Warning),
        CustomerDisplayStanding.Unreachable => Reading(
            StatusChipStringKeys.CustomerDisplayUnreachable,
            StatusChipStringKeys.CustomerDisplayUnreachableTip,
            StatusChipTone.Warning),
        // A screen is chosen and open, but it is the merchant's own display — the customer is still
        // not being shown their sale. Warning, not Good: it is "on" as a setting, not as a fact.
        CustomerDisplayStanding.OnMainDisplay => Reading(
            StatusChipStringKeys.CustomerDisplayMainDisplay,
            StatusChipStringKeys.CustomerDisplayMainDisplayTip,
            StatusChipTone.Warning),
        _ => Reading(
            StatusChipStringKeys.CustomerDisplayOff,
            StatusChipStringKeys.CustomerDisplayOffTip,
            StatusChipTone.Neutral),
    };

    /// <inheritdoc/>
    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        // The callback's bool result is discarded; the chip does no waiting and reports no outcome
        // of its own.
        open();
        return Task.CompletedTask;
    }

    private StatusChipReading Reading(ResourceKey text, ResourceKey tooltip, StatusChipTone tone) =>
        new(
            Visible: true,
            Glyph: Symbol.Desktop,
            Text: localiser.Text(text),
            Tooltip: localiser.Text(tooltip),
            Tone: tone);
}
