using Avalonia.Controls;
using TalroVia.Application.Input;
using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>
/// One person's salesperson setup as its own tab, opened from the staff register to
/// sit beside the card. The toggle is who counts, the rate and the amount are what
/// each rings up.
/// </summary>
/// <remarks>
/// <para>
/// The edition decides whether this tab exists at all. Once the person's record is read, the tab
/// is offered where the shop credits salespeople or the person already counts as one.
/// </para>
/// <para>
/// The mark needs the user-management permission, and the rate and the amount need the pay-setup
/// one. Both apply only to a person who is not archived. The rate and the amount are alternatives:
/// typing into one clears the other.
/// </para>
/// <para>
/// Closing the tab abandons any read in flight, and a read that returns after a reopen or a close
/// is dropped.
/// </para>
/// </remarks>
[EditionFeature(Feature.SalespersonCommission)]
public sealed class StaffCommissionTabViewModel : LocalisedViewModel, IStaffPersonTab
{
    private readonly StaffCommissionServices services;
    private Guid staffUid;
    /// <summary>
    /// Bumped by every read and by closing; a read keeps its own copy and drops its result when the
    /// two no longer match, so only the latest read for the latest person is ever taken.
    /// </summary>
    private int generation;
    private bool disposed;

    private bool available;
    private string personName = string.Empty;

    private bool busy;
    private StaffCommissionPerson? person;

    private bool markCurrent;
    /// <summary>
    /// Raised while the code itself writes the boxes, so a programmatic fill never counts as the
    /// user typing into the other alternative and clearing it.
    /// </summary>
    private bool settingText;
    private string failure = string.Empty;
    private string refusal = string.Empty;

    /// <summary>Basis points in one percent.</summary>
    private static readonly decimal BasisPointsPerPercent = 100m;

    public StaffCommissionTabViewModel(
        StaffCommissionServices services,
        Func<StaffCommissionTabViewModel, Control> createView)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(createView);

        this.services = services;

        RateField = new InputField(InputRules.Percent(services.Formatter.Profile), services.Localiser);
        FlatField = new InputField(
            InputRules.Money(services.Formatter.Profile, false, true, null, null, true, null),
            services.Localiser);
        FlatAffix = MoneyAffix.From(services.Formatter);

