/*
 * Backs the commission card in point-of-sale settings, keeping a saved value and a current value
 * for each of seven settings. The four-argument constructor reads the values in force for the
 * register and calls Discard, so the card opens on them with nothing marked changed. Attach must
 * come next: it hands the host every row with its dirty, differs-from-shipped and reset checks,
 * and until then the row properties are null and edits prompt no host recheck. Collect turns each
 * difference into a change whose callback moves the saved value up to what was sent, and Discard
 * copies saved back into current.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using FluentIcons.Common;
using FluentIcons.Avalonia;
using System.Globalization;
using TalroVia.Application.Input;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;


namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>
/// Settings → Point of sale → Sales: the commission switch, with a choice of how the
/// commission is worked out (by rate or by a flat amount), its detail, whether it is
/// deducted on a return and its hold days. The detail is hidden while the switch is off.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed class SalesCommissionSection : LocalisedViewModel, IPointOfSaleSection
{
    // A rate is held in basis points of a percent: 8% is 800, 37.5% is 3750.
    private const decimal BasisPointsPerPercent = 100m;

    // Ten thousand is 100%.
    private const long MaxBasisPoints = 10000;

    // The hold answers, in whole days and in order.
    private static readonly long[] HoldAnswers = { 0, 7, 14, 30 };

    /// <summary>
    /// Each spec ties a catalog setting id to its label, hint and synonym string keys, all with the
    /// same "selling" value and gated by the commission edition feature; Attach registers each one
    /// with the host.
    /// </summary>
    public static SettingSpec CommissionSpec { get; } = new(SettingsCatalog.SalespersonCommission.Id,
        SalespersonCommissionStringKeys.SetupSwitchLabel, SalespersonCommissionStringKeys.SetupSwitchHint, "selling",
        SalespersonCommissionStringKeys.SetupSwitchSynonyms, Feature: Feature.SalespersonCommission);

    public static SettingSpec RateSpec { get; } = new(SettingsCatalog.CommissionDefaultRate.Id,
        SalespersonCommissionStringKeys.SetupRateLabel, SalespersonCommissionStringKeys.SetupRateHint, "selling",
        SalespersonCommissionStringKeys.SetupRateSynonyms, Feature: Feature.SalespersonCommission);

    // This one has named answers, so it is shown as a choice field.
    public static SettingSpec HoldSpec { get; } = new(SettingsCatalog.CommissionHoldDays.Id,
        SalespersonCommissionStringKeys.SetupHoldLabel, SalespersonCommissionStringKeys.SetupHoldHint, "selling",
        SalespersonCommissionStringKeys.SetupHoldSynonyms, Feature: Feature.SalespersonCommission);

    /// <summary>
    /// The basis is a number: 2 selects the flat amount, and any other value shows the rate box
    /// (see ShowsRate).
    /// </summary>
    public static SettingSpec BasisSpec { get; } = new(SettingsCatalog.CommissionDefaultBasis.Id,
        SalespersonCommissionStringKeys.SetupBasisLabel, SalespersonCommissionStringKeys.SetupBasisHint, "selling",
        SalespersonCommissionStringKeys.SetupBasisSynonyms, Feature: Feature.SalespersonCommission);

    public static SettingSpec FlatSpec { get; } = new(SettingsCatalog.CommissionDefaultFlat.Id,
        SalespersonCommissionStringKeys.SetupFlatLabel, SalespersonCommissionStringKeys.SetupFlatHint, "selling",
        SalespersonCommissionStringKeys.SetupFlatSynonyms, Feature: Feature.SalespersonCommission);

    public static SettingSpec DeductRateSpec { get; } = new(SettingsCatalog.CommissionDeductRateOnReturn.Id,
        SalespersonCommissionStringKeys.SetupDeductRateLabel, SalespersonCommissionStringKeys.SetupDeductRateHint, "selling",
        SalespersonCommissionStringKeys.SetupDeductRateSynonyms, Feature: Feature.SalespersonCommission);

    public static SettingSpec DeductFlatSpec { get; } = new(SettingsCatalog.CommissionDeductFlatOnReturn.Id,
        SalespersonCommissionStringKeys.SetupDeductFlatLabel, SalespersonCommissionStringKeys.SetupDeductFlatHint, "selling",
        SalespersonCommissionStringKeys.SetupDeductFlatSynonyms, Feature: Feature.SalespersonCommission);

    /// <summary>
    /// Specs returns this one shared list for every instance; its order is not the order in which
    /// Attach registers the rows.
    /// </summary>
    public static IReadOnlyList<SettingSpec> AllSpecs { get; } = new[]
    {
        CommissionSpec, BasisSpec, RateSpec, FlatSpec, HoldSpec, DeductRateSpec, DeductFlatSpec
    };

    private readonly ILocaliser localiser;
    /// <summary>
    /// Used to write the saved rate and flat amount as box text, and its profile supplies the
    /// currency the flat box is read in.
    /// </summary>
    private readonly IValueFormatter formatter;

    // Saved and current, as plain values.
    private bool switchSaved, switchCurrent;
    /// <summary>
    /// The rate and the flat amount keep only a saved value: their current value is whatever the
    /// box text reads as, through TryReadRate and TryReadFlat.
    /// </summary>
    private long rateSavedBp, basisSaved, basisCurrent;
    private long flatSavedE4;
    private bool deductRateSaved, deductRateCurrent;
    private bool deductFlatSaved, deductFlatCurrent;
    /// <summary>
    /// Set through HoldChoice, whose answers are 0, 7, 14 and 30 days.
    /// </summary>
    private long holdSavedDays, holdCurrentDays;
    /// <summary>
    /// Null until Attach, so every host?.Reevaluate before then does nothing.
    /// </summary>
    private IPointOfSaleSectionHost? host;

    public IReadOnlyList<SettingSpec> Specs => AllSpecs;
    public Control View { get; }
    /// <summary>
    /// Set only by Attach, so bindings see null until it runs.
    /// </summary>
    public SettingRowViewModel CommissionRow { get; private set; } = null!;
    public SettingRowViewModel RateRow { get; private set; } = null!;
    /// <summary>
    /// The box text is the current rate; there is no separate current field for it.
    /// </summary>
    public InputField RateField { get; }
    public SettingRowViewModel BasisRow { get; private set; } = null!;
    public ChoiceField BasisChoice { get; }
    public SettingRowViewModel FlatRow { get; private set; } = null!;
    public InputField FlatField { get; }
    /// <summary>
    /// Built once from the formatter in the constructor.
    /// </summary>
    public MoneyAffix FlatAffix { get; }
    public SettingRowViewModel DeductRateRow { get; private set; } = null!;
    public SettingRowViewModel DeductFlatRow { get; private set; } = null!;

    // Two plain switches, so two switch rows rather than another choice.
    public bool DeductRateOnReturn
    {
        get => deductRateCurrent;
        set
        {
            // The guard keeps a repeated set from raising a notification or a host recheck; the
            // host then asks the isDirty check registered in Attach.
            if (deductRateCurrent == value) return;
            deductRateCurrent = value;
            Notify(nameof(DeductRateOnReturn));
            host?.Reevaluate();
        }
    }

    public bool DeductFlatOnReturn
    {
        get => deductFlatCurrent;
        set
        {
            if (deductFlatCurrent == value) return;
            deductFlatCurrent = value;
            Notify(nameof(DeductFlatOnReturn));
            host?.Reevaluate();
        }
    }
    public SettingRowViewModel HoldRow { get; private set; } = null!;
    public ChoiceField HoldChoice { get; }

    /// <summary>
    /// Builds the boxes and choices while every saved value is still zero or false; the
    /// four-argument constructor fills them in afterwards.
    /// </summary>
    public SalesCommissionSection(ILocaliser localiser, IValueFormatter formatter)
    {

        // The rate and flat boxes show their saved value the way a user types it.
        RateField = new InputField(InputRules.Percent(formatter.Profile), localiser) { Text = RateText(rateSavedBp) };
        // Both boxes start empty: the saved values are still zero, and RateText and FlatText
        // return an empty string for zero without touching the formatter field, which is assigned
        // just below. Moving these lines or starting from a non-zero value would change that.
        FlatField = new InputField(InputRules.Money(formatter.Profile), localiser) { Text = FlatText(flatSavedE4) };
        FlatAffix = MoneyAffix.From(formatter);
        this.localiser = localiser;
        this.formatter = formatter;
        // Any property change on either box makes the host recheck the section.
        RateField.PropertyChanged += (_, _) => host?.Reevaluate();
        FlatField.PropertyChanged += (_, _) => host?.Reevaluate();

        // Title and RateUnit come from the localiser, which was stored two lines up.
        Notify(nameof(Title));
        Notify(nameof(RateUnit));

        // The two ways the commission is worked out.
        BasisChoice = new ChoiceField(
            () => basisCurrent.ToString(CultureInfo.InvariantCulture),
            value =>
            {
                // The choice hands back the invariant string it was synced with: "2" parses to 2,
                // which hides the rate box and shows the flat box, so both visibility flags are
                // raised.
                basisCurrent = long.Parse(value, CultureInfo.InvariantCulture);
                Notify(nameof(ShowsRate));
                Notify(nameof(ShowsFlat));
                host?.Reevaluate();
            });
        // The synced values "1" and "2" must match the getter's invariant ToString of basisCurrent
        // for a selection to show.
        SyncBasisChoices();

        HoldChoice = new ChoiceField(
            () => holdCurrentDays.ToString(CultureInfo.InvariantCulture),
            value =>
            {
                // "14" parses to 14 days; the hold has no other visible effect, so only the host
                // is asked to recheck.
                holdCurrentDays = long.Parse(value, CultureInfo.InvariantCulture);
                host?.Reevaluate();
            });

        SyncHoldChoices();
        // The card is created once both choices are filled, with this section as its data context.
        View = new SalesCommissionSettingsCard { DataContext = this };

        // The rows are still null here; Attach raises these notifications again once they are set.
        Notify(nameof(CommissionRow));
        Notify(nameof(BasisRow));
        Notify(nameof(RateRow));
        Notify(nameof(FlatRow));
        Notify(nameof(DeductRateRow));
        Notify(nameof(DeductFlatRow));
        Notify(nameof(HoldRow));
    }


    /// <summary>
    /// Starts the section from the settings in force for this register: the saved values are read
    /// once here, so the boxes and choices open on them and nothing reads as changed.
    /// </summary>
    public SalesCommissionSection(ILocaliser localiser, SettingsService settings, SettingScopeContext context, IValueFormatter formatter)
        : this(localiser, formatter)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Each Effective call reads the value in force for this scope context; the context is
        // passed by read-only reference.
        switchSaved = settings.Effective(SettingsCatalog.SalespersonCommission, in context).Value;
        rateSavedBp = settings.Effective(SettingsCatalog.CommissionDefaultRate, in context).Value;
        basisSaved = settings.Effective(SettingsCatalog.CommissionDefaultBasis, in context).Value;
        flatSavedE4 = settings.Effective(SettingsCatalog.CommissionDefaultFlat, in context).Value;
        deductRateSaved = settings.Effective(SettingsCatalog.CommissionDeductRateOnReturn, in context).Value;
        deductFlatSaved = settings.Effective(SettingsCatalog.CommissionDeductFlatOnReturn, in context).Value;
        holdSavedDays = settings.Effective(SettingsCatalog.CommissionHoldDays, in context).Value;
        // Discard copies every saved value into the current one and redraws the boxes and choices.
        Discard();
    }

    /// <summary>
    /// Registers every row with the host: whether it differs from its saved value, whether
    /// it differs from the shipped default, and how to return it to that default.
    /// </summary>
    public void Attach(IPointOfSaleSectionHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Stored before registering so the edits from here on prompt a host recheck.
        this.host = host;

        // A switch reset also raises ShowsRate, ShowsFlat and ShowsOptions, because all three read
        // switchCurrent.
        CommissionRow = host.Register(
            CommissionSpec,
            isDirty: () => switchCurrent != switchSaved,
            differsFromShipped: () => switchCurrent != SettingsCatalog.SalespersonCommission.ShippedDefault.AsFlag(),
            reset: () =>
            {
                switchCurrent = SettingsCatalog.SalespersonCommission.ShippedDefault.AsFlag();
                Notify(nameof(CommissionOn));
                Notify(nameof(ShowsRate));
                Notify(nameof(ShowsFlat));
                Notify(nameof(ShowsOptions));
            });
        BasisRow = host.Register(
            BasisSpec,
            isDirty: () => basisCurrent != basisSaved,
            differsFromShipped: () => basisCurrent != SettingsCatalog.CommissionDefaultBasis.ShippedDefault.AsNumber(),
            reset: () =>
            {
                basisCurrent = SettingsCatalog.CommissionDefaultBasis.ShippedDefault.AsNumber();
                // basisCurrent is set before Reselect so the choice rereads the new value through
                // its getter.
                BasisChoice.Reselect();
                Notify(nameof(ShowsRate));
                Notify(nameof(ShowsFlat));
            });

        RateRow = host.Register(
            RateSpec,
            isDirty: IsRateDirty,
            differsFromShipped: () => !TryReadRate(out var basisPoints)
                || basisPoints != SettingsCatalog.CommissionDefaultRate.ShippedDefault.AsNumber(),
            reset: () =>
            {
                // Reset writes text rather than a field, because the box is the current rate;
                // ClearMessage drops any refusal message left from the old text.
                RateField.Text = RateText(SettingsCatalog.CommissionDefaultRate.ShippedDefault.AsNumber());
                RateField.ClearMessage();
            });
        FlatRow = host.Register(
            FlatSpec,
            isDirty: IsFlatDirty,
            differsFromShipped: () => !TryReadFlat(out var flatE4)
                || flatE4 != SettingsCatalog.CommissionDefaultFlat.ShippedDefault.AsNumber(),
            reset: () =>
            {
                // Same as the rate: the flat amount's current value is the box text, so reset
                // rewrites that text.
                FlatField.Text = FlatText(SettingsCatalog.CommissionDefaultFlat.ShippedDefault.AsNumber());
                FlatField.ClearMessage();
            });

        DeductRateRow = host.Register(
            DeductRateSpec,
            isDirty: () => deductRateCurrent != deductRateSaved,
            differsFromShipped: () => deductRateCurrent != SettingsCatalog.CommissionDeductRateOnReturn.ShippedDefault.AsFlag(),
            reset: () =>
            {
                deductRateCurrent = SettingsCatalog.CommissionDeductRateOnReturn.ShippedDefault.AsFlag();
                Notify(nameof(DeductRateOnReturn));
            });
        DeductFlatRow = host.Register(
            DeductFlatSpec,
            isDirty: () => deductFlatCurrent != deductFlatSaved,
            differsFromShipped: () => deductFlatCurrent != SettingsCatalog.CommissionDeductFlatOnReturn.ShippedDefault.AsFlag(),
            reset: () =>
            {
                deductFlatCurrent = SettingsCatalog.CommissionDeductFlatOnReturn.ShippedDefault.AsFlag();
                Notify(nameof(DeductFlatOnReturn));
            });

        HoldRow = host.Register(
            HoldSpec,
            isDirty: () => holdCurrentDays != holdSavedDays,
            differsFromShipped: () => holdCurrentDays != SettingsCatalog.CommissionHoldDays.ShippedDefault.AsNumber(),
            reset: () =>
            {
                holdCurrentDays = SettingsCatalog.CommissionHoldDays.ShippedDefault.AsNumber();
                // As with the basis, the days are set before Reselect so the choice shows the
                // restored answer.
                HoldChoice.Reselect();
            });

        // Notifying again lets bindings made at construction, which saw null, pick up the
        // registered rows.
        Notify(nameof(CommissionRow));
        Notify(nameof(BasisRow));
        Notify(nameof(RateRow));
        Notify(nameof(FlatRow));
        Notify(nameof(DeductRateRow));
        Notify(nameof(DeductFlatRow));
        Notify(nameof(HoldRow));
    }

    /// <summary>
    /// Returns a change for every row that differs, counting each refused entry in
    /// <paramref name="invalid"/>.
    /// </summary>
    public IReadOnlyList<PointOfSaleSectionChange> Collect(ref int invalid)
    {
        // Each differing setting adds at most one change, in the order switch, rate, basis, flat,
        // deduct on rate, deduct on flat, hold.
        var changes = new List<PointOfSaleSectionChange>();
        if (switchCurrent != switchSaved)
        {
            // The wanted value is copied to a local, so the callback stores exactly the value that
            // was sent even if the switch is flipped again before it runs.
            var wanted = switchCurrent;
            changes.Add(new PointOfSaleSectionChange(
                SettingsCatalog.SalespersonCommission,
                SettingValue.FromFlag(wanted),
                () => switchSaved = wanted));
        }

        // An unreadable rate counts as dirty, so it reaches this branch and is counted as invalid
        // instead of being skipped.
        if (IsRateDirty())
        {
            // Check is called before Blocks is read; a change is added only if the text parses
            // within 0 to 100 and the box does not block. Example: saved 0 and box "8" give 800
            // basis points, and the callback sets rateSavedBp to 800.
            RateField.Check();
            if (TryReadRate(out var basisPoints) && !RateField.Blocks)
            {
                changes.Add(new PointOfSaleSectionChange(
                    SettingsCatalog.CommissionDefaultRate,
                    SettingValue.FromNumber(basisPoints),
                    () => rateSavedBp = basisPoints));
            }
            else
            {
                // The counter is passed by reference and only ever increased, so a caller can
                // total refusals across sections; this section adds at most two, one per box.
                invalid++;
            }
        }

        if (basisCurrent != basisSaved)
        {
            var wantedBasis = basisCurrent;
            changes.Add(new PointOfSaleSectionChange(
                SettingsCatalog.CommissionDefaultBasis,
                SettingValue.FromNumber(wantedBasis),
                () => basisSaved = wantedBasis));
        }

        if (IsFlatDirty())
        {
            FlatField.Check();
            // The same two tests as the rate: the amount must be read and be non-negative, and the
            // box must not block.
            if (TryReadFlat(out var flatE4) && !FlatField.Blocks)
            {
                changes.Add(new PointOfSaleSectionChange(
                    SettingsCatalog.CommissionDefaultFlat,
                    SettingValue.FromNumber(flatE4),
                    () => flatSavedE4 = flatE4));
            }
            else
            {
                invalid++;
            }
        }

        if (deductRateCurrent != deductRateSaved)
        {
            var wantedRate = deductRateCurrent;
            changes.Add(new PointOfSaleSectionChange(
                SettingsCatalog.CommissionDeductRateOnReturn,
                SettingValue.FromFlag(wantedRate),
                () => deductRateSaved = wantedRate));
        }

        if (deductFlatCurrent != deductFlatSaved)
        {
            var wantedFlat = deductFlatCurrent;
            changes.Add(new PointOfSaleSectionChange(
                SettingsCatalog.CommissionDeductFlatOnReturn,
                SettingValue.FromFlag(wantedFlat),
                () => deductFlatSaved = wantedFlat));
        }

        if (holdCurrentDays != holdSavedDays)
        {
            var wantedDays = holdCurrentDays;
            changes.Add(new PointOfSaleSectionChange(
                SettingsCatalog.CommissionHoldDays,
                SettingValue.FromNumber(wantedDays),
                () => holdSavedDays = wantedDays));
        }

        // An empty list means nothing differs and nothing was refused.
        return changes;
    }

    /// <summary>Returns every current value to the saved one.</summary>
    public void Discard()
    {
        // Each current value is set before its Reselect or notification, so the view reads the
        // restored value.
        switchCurrent = switchSaved;
        basisCurrent = basisSaved;
        BasisChoice.Reselect();
        deductRateCurrent = deductRateSaved;
        deductFlatCurrent = deductFlatSaved;
        Notify(nameof(CommissionOn));
        Notify(nameof(ShowsRate));
        Notify(nameof(ShowsFlat));
        Notify(nameof(ShowsOptions));
        Notify(nameof(DeductRateOnReturn));
        Notify(nameof(DeductFlatOnReturn));
        // Text is rebuilt from the saved value: a saved 0 becomes an empty box, which TryReadRate
        // reads back as 0, so the row is not dirty afterwards.
        RateField.Text = RateText(rateSavedBp);
        RateField.ClearMessage();
        FlatField.Text = FlatText(flatSavedE4);
        FlatField.ClearMessage();
        // Set before Reselect, as for the basis.
        holdCurrentDays = holdSavedDays;
        HoldChoice.Reselect();
    }

    public bool CommissionOn
    {
        get => switchCurrent;
        set
        {
            // A repeated set returns early, before any notification or host recheck.
            if (switchCurrent == value)
            {
                return;
            }

            switchCurrent = value;
            Notify(nameof(CommissionOn));
            // The rate box, the flat box and the options all depend on the switch, so all three
            // are raised with it.
            Notify(nameof(ShowsRate));
            Notify(nameof(ShowsFlat));
            Notify(nameof(ShowsOptions));
            host?.Reevaluate();
        }
    }

    /// <summary>
    /// The detail rows show only while the switch is on.
    /// </summary>
    public bool ShowsOptions => switchCurrent;

    // The card's title.
    public string Title => localiser.Text(SalespersonCommissionStringKeys.SetupCard);

    // The rate's trailing unit.
    public string RateUnit => localiser.Text(SalespersonCommissionStringKeys.SetupRateUnit);

    // While the switch is on, exactly one of the rate and the flat amount shows.
    public bool ShowsRate => switchCurrent && basisCurrent != 2;
    /// <summary>
    /// With the switch on and basis 2, ShowsFlat is true and ShowsRate false; with basis 1 it is
    /// the reverse; with the switch off both are false.
    /// </summary>
    public bool ShowsFlat => switchCurrent && basisCurrent == 2;

    /// <summary>
    /// Override of the localised base: it re-syncs both choices so their labels come from the
    /// localiser again; the values are unchanged, so the current selection still matches.
    /// </summary>
    protected override void Resolve()
    {
        SyncHoldChoices();
        SyncBasisChoices();
    }

    // The two ways the commission is worked out, in the page's language.
    private void SyncBasisChoices() => BasisChoice.Sync([
        ("1", localiser.Text(SalespersonCommissionStringKeys.SetupBasisPercent), string.Empty),
        ("2", localiser.Text(SalespersonCommissionStringKeys.SetupBasisAmount), string.Empty)]);


    private bool IsFlatDirty()
    {
        // An unreadable or negative amount counts as dirty, so Collect reaches it and counts it as
        // invalid.
        return !TryReadFlat(out var flatE4) || flatE4 != flatSavedE4;
    }

    /// <summary>
    /// Reads the flat-amount box into a non-negative amount. An empty box is zero; an
    /// unreadable or negative amount is refused.
    /// </summary>
    private bool TryReadFlat(out long scaledUnits)
    {
        scaledUnits = 0;
        // Trim makes a box holding only spaces count as empty, which reads as zero, so clearing
        // the box saves no amount.
        if (FlatField.Text.Trim().Length == 0)
        {
            return true;
        }

        // The amount is read in the currency of the formatter's profile; zero is accepted, but a
        // negative amount is refused.
        if (!FlatField.TryGetMoney(formatter.Profile.Currency, out var money) || money.IsNegative)
        {
            return false;
        }

        // The stored number is the money's scaled units, the same form FlatText takes back through
        // Money.FromScaledUnits.
        scaledUnits = money.ScaledUnits;
        return true;
    }

    /// <summary>
    /// The saved flat amount as editable text, blank when there is no positive amount.
    /// </summary>
    private string FlatText(long scaledUnits) => scaledUnits > 0
        ? formatter.Editable(Money.FromScaledUnits(scaledUnits, formatter.Profile.Currency))
        : string.Empty;

    /// <summary>
    /// The hold answers, in the page's language.
    /// </summary>
    private void SyncHoldChoices() => HoldChoice.Sync([("0", localiser.Text(SalespersonCommissionStringKeys.SetupHoldNone), string.Empty),
        ("7", localiser.Text(SalespersonCommissionStringKeys.SetupHold7), string.Empty), ("14", localiser.Text(SalespersonCommissionStringKeys.SetupHold14), string.Empty),
        ("30", localiser.Text(SalespersonCommissionStringKeys.SetupHold30), string.Empty)]);

    private bool IsRateDirty()
    {
        // An unreadable or out-of-range box counts as dirty, so Collect reaches it and counts it
        // as invalid.
        if (!TryReadRate(out var basisPoints))
        {
            return true;
        }

        return basisPoints != rateSavedBp;
    }

    /// <summary>
    /// Reads the rate box into basis points. An empty box is zero; an unreadable rate or
    /// one outside 0 to 100 is refused.
    /// </summary>
    private bool TryReadRate(out long basisPoints)
    {
        basisPoints = 0;
        // Trim makes a box holding only spaces count as empty, which reads as zero basis points.
        if (RateField.Text.Trim().Length == 0)
        {
            return true;
        }

        // 100 itself is accepted and becomes 10000 basis points, the upper bound; 100.01 or any
        // negative number is refused.
        if (!RateField.TryGetNumber(out var percent) || percent < 0 || percent > 100)
        {
            return false;
        }

        // Rounds to whole basis points, with halves away from zero: 37.5 gives 3750, and 12.345
        // gives 1234.5, which rounds to 1235.
        basisPoints = (long)Math.Round(percent * BasisPointsPerPercent, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// The saved rate as editable text, blank when there is none to show (a saved zero is
    /// "no commission", the same as the box left empty).
    /// </summary>
    private string RateText(long basisPoints) => basisPoints > 0
        ? formatter.Number(basisPoints / BasisPointsPerPercent, maximumDecimals: 2)
        : string.Empty;
}
