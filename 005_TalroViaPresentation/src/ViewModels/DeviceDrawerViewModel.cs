using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The drawer the serial-unit page opens over one unit: in <see cref="DeviceDrawerMode.Edit"/> it
/// records the unit's facts, moves it to another variant and corrects its cost; in
/// <see cref="DeviceDrawerMode.Check"/> it records what a returned unit was found to be and puts it
/// back on the shelf.
/// </summary>
[EditionFeature(Feature.IntakeDetails)]
public sealed class DeviceDrawerViewModel : LocalisedViewModel
{
    private readonly UpdateDeviceFactsOperation update;
    private readonly CheckDeviceOperation check;
    private readonly ChangeDeviceVariantOperation changeVariant;
    private readonly CorrectDeviceCostOperation correctCost;
    private readonly IActorSource actors;
    private readonly IIdGenerator ids;
    private readonly IWriteOwnershipQuery? ownership;
    private readonly INotifier notifier;
    private Func<string> details = () => string.Empty;
    private DevicePassport? device;
    private bool isOpen;
    private bool busy;

    public DeviceDrawerViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        DeviceDrawerMode mode,
        UpdateDeviceFactsOperation update,
        CheckDeviceOperation check,
        ChangeDeviceVariantOperation changeVariant,
        CorrectDeviceCostOperation correctCost,
        IActorSource actors,
        IIdGenerator ids,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null,
        Func<DateOnly>? today = null)
    {
        Localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        Formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.update = update ?? throw new ArgumentNullException(nameof(update));
        this.check = check ?? throw new ArgumentNullException(nameof(check));
        this.changeVariant = changeVariant ?? throw new ArgumentNullException(nameof(changeVariant));
        this.correctCost = correctCost ?? throw new ArgumentNullException(nameof(correctCost));
        this.actors = actors ?? throw new ArgumentNullException(nameof(actors));
        this.ids = ids ?? throw new ArgumentNullException(nameof(ids));
        this.ownership = ownership;
        this.notifier = notifier ?? NullNotifier.Instance;
        Mode = mode;
        Editor = new DeviceFactsEditorViewModel(localiser, formatter, today);
        PageKeys = new PageKeys(localiser, "devices", SalesCommand.PageSave);
        LeaveQuestion = new DraftLeaveQuestion(localiser, Close);
        LeaveQuestion.PropertyChanged += (_, _) => Notify(nameof(IsLeaveQuestionOpen));
        Resolve();
    }

    /// <summary>Raised after a save went through and the drawer closed.</summary>
    public event EventHandler? Saved;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public DeviceDrawerMode Mode { get; }

    /// <summary>The boxes the drawer records the unit's facts in.</summary>
    public DeviceFactsEditorViewModel Editor { get; }

    /// <summary>The drawer's save shortcut.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>Asks before unsaved edits are dropped.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    public bool IsLeaveQuestionOpen => LeaveQuestion.IsOpen;

    public bool IsOpen => isOpen;

    public bool IsBusy => busy;

    /// <summary>Whether the drawer holds edits that were never saved.</summary>
    public bool IsDirty => isOpen && Editor.HasChanges;

    public bool IsCheck => Mode == DeviceDrawerMode.Check;

    /// <summary>The drawer's accessible name.</summary>
    public string PanelName { get; private set; } = string.Empty;

    public string Title { get; private set; } = string.Empty;

    public string Explain { get; private set; } = string.Empty;

    public string SaveText { get; private set; } = string.Empty;

    public string CancelText { get; private set; } = string.Empty;

    public string CopyDetailsText { get; private set; } = string.Empty;

    public string SaveKey { get; private set; } = string.Empty;

    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>Names where the copy-details command reads the unit's reading from.</summary>
    public void UseDetailsSource(Func<string> source) => details = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>Opens the drawer over one unit with the variants it could be recorded against.</summary>
    public void Open(DeviceView view, IReadOnlyList<DeviceVariantChoice> variants)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(variants);
        var passport = view.Passport;
        device = passport;
        Editor.Configure(new DeviceFactsEditorSetup(
            passport,
            view.ShowsCost,
            view.ShowsPta,
            PriceRequired: false,
            RecordEveryFact: Mode == DeviceDrawerMode.Check,
            new UnitFactsCopy(
                passport.Condition,
                passport.Battery,
                passport.Cycles,
                passport.Note,
                passport.Facts.CarrierLocked,
                passport.Facts.PtaApproved),
            variants,
            view.CanCorrectCost,
            view.Rounds.Select(round => round.LastSale).FirstOrDefault(entry => entry is not null)?.BusinessDay));
        Editor.Rebase();
        busy = false;
        isOpen = true;
        Refresh();
    }

    /// <summary>Dismisses the drawer and drops whatever it held.</summary>
    public void Close()
    {
        if (!isOpen)
        {
            return;
        }

        isOpen = false;
        busy = false;
        device = null;
        Editor.Release();
        Refresh();
    }

    /// <summary>Closes the drawer, asking first when it holds unsaved edits; refused while a save runs.</summary>
    public bool RequestClose()
    {
        if (!isOpen || busy)
        {
            return false;
        }

        if (IsDirty)
        {
            LeaveQuestion.Ask(() => { });
            return false;
        }

        Close();
        return true;
    }

    /// <summary>Asks before leaving with unsaved edits, then carries on with what leaving meant.</summary>
    public void AskToLeave(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);
        if (!IsDirty)
        {
            proceed();
            return;
        }

        LeaveQuestion.Ask(proceed);
    }

    /// <summary>Copies the unit's reading to the clipboard.</summary>
    public Task CopyDetailsAsync(Func<string, Task<bool>> write)
        => DeviceDetailsText.CopyAsync(details(), write, notifier, Localiser);

    /// <summary>
    /// Saves the drawer: first a move to another variant, then a corrected cost, then the facts
    /// (or, in check mode, the check). Stops at the first refusal and shows it.
    /// </summary>
    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        if (!isOpen || busy || device is not { } unit)
        {
            return false;
        }

        var change = Editor.Build();
        if (change is null)
        {
            return false;
        }

        busy = true;
        Notify(nameof(IsBusy));
        try
        {
            var who = actors.BeginActionAs();
            if (Editor.VariantChanged && Editor.SelectedVariant is { } variant)
            {
                var moved = await Task.Run(
                    () => changeVariant.InvokeAsync(who, new DeviceVariantMove(unit.SerialUid, variant.ProductUid, ids.NewId()), cancellationToken),
                    CancellationToken.None).ConfigureAwait(true);
                if (moved.Verdict != GuardVerdict.Executed)
                {
                    Editor.SetGeneralRefusal(SerialRefusals.For(moved.Verdict, Localiser, ownership));
                    return false;
                }

                if (moved.Result.Verdict != DeviceVariantVerdict.Changed)
                {
                    Editor.ShowRefusal(moved.Result.Verdict);
                    return false;
                }

                Editor.AcceptVariantMove();
            }

            if (Editor.CostChanged)
            {
                if (Editor.BuildCostCorrection(ids.NewId()) is not { } correction)
                {
                    return false;
                }

                var corrected = await Task.Run(
                    () => correctCost.InvokeAsync(who, correction, cancellationToken), CancellationToken.None).ConfigureAwait(true);
                if (corrected.Verdict != GuardVerdict.Executed)
                {
                    Editor.SetGeneralRefusal(SerialRefusals.For(corrected.Verdict, Localiser, ownership));
                    return false;
                }

                if (corrected.Result.Verdict != DeviceCostVerdict.Corrected)
                {
                    Editor.ShowRefusal(corrected.Result.Verdict);
                    return false;
                }
            }

            if (Mode == DeviceDrawerMode.Check)
            {
                var checkedOutcome = await Task.Run(
                    () => check.InvokeAsync(who, change, cancellationToken), CancellationToken.None).ConfigureAwait(true);
                if (checkedOutcome.Verdict != GuardVerdict.Executed)
                {
                    Editor.SetGeneralRefusal(SerialRefusals.For(checkedOutcome.Verdict, Localiser, ownership));
                    return false;
                }

                if (checkedOutcome.Result.Verdict != DeviceCheckVerdict.Checked)
                {
                    Editor.ShowRefusal(checkedOutcome.Result);
                    return false;
                }

                notifier.Info(Localiser.Text(DeviceScreenStringKeys.CheckSaved));
            }
            else
            {
                var updated = await Task.Run(
                    () => update.InvokeAsync(who, change, cancellationToken), CancellationToken.None).ConfigureAwait(true);
                if (updated.Verdict != GuardVerdict.Executed)
                {
                    Editor.SetGeneralRefusal(SerialRefusals.For(updated.Verdict, Localiser, ownership));
                    return false;
                }

                if (updated.Result.Verdict is not (DeviceFactsVerdict.Saved or DeviceFactsVerdict.NoChange))
                {
                    Editor.ShowRefusal(updated.Result);
                    return false;
                }

                notifier.Info(Localiser.Text(SerialPageStringKeys.DetailsSaved));
            }
        }
        finally
        {
            busy = false;
            Notify(nameof(IsBusy));
        }

        // The drawer closes before Saved fires, so the page's re-read finds no drawer open.
        Close();
        Saved?.Invoke(this, EventArgs.Empty);
        return true;
    }

    protected override void Resolve()
    {
        PanelName = Localiser.Text(DeviceScreenStringKeys.DrawerName);
        Title = Localiser.Text(Mode == DeviceDrawerMode.Check ? DeviceScreenStringKeys.CheckTitle : SerialPageStringKeys.EditDetails);
        Explain = Mode == DeviceDrawerMode.Check ? string.Empty : Localiser.Text(SerialPageStringKeys.EditExplain);
        SaveText = Localiser.Text(Mode == DeviceDrawerMode.Check ? DeviceScreenStringKeys.CheckPutInStock : SerialPageStringKeys.Save);
        CancelText = Localiser.Text(Mode == DeviceDrawerMode.Check ? DeviceScreenStringKeys.CheckKeep : SerialPageStringKeys.Cancel);
        CopyDetailsText = Localiser.Text(DeviceScreenStringKeys.CopyDetails);
        EscapeKey = Localiser.Text(SerialPageStringKeys.KeyEscape);
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
        Editor.Refresh();
    }
}