        RateField.PropertyChanged += (_, _) =>
        {
            // Typing a rate empties the amount, since the two are alternatives; the guard stops
            // the emptying from bouncing back through the amount's own handler.
            if (!settingText && RateField.Text.Trim().Length > 0 && FlatField.Text.Trim().Length > 0)
            {
                settingText = true;
                FlatField.Text = string.Empty;
                FlatField.ClearMessage();
                settingText = false;
            }

            NotifyDirty();
        };
        FlatField.PropertyChanged += (_, _) =>
        {
            // The mirror of the rate handler: typing an amount empties the rate.
            if (!settingText && FlatField.Text.Trim().Length > 0 && RateField.Text.Trim().Length > 0)
            {
                settingText = true;
                RateField.Text = string.Empty;
                RateField.ClearMessage();
                settingText = false;
            }

            NotifyDirty();
        };
        // Resolve reads the services for labels, so it must run after the fields exist and before
        // the view is built over them.
        Resolve();
        View = createView(this);
    }

    /// <summary>Whether the tab is offered for this person; settled again by every read.</summary>
    public bool IsAvailable => available;

    public string Title { get; private set; } = string.Empty;
    public string Aside { get; private set; } = string.Empty;
    public string FlatLabel { get; private set; } = string.Empty;
    public string FlatHint { get; private set; } = string.Empty;
    public string CardTitle { get; private set; } = string.Empty;
    public string MarkLabel { get; private set; } = string.Empty;
    public string MarkHint { get; private set; } = string.Empty;
    public string MarkLocked { get; private set; } = string.Empty;
    public string RateLabel { get; private set; } = string.Empty;
    public string RateUnit { get; private set; } = string.Empty;
    public string RateHint { get; private set; } = string.Empty;
    public string RateLocked { get; private set; } = string.Empty;
    public string SwitchOff { get; private set; } = string.Empty;

    public Control View { get; }

    /// <summary>The panel's one save, drawn only where someone may change what is being changed.</summary>
    public bool ShowsActions => available && (CanChangeMark || CanChangeRate);

    /// <inheritdoc cref="IStaffPersonTab.ShowsCancel"/>
    public bool ShowsCancel => IsDirty;

    public bool CanSave => IsDirty && !busy;

    /// <inheritdoc cref="IStaffPersonTab.IsDirty"/>
    public bool IsDirty => available && person is { } saved && (MarkDirty(saved) || RateDirty(saved) || FlatDirty(saved));

    /// <summary>The one figure each person is paid from, drawn bare, filled only where the record has one.</summary>
    public InputField RateField { get; }

    /// <summary>The one amount each sale earns instead of a rate, one money field ringing the shop's own currency.</summary>
    public InputField FlatField { get; }

    /// <summary>The shop's currency symbol shown beside the amount field.</summary>
    public MoneyAffix FlatAffix { get; }

    /// <summary>What a failed read says; cleared by the next successful read.</summary>
    public string Failure => failure;

    public bool HasFailure => failure.Length > 0;

    /// <summary>Why the last save was refused; cleared on the next open, save or discard.</summary>
    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    /// <summary>Whether the shop does not credit salespeople at all, so the toggle is retired and the saved record speaks alone.</summary>
    public bool ShowsSwitchOff => available && !services.CreditsSalespeople();

    /// <summary>Whether this till may change who counts: it needs the user-management permission and a person who is not archived.</summary>
    public bool CanChangeMark => services.Permissions.Has(Permissions.UserManage) && person is { IsArchived: false };

    /// <summary>Whether this till may change the rate and the amount: it needs the pay-setup permission and a person who is not archived.</summary>
    public bool CanChangeRate => services.Permissions.Has(Permissions.PaySetup) && person is { IsArchived: false };

    /// <summary>Whether the rate is worth showing at all; holding the setup right counts as holding the viewing one.</summary>
    public bool ShowsRate => services.Permissions.Has(Permissions.PayView) || services.Permissions.Has(Permissions.PaySetup);

    public bool ShowsMarkLocked => !CanChangeMark;

    public bool ShowsRateLocked => !CanChangeRate;

    public bool IsSalesperson
    {
        get => markCurrent;
        set
        {
            if (markCurrent == value)
            {
                return;
            }

            markCurrent = value;
            Notify(nameof(IsSalesperson));
            NotifyDirty();
        }
    }

    /// <inheritdoc cref="IStaffPersonTab.OpenAsync"/>
    public async Task OpenAsync(Guid staffUid, string name)
    {
        this.staffUid = staffUid;
        personName = name;
        refusal = string.Empty;
        failure = string.Empty;
        // Refresh runs before the read so stale text from the previous person is redrawn while the
        // new record loads.
        Refresh();
        await ReadAsync();
    }

    private async Task ReadAsync()
    {
        int mine = ++generation;
        var who = staffUid;
        StaffCommissionPerson? read = null;
        bool failed = false;

        try
        {
            // The read runs off the UI thread; ConfigureAwait(true) brings the result back to it,
            // where the fields and notifications are touched.
            read = await Task.Run(() => services.Read(who)).ConfigureAwait(true);
        }
        catch (Exception) when (!disposed)
        {
            failed = true;
        }

        // A reopened or closed tab has moved on, and what this read brought back is not what it
        // is waiting for - taking it would draw someone else's record and let it be saved.
        if (disposed || mine != generation)
        {
            return;
        }

        if (failed)
        {
            failure = services.Localiser.Text(SalespersonCommissionStringKeys.StaffFailed);
            // No record stands after a failed read, so nothing read earlier is shown or saved.
            person = null;
            TakeBaseline();
            // A failed read still offers the tab so the failure text can be seen.
            SetAvailable(true);
            return;
        }

        person = read;
        failure = string.Empty;
        TakeBaseline();
        // The tab is offered where the shop credits salespeople, or where the person already
        // counts as one even though the shop no longer does; a missing record hides it.
        SetAvailable(read is not null && (services.CreditsSalespeople() || read.IsSalesperson));
    }

    private void TakeBaseline()
    {
        // Setting the backing field, not the property, avoids raising dirtiness mid-reset; the
        // final Notify(string.Empty) refreshes everything at once.
        markCurrent = person?.IsSalesperson ?? false;
        settingText = true;
        RateField.Text = person?.RateBp is { } rate ? RateText(rate) : string.Empty;
        RateField.ClearMessage();
        FlatField.Text = person?.FlatE4 is { } flat ? FlatText(flat) : string.Empty;
        FlatField.ClearMessage();
        settingText = false;
        // An empty name raises every property, since the baseline touches most of them.
        Notify(string.Empty);
    }

    /// <summary>Sets whether the tab is offered, raising the change of availability only when it differs.</summary>
    private void SetAvailable(bool value)
    {
        bool changed = available != value;
        available = value;
        RebuildAside();
        Notify(string.Empty);

        if (changed)
        {
            Notify(nameof(IsAvailable));
        }
    }

    public async Task SaveAsync()
    {
        // Guarded against a second save while one is in flight, and against saving with nothing
        // read or nothing changed.
        if (busy || !available || person is not { } saved || !IsDirty)
        {
            return;
        }

        refusal = string.Empty;
        int? rateWanted = null;
        long? flatWanted = null;
        // Rate and amount travel together as one write, so a change to either sends both, and only
        // where they are shown and changeable.
        bool rateChanged = ShowsRate && CanChangeRate && (RateDirty(saved) || FlatDirty(saved));

        // Both boxes are read and checked first, whichever box holds the bad answer, and an
        // emptied box counts as a writing of nothing at all. The actor is checked only after
        // the boxes have passed.
        if (rateChanged)
        {
            RateField.Check();
            FlatField.Check();

            // A box that fails to parse, or that the field's own rule blocks, is refused with its
            // message and nothing is written.
            if (!TryReadRate(out var rateBp) || RateField.Blocks)
            {
                RateField.Refuse(services.Localiser.Text(SalespersonCommissionStringKeys.RateInvalid));
                Notify(string.Empty);
                return;
            }

            if (!TryReadFlat(out var flatE4) || FlatField.Blocks)
            {
                FlatField.Refuse(services.Localiser.Text(SalespersonCommissionStringKeys.StaffAmountInvalid));
                Notify(string.Empty);
                return;
            }

            // One switch, two alternatives: writing both sides to one person is a contradiction
            // and is refused here.
            if (rateBp is not null && flatE4 is not null)
            {
                refusal = services.Localiser.Text(SalespersonCommissionStringKeys.StaffBoth);
                Notify(string.Empty);
                return;
            }

            rateWanted = rateBp;
            flatWanted = flatE4;
        }

        // The actor is fetched only after the boxes pass, so a bad entry is reported even without
        // an actor.
        var actor = services.Actor();

        if (actor is null)
        {
            refusal = services.Localiser.Text(SalespersonCommissionStringKeys.StaffRefusedPermission);
            Notify(string.Empty);
            return;
        }

        // The mark is written only where this till may change it and it differs from the saved record.
        bool markChanged = CanChangeMark && MarkDirty(saved);
        // Captured before the awaits so the value written, and the person it is written to, are the
        // ones showing when save was pressed.
        bool wantsMark = markCurrent;
        Guid who = staffUid;
        busy = true;
        Notify(nameof(CanSave));

        try
        {
            bool changed = false;

            if (markChanged)
            {
                var marked = await Task.Run(() => services.SetMark.InvokeAsync(
                        actor,
                        new SalespersonMarkChange(who, wantsMark),
                        System.Threading.CancellationToken.None))
                    .ConfigureAwait(true);

                if (Say(marked) is { } saidMark)
                {
                    refusal = saidMark;
                    Notify(string.Empty);
                    return;
                }

                // The mark is written first; if the rate write is then refused, the mark already
                // stands saved.
                changed |= SalespersonOutcome.Settle(marked, staffUid).Verdict == SalespersonVerdict.Accepted;
            }

            if (rateChanged)
            {
                var written = await Task.Run(() => services.SetRate.InvokeAsync(
                        actor,
                        new CommissionRateChange(who, rateWanted, flatWanted, services.Formatter.Profile.Currency.DecimalPlaces),
                        System.Threading.CancellationToken.None))
                    .ConfigureAwait(true);

                if (Say(written) is { } said)
                {
                    refusal = said;

                    // The mark may already stand saved, so the record is read again while the
                    // typed rate and amount and the refusal are kept.
                    if (changed)
                    {
                        // The re-read would overwrite the typed rate and amount with the saved
                        // ones, so they are put back afterwards, along with the refusal the read
                        // cleared.
                        string kept = RateField.Text;
                        string keptFlat = FlatField.Text;
                        await ReadAsync().ConfigureAwait(true);
                        settingText = true;
                        RateField.Text = kept;
                        FlatField.Text = keptFlat;
                        settingText = false;
                        refusal = said;
                    }

                    Notify(string.Empty);
                    return;
                }

                changed |= SalespersonOutcome.Settle(written, staffUid).Verdict == SalespersonVerdict.Accepted;
            }

            // Re-read after a save so the baseline matches what was stored and the tab is no
            // longer dirty.
            await ReadAsync().ConfigureAwait(true);

            string message = services.Localiser.Text(
                changed ? SalespersonCommissionStringKeys.StaffSaved : SalespersonCommissionStringKeys.StaffNothing,
                new Dictionary<string, string> { ["name"] = FirstName() });
            services.Notifier?.Info(message);
            Notify(string.Empty);
        }
        finally
        {
            busy = false;
            Notify(nameof(CanSave));
        }
    }

    public void Discard()
    {
        if (person is null)
        {
            return;
        }

        refusal = string.Empty;
        TakeBaseline();
    }

    public void Close()
    {
        disposed = true;
        // Bumping the generation makes any read still in flight drop its result.
        generation++;
    }

    protected override void Resolve()
    {
        var localiser = services.Localiser;
        Title = localiser.Text(SalespersonCommissionStringKeys.StaffTab);
        CardTitle = localiser.Text(SalespersonCommissionStringKeys.StaffCardMark);
        MarkLabel = localiser.Text(SalespersonCommissionStringKeys.StaffMarkLabel);
        MarkHint = localiser.Text(SalespersonCommissionStringKeys.StaffMarkHint);
        MarkLocked = localiser.Text(SalespersonCommissionStringKeys.StaffMarkLocked);
        RateLabel = localiser.Text(SalespersonCommissionStringKeys.StaffRateLabel);
        RateUnit = localiser.Text(SalespersonCommissionStringKeys.SetupRateUnit);
        RateLocked = localiser.Text(SalespersonCommissionStringKeys.StaffRateLocked);
        FlatLabel = localiser.Text(SalespersonCommissionStringKeys.StaffFlatLabel);
        FlatHint = localiser.Text(SalespersonCommissionStringKeys.StaffFlatHint);
        SwitchOff = localiser.Text(SalespersonCommissionStringKeys.StaffSwitchOff);
        // Where the shop's default is an amount, no default rate is hinted. The default is in
        // basis points: 1250 becomes 12.50.
        RateHint = services.ShopTerms?.Invoke().DefaultIsAmount ?? false
            ? string.Empty
            : localiser.Text(
                SalespersonCommissionStringKeys.StaffRateHint,
                new Dictionary<string, string> { ["rate"] = services.Formatter.Number(services.DefaultRateBp() / BasisPointsPerPercent, 2) });
        RebuildAside();
    }

    private void RebuildAside()
    {
        var localiser = services.Localiser;

        if (person is not { IsSalesperson: true })
        {
            Aside = localiser.Text(SalespersonCommissionStringKeys.StaffAsideOff);
            return;
        }

        if (!ShowsRate)
        {
            Aside = localiser.Text(SalespersonCommissionStringKeys.StaffCardMark);
            return;
        }

        var terms = services.ShopTerms?.Invoke();

        // A person paid by amount has no rate, so the aside names the effective amount instead,
        // their own or else the shop's.
        if (person.RateBp is null && (person.FlatE4 is not null || (terms?.DefaultIsAmount ?? false)))
        {
            // The person's own amount wins over the shop's default; 0 stands in only when neither
            // exists.
            long amount = person.FlatE4 ?? terms?.DefaultFlatE4 ?? 0L;
            Aside = localiser.Text(
                SalespersonCommissionStringKeys.StaffAsideOnAmount,
                new Dictionary<string, string> { ["amount"] = services.Formatter.Amount(Core.Monetary.Money.FromScaledUnits(amount, services.Formatter.Profile.Currency)) });
            return;
        }

        long basisPoints = person.RateBp ?? services.DefaultRateBp();

        Aside = localiser.Text(
            SalespersonCommissionStringKeys.StaffAsideOn,
            new Dictionary<string, string> { ["rate"] = services.Formatter.Number(basisPoints / BasisPointsPerPercent, 2) });
    }

    private bool MarkDirty(StaffCommissionPerson saved) => markCurrent != saved.IsSalesperson;

    /// <summary>A read that cannot be understood counts as different, leaving the one write check to refuse whatever stands.</summary>
    private bool RateDirty(StaffCommissionPerson saved)
    {
        if (!ShowsRate)
        {
            return false;
        }

        // Comparing basis points rather than text means "5" and "5.00" against a saved 500 do not
        // count as a change.
        return !TryReadRate(out var basisPoints) || basisPoints != saved.RateBp;
    }

    /// <summary>Same shape as rate dirtiness: a read that cannot be understood counts as different, leaving the write check to refuse it.</summary>
    private bool FlatDirty(StaffCommissionPerson saved)
    {
        if (!ShowsRate)
        {
            return false;
        }

        return !TryReadFlat(out var scaledUnits) || scaledUnits != saved.FlatE4;
    }

    /// <summary>Empty reads as no amount; a negative amount is refused.</summary>
    private bool TryReadFlat(out long? scaledUnits)
    {
        scaledUnits = null;

        if (FlatField.Text.Trim().Length == 0)
        {
            return true;
        }

        if (!FlatField.TryGetMoney(services.Formatter.Profile.Currency, out var money) || money.IsNegative)
        {
            return false;
        }

        scaledUnits = money.ScaledUnits;
        return true;
    }

    private string FlatText(long scaledUnits) => services.Formatter.Editable(Core.Monetary.Money.FromScaledUnits(scaledUnits, services.Formatter.Profile.Currency));

    /// <summary>Reads the percent as basis points: empty is no rate, and a value below zero or above a hundred is refused.</summary>
    private bool TryReadRate(out int? basisPoints)
    {
        basisPoints = null;

        if (RateField.Text.Trim().Length == 0)
        {
            return true;
        }

        // Limited to 0–100 percent inclusive; empty text was handled above and means no rate.
        if (!RateField.TryGetNumber(out var percent) || percent < 0m || percent > 100m)
        {
            return false;
        }

        // Rounds to whole basis points, halves away from zero: 12.345% becomes 1235.
        basisPoints = (int)Math.Round(percent * BasisPointsPerPercent, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>The percent in the shop's own number format, with two decimals.</summary>
    private string RateText(int basisPoints) => services.Formatter.Number(basisPoints / BasisPointsPerPercent, 2);

    private string FirstName()
    {
        string name = personName.Trim();
        int space = name.IndexOf(' ', StringComparison.Ordinal);
        // Takes the text before the first space; a name with no space, or one starting with a
        // space, is used whole.
        return space <= 0 ? name : name[..space];
    }

    private void NotifyDirty()
    {
        Notify(nameof(IsDirty));
        Notify(nameof(CanSave));
        Notify(nameof(ShowsCancel));
    }

    /// <summary>What a refused write says; nothing when it was applied.</summary>
    private string? Say(GuardedOutcome<SalespersonOutcome> written)
    {
        var outcome = SalespersonOutcome.Settle(written, staffUid);

        if (outcome.Applied)
        {
            return null;
        }

        var localiser = services.Localiser;
        return localiser.Text(outcome.Verdict switch
        {
            SalespersonVerdict.RateOutOfRange => SalespersonCommissionStringKeys.RateInvalid,
            SalespersonVerdict.AmountOutOfRange => SalespersonCommissionStringKeys.StaffAmountInvalid,
            SalespersonVerdict.RateAndAmount => SalespersonCommissionStringKeys.StaffBoth,
            SalespersonVerdict.NotCoordinator => SalespersonCommissionStringKeys.StaffRefusedCoordinator,
            SalespersonVerdict.LicenceLocked => SalespersonCommissionStringKeys.StaffRefusedLocked,
            SalespersonVerdict.Archived => SalespersonCommissionStringKeys.StaffRefusedArchived,
            SalespersonVerdict.UnknownPerson => SalespersonCommissionStringKeys.StaffRefusedUnknown,
            _ => SalespersonCommissionStringKeys.StaffRefusedPermission,
        });
    }
}
