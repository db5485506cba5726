using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The device panel under a cart line: carrier lock, PTA, condition, battery health,
/// valid warranties and notices. Read-only — usually empty, and the detail calls for no
/// sub-flow. A view model, not a formatter: the strings depend on the active locale, so
/// <see cref="Resolve"/> reads them once per culture and <see cref="LocalisedViewModel"/> keeps
/// them fresh on a switch.
///
/// <para>Fixed content is <see cref="string.Empty"/> rather than <see langword="null"/>: a
/// string in a compiled binding cannot carry AVLN2000. The flags below say when there is
/// anything to show.</para>
/// </summary>
[EditionFeature(Feature.TradeInLane)]
public sealed class CartLineDeviceViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    /// <summary>
    /// Starts with everything empty or unknown, so a Resolve before the first Bind renders a blank
    /// panel.
    /// </summary>
    private LineDevice facts = new(
        Code: string.Empty, Condition: null, BatteryHealthPercent: null, BatteryCycleCount: null, Note: null,
        CarrierLocked: null, PtaApproved: null, LocksCleared: null, MinimumPrice: null,
        Covers: [], Codes: null);

    public CartLineDeviceViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.localiser = localiser;
        this.formatter = formatter;

        Code = string.Empty;
        ConditionText = string.Empty;
        PtaText = string.Empty;
        BatteryText = string.Empty;
        WarrantyText = string.Empty;
        NoticeText = string.Empty;
    }

    public string Code { get; private set; }

    public string ConditionText { get; private set; }

    /// <summary>A condition is present.</summary>
    public bool HasCondition => ConditionText.Length > 0;

    public string PtaText { get; private set; }

    /// <summary>PTA is approved and said so.</summary>
    public bool HasPta => PtaText.Length > 0;

    public string BatteryText { get; private set; }

    /// <summary>Battery health is known.</summary>
    public bool HasBattery => BatteryText.Length > 0;

    public string WarrantyText { get; private set; }

    /// <summary>A valid cover is present.</summary>
    public bool HasWarranty => WarrantyText.Length > 0;

    public string NoticeText { get; private set; }

    /// <summary>A notice is due.</summary>
    public bool HasNotice => NoticeText.Length > 0;

    /// <summary>The focused line, so its panel reads stronger than the rest.</summary>
    public bool IsSelected { get; private set; }

    /// <summary>Fixes the facts the panel renders, for the focused line or the whole cart.</summary>
    public void Bind(LineDevice device, bool isSelected)
    {
        ArgumentNullException.ThrowIfNull(device);

        facts = device;
        IsSelected = isSelected;
        // Re-renders at once instead of waiting for the next culture switch.
        Refresh();
    }

    protected override void Resolve()
    {
        // Built on each Resolve so condition names come from the current culture.
        DeviceFactsFormatter deviceFacts = new(localiser, formatter);

        Code = facts.Code;

        // Enum.IsDefined drops a condition code outside DeviceCondition, so the panel shows
        // nothing rather than a raw number and HasCondition stays false.
        ConditionText = facts.Condition is { } condition && Enum.IsDefined((DeviceCondition)condition)
            ? deviceFacts.ConditionName((DeviceCondition)condition)
            : string.Empty;

        // Only a confirmed approval is shown; false and null both leave the text empty, and the
        // missing approval surfaces in the notices instead.
        PtaText = facts.PtaApproved == true
            ? localiser.Text(DeviceStringKeys.LabelPtaApproved)
            : string.Empty;

        // Stored as a whole percent, so 87 becomes 0.87m before the formatter renders it in the
        // active culture.
        BatteryText = facts.BatteryHealthPercent is { } health
            ? localiser.Text(CounterDeviceStringKeys.Battery, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["percent"] = formatter.Percent(health / 100m),
            })
            : string.Empty;

        // One line per cover; with no covers Join yields an empty string, which turns HasWarranty
        // off.
        WarrantyText = string.Join(
            '\n',
            facts.Covers
                .Select(cover => localiser.Text(CounterDeviceStringKeys.WarrantyTo, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = WarrantyCoverNames.Of(localiser, cover.Name),
                    ["date"] = formatter.BusinessDate(cover.EndsOn),
                })));

        // Empty when no notice is due, which clears HasNotice.
        NoticeText = string.Join('\n', Notices());
    }

    private IEnumerable<string> Notices()
    {
        // Warns only when the device is locked and PTA is not confirmed approved; an explicit
        // false picks the stronger carrier-and-PTA notice, while null (unknown) gets the carrier
        // notice alone.
        if (facts.CarrierLocked == true && facts.PtaApproved != true)
            yield return localiser.Text(facts.PtaApproved == false
                ? CounterDeviceStringKeys.NoticeCarrierPta
                : CounterDeviceStringKeys.NoticeCarrier);

        // Only an explicit false warns; null means the lock check was not recorded and stays
        // silent.
        if (facts.LocksCleared == false)
            yield return localiser.Text(CounterDeviceStringKeys.NoticeLocks);
    }
}
