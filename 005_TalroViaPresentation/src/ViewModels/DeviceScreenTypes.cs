/*
 * Supports the device screens: event data for a changed group row, add-form captions, and a form
 * for entering the date a phone's date-started covers run from. The captions are read from the
 * localiser once, in the constructor. The second column heading depends on whether the group's
 * second code is a MAC address or an IMEI. The date form works in a fixed order. Open builds a
 * date box and one cover row per date-started cover line, and every change in the box recomputes
 * each row's end text. SaveAsync checks the date and runs the operation off the UI thread; success
 * closes the form and raises Saved. Close drops the box and the rows. A lookup interface gives the
 * page device search, variants and, by default, no party contacts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Keyboard;
using TalroVia.Application.Sales;
using TalroVia.Application.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One group body row changed; the host reconciles it into the chronology frame.</summary>
[EditionFeature(Feature.SerialUnits)]
public sealed class DeviceRowChangedEventArgs(DeviceRowViewModel row, DeviceRowChange change) : EventArgs
{
    public DeviceRowViewModel Row { get; } = row;

    public DeviceRowChange Change { get; } = change;
}

/// <summary>The add-form captions that follow the group's serial kind.</summary>
[EditionFeature(Feature.SerialUnits)]
public sealed class DeviceGroupWords
{
    /// <summary>
    /// Each caption is read once here and kept in a get-only property, so a language change later
    /// does not alter an existing instance.
    /// </summary>
    internal DeviceGroupWords(
        ILocaliser localiser,
        IValueFormatter formatter,
        DeviceGroupViewModel group)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(group);
        RequiredText = localiser.Text(CommonStringKeys.Required);
        VariantLabel = localiser.Text(AddDevicesStringKeys.FieldVariant);
        VariantPlaceholder = localiser.Text(AddDevicesStringKeys.VariantPlaceholder);
        VariantNone = localiser.Text(AddDevicesStringKeys.VariantNone);
        VariantClear = localiser.Text(AddDevicesStringKeys.VariantClear);
        ConditionLabel = localiser.Text(DeviceStringKeys.LabelCondition);
        PriceLabel = localiser.Text(SerialPageStringKeys.FieldPrice);
        MinPriceLabel = localiser.Text(AddDevicesStringKeys.FieldMinPrice);
        CostLabel = localiser.Text(AddDevicesStringKeys.FieldCostEach);
        CostColumn = localiser.Text(AddDevicesStringKeys.ColumnCost);
        NumberHeader = localiser.Text(AddDevicesStringKeys.ColumnNumber);
        SerialHeader = localiser.Text(SerialPageStringKeys.UnitsNumberSerial);
        // A MacAddress second kind gives the MAC column heading; any other kind gives the IMEI
        // heading.
        SecondHeader = localiser.Text(group.SecondKind == DeviceCodeKind.MacAddress
            ? AddDevicesStringKeys.ColumnMacs
            : AddDevicesStringKeys.ColumnImeis);
        BatteryHeader = localiser.Text(AddDevicesStringKeys.ColumnBattery);
        PercentMark = localiser.Text(AddDevicesStringKeys.PercentMark);
        CyclesHeader = localiser.Text(SerialPageStringKeys.UnitsCycles);
        PtaHeader = localiser.Text(AddDevicesStringKeys.ColumnPta);
        CarrierHeader = localiser.Text(DeviceStringKeys.LabelCarrierLocked);
        LocksHeader = localiser.Text(DeviceFromCustomerStringKeys.LocksHeader);
        LocksName = localiser.Text(AddDevicesStringKeys.LocksName);
        PriceHeader = localiser.Text(SerialPageStringKeys.ColumnPrice);
        NoteLabel = localiser.Text(DeviceStringKeys.LabelFaults);
        ScanNext = localiser.Text(AddDevicesStringKeys.ScanNext);
        NotePlaceholder = localiser.Text(AddDevicesStringKeys.NotePlaceholder);
        GroupName = localiser.Text(AddDevicesStringKeys.GroupName);
        RowsName = localiser.Text(AddDevicesStringKeys.RowsName);
        RemoveVariant = localiser.Text(AddDevicesStringKeys.RemoveVariant);
        ConditionName = localiser.Text(DeviceStringKeys.LabelCondition);
    }

    public string RequiredText { get; }

    public string VariantLabel { get; }

    public string VariantPlaceholder { get; }

    public string VariantNone { get; }

    public string VariantClear { get; }

    public string ConditionLabel { get; }

    public string ConditionName { get; }

    public string PriceLabel { get; }

    public string MinPriceLabel { get; }

    public string CostLabel { get; }

    public string CostColumn { get; }

    public string NumberHeader { get; }

    public string SerialHeader { get; }

    public string SecondHeader { get; }

    public string PercentMark { get; }

    public string BatteryHeader { get; }

    public string CyclesHeader { get; }

    public string PtaHeader { get; }

    public string CarrierHeader { get; }

    public string LocksHeader { get; }

    public string LocksName { get; }

    public string PriceHeader { get; }

    public string NoteLabel { get; }

    public string ScanNext { get; }

    public string NotePlaceholder { get; }

    public string GroupName { get; }

    public string RowsName { get; }

    public string RemoveVariant { get; }
}

/// <summary>One cover whose end follows the entered start date.</summary>
[EditionFeature(Feature.SerialUnits)]
public sealed class InstalledCoverRow : INotifyPropertyChanged
{
    private string endsText;

    internal InstalledCoverRow(DeviceCoverLine line, string coverText, string endsText)
    {
        Line = line;
        CoverText = coverText;
        this.endsText = endsText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal DeviceCoverLine Line { get; }

    public string CoverText { get; }

    public string EndsText
    {
        get => endsText;
        internal set
        {
            // The ordinal comparison skips the event when the text is unchanged, so RefreshEnds
            // can reassign every row without raising notifications for rows whose end stays the
            // same.
            if (string.Equals(endsText, value, StringComparison.Ordinal))
            {
                return;
            }

            endsText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndsText)));
        }
    }
}

/// <summary>
/// Enters or corrects the date the phone's cover warranties started from.
/// </summary>
[EditionFeature(Feature.SerialUnits)]
public sealed class DeviceInstalledOnViewModel : LocalisedViewModel
{
    private readonly SetDeviceInstalledOnOperation operation;

    private readonly IActorSource actors;

    private readonly IWriteOwnershipQuery? ownership;

    private readonly INotifier notifier;

    /// <summary>
    /// An injectable clock that defaults to the local date. Open uses it to pick the cover lines
    /// and passes it to the date input rules.
    /// </summary>
    private readonly Func<DateOnly> today;

    /// <summary>
    /// Set by Open and sent in the save request, so SaveAsync always acts on the phone last opened.
    /// </summary>
    private Guid serialUid;

    /// <summary>
    /// Also chooses the body text in Resolve, which is why Open calls Resolve again after setting
    /// it.
    /// </summary>
    private bool sold;

    /// <summary>
    /// Null when the phone is not sold or no round has a last sale. It is passed with today to
    /// InputRules.Date and filled into the sold hint.
    /// </summary>
    private DateOnly? saleDay;

    /// <summary>
    /// Null while the form is closed; SaveAsync and IsDirty both test it.
    /// </summary>
    private CoverEndBox? dateBox;

    private string body = string.Empty;

    private bool isOpen;

    /// <summary>
    /// True only while a save is in flight; it blocks a second save and RequestClose.
    /// </summary>
    private bool busy;

    public DeviceInstalledOnViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        SetDeviceInstalledOnOperation operation,
        IActorSource actors,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null,
        Func<DateOnly>? today = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(actors);
        Localiser = localiser;
        Formatter = formatter;
        this.operation = operation;
        this.actors = actors;
        this.ownership = ownership;
        // Falls back to NullNotifier, so the success notice in SaveAsync needs no null check.
        this.notifier = notifier ?? NullNotifier.Instance;
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        PageKeys = new PageKeys(localiser, "devices", SalesCommand.PageSave);
        // Called here so the captions are filled before the first Open; body then uses the
        // not-sold text because sold is still false.
        Resolve();
    }

    /// <summary>
    /// Keeps, in the passport's order, the lines on the given day whose start rule is FromDate and
    /// which are not IsOwn. Open relies on this order when it takes lines[0] as the box's scale.
    /// </summary>
    internal static IReadOnlyList<DeviceCoverLine> FromDateCovers(DeviceView view, DateOnly day)
    {
        IReadOnlyList<DeviceCoverLine> result = [.. view.Passport.CoverLinesOn(day)
            .Where(line => line.StartRule == WarrantyStartRule.FromDate && !line.IsOwn)];
        return result;
    }

    /// <summary>The cover's name and length.</summary>
    private string CoverText(DeviceCoverLine line)
    {
        // The text fills the name and length placeholders; the length is worded by
        // DeviceWarrantyWords from the line's length and unit.
        return Localiser.Text(DeviceWarrantyStringKeys.InstalledCoverRow, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = line.Name,
            ["length"] = DeviceWarrantyWords.Length(Localiser, line.Length, line.Unit),
        });
    }

    /// <summary>
    /// Recomputes every end from the candidate date, so the operator sees what
    /// each cover would end on before saving.
    /// </summary>
    private void RefreshEnds()
    {
        // installed is null when there is no box, when TryRead fails, or when it succeeds with an
        // empty value; every row then shows the unknown-end text.
        DateOnly? installed = dateBox?.TryRead(out DateOnly? day) == true ? day : null;
        foreach (InstalledCoverRow cover in Covers)
        {
            // The start date is passed as both date arguments of EndOf, and Math.Max clamps the
            // length to at least 1, so a line with length 0 is computed as one unit.
            DateOnly? ends = installed is { } on
                ? WarrantyCalculation.EndOf(
                    new WarrantyCover(WarrantyCoverKind.Shop, cover.Line.Name, Math.Max(1, cover.Line.Length), cover.Line.Unit, WarrantyStartRule.FromDate),
                    on,
                    on)
                : null;
            cover.EndsText = ends is { } at
                ? Formatter.BusinessDate(at)
                : Localiser.Text(DeviceWarrantyStringKeys.InstalledEndsUnknown);
        }
    }

    private string Refusal(DeviceInstalledOnOutcome outcome)
    {
        // When the outcome has no sale day, the date placeholder gets an empty string.
        string day = outcome.SaleDay is { } at ? Formatter.BusinessDate(at) : string.Empty;
        // Each known verdict gets its own message; any verdict not listed falls back to the
        // not-for-this-type refusal.
        return Localiser.Text(
            outcome.Verdict switch
            {
                DeviceInstalledOnVerdict.DateInTheFuture => DeviceWarrantyStringKeys.InstalledFuture,
                DeviceInstalledOnVerdict.DateBeforeTheSale => DeviceWarrantyStringKeys.InstalledBeforeSale,
                DeviceInstalledOnVerdict.NoCoverStartsOnADate => DeviceWarrantyStringKeys.InstalledNoCover,
                DeviceInstalledOnVerdict.UnitNotInstallable => DeviceWarrantyStringKeys.InstalledNotInstallable,
                DeviceInstalledOnVerdict.UnknownSerial => SerialPageStringKeys.RefusedUnknownSerial,
                _ => DeviceScreenStringKeys.RefusedFactNotForType,
            },
            new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = day });
    }

    public event EventHandler? Saved;

    public PageKeys PageKeys { get; }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public ObservableCollection<InstalledCoverRow> Covers { get; } = [];

    public bool IsOpen => isOpen;

    public bool IsBusy => busy;

    /// <summary>Opens the form for the phone's date-started covers; false when it has none.</summary>
    public bool Open(DeviceView view)
    {
        // When the phone has no date-started covers on today, this returns false before touching
        // any field, so an open form keeps its current state.
        ArgumentNullException.ThrowIfNull(view);
        DateOnly now = today();
        DevicePassport passport = view.Passport;
        IReadOnlyList<DeviceCoverLine> lines = FromDateCovers(view, now);
        if (lines.Count == 0)
        {
            return false;
        }

        serialUid = passport.SerialUid;
        sold = passport.State == SerialState.Sold;
        // Takes the last sale of the first round, in view.Rounds order, that has one; saleDay
        // stays null when the phone is not sold.
        saleDay = sold
            ? view.Rounds
                .Select(round => round.LastSale)
                .FirstOrDefault(entry => entry is not null)?.BusinessDay
            : null;
        // The first matching line's cover, with its length clamped to at least 1, becomes the
        // scale for the new date box.
        DeviceCoverLine first = lines[0];
        WarrantyCover scale = new(
            WarrantyCoverKind.Shop, first.Name, Math.Max(1, first.Length), first.Unit, WarrantyStartRule.FromDate);
        dateBox = new CoverEndBox(
            scale,
            InputRules.Date(
                Formatter.Profile,
                saleDay,
                now),
            Localiser.Text(DeviceWarrantyStringKeys.InstalledField),
            Localiser.Text(DeviceWarrantyStringKeys.InstalledField),
            string.Empty,
            Localiser.Text(StockStringKeys.DateOpenCalendar))
        {
            Hint = sold && saleDay is { } on
                ? Localiser.Text(DeviceWarrantyStringKeys.InstalledFieldHintSale, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["date"] = Formatter.BusinessDate(on),
                })
                : Localiser.Text(DeviceWarrantyStringKeys.InstalledFieldHintHeld),
        };
        // Pre-fills the box with the recorded start of the first line, in order, whose name has
        // one; break ignores starts recorded for later lines.
        foreach (DeviceCoverLine line in lines)
        {
            if (passport.Facts.CoverStarts.TryGetValue(line.Name, out DateOnly installed))
            {
                dateBox.Put(installed);
                break;
            }
        }

        // Each Open builds a new box, so this handler goes on the fresh box. It is attached after
        // the pre-fill, and the explicit RefreshEnds below computes ends for a pre-filled date.
        dateBox.Changed += (_, _) => RefreshEnds();

        Covers.Clear();
        foreach (DeviceCoverLine line in lines)
        {
            // Rows start with the unknown-end text; RefreshEnds replaces it at once when the box
            // holds a readable date.
            Covers.Add(new InstalledCoverRow(line, CoverText(line), Localiser.Text(DeviceWarrantyStringKeys.InstalledEndsUnknown)));
        }

        busy = false;
        isOpen = true;
        RefreshEnds();
        // Resolve runs again because sold was just set, so Body matches this phone.
        Resolve();
        Refresh();
        return true;
    }

    /// <summary>Dismisses without change.</summary>
    public void Close()
    {
        // Calling Close on a closed form does nothing and raises no refresh.
        if (!isOpen)
        {
            return;
        }

        isOpen = false;
        busy = false;
        // Dropping the box makes IsDirty false and makes SaveAsync return false until the next
        // Open.
        dateBox = null;
        Covers.Clear();
        Refresh();
    }

    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        // Returns false with no message when the form is closed, a save is running, or there is no
        // box.
        if (!isOpen || busy || dateBox is not { } box)
        {
            return false;
        }

        // Clears the previous message, so only this attempt's error shows.
        box.Error = string.Empty;
        // An unreadable entry gives the not-a-date message; a readable but empty entry falls to
        // the required message below.
        if (!box.TryRead(out DateOnly? day))
        {
            box.Error = Localiser.Text(InputStringKeys.NotADate);
            return false;
        }

        if (day is not { } on)
        {
            box.Error = Localiser.Text(CommonStringKeys.Required);
            return false;
        }

        // busy is set before the await, so a second click or RequestClose during the save is
        // refused.
        busy = true;
        Refresh();
        try
        {
            UserActor who = actors.BeginActionAs();
            DeviceInstalledOn request = new(serialUid, on);
            // The operation runs on the thread pool. The caller's token reaches only the
            // operation, not Task.Run, and ConfigureAwait(true) resumes on the captured context so
            // the box and events are updated there.
            GuardedOutcome<DeviceInstalledOnOutcome> outcome = await Task.Run(
                () => operation.InvokeAsync(who, request, cancellationToken),
                CancellationToken.None).ConfigureAwait(true);
            // Any guard verdict other than Executed is worded by SerialRefusals, which also
            // receives the optional ownership query.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                box.Error = SerialRefusals.For(outcome.Verdict, Localiser, ownership);
                return false;
            }

            // Both Saved and NoChange close the form and raise Saved; only Saved posts the info
            // notice.
            if (outcome.Result.Verdict is DeviceInstalledOnVerdict.Saved or DeviceInstalledOnVerdict.NoChange)
            {
                if (outcome.Result.Verdict is DeviceInstalledOnVerdict.Saved)
                {
                    notifier.Info(Localiser.Text(DeviceWarrantyStringKeys.InstalledSaved));
                }

                // Close runs before the event, so Saved handlers see the form already closed and
                // its rows cleared.
                Close();
                Saved?.Invoke(this, EventArgs.Empty);
                return true;
            }

            // Any other result verdict stays on the form as a box error, worded by Refusal.
            box.Error = Refusal(outcome.Result);
            return false;
        }
        finally
        {
            // The finally block clears busy and refreshes on every path out of the try, including
            // refusals and exceptions.
            busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// The date box; <see langword="null"/> until the form is opened.
    /// </summary>
    public CoverEndBox? DateBox => dateBox;

    /// <summary>
    /// The paragraph over the date, already fitted for a sold or not yet sold
    /// phone so the control need not know either.
    /// </summary>
    public string Body => body;

    public string Title { get; private set; } = string.Empty;

    public CopyCaptions CopyCaptions { get; private set; } = new(string.Empty, string.Empty);

    public string PanelName => Title;

    /// <summary>
    /// True only while open and the box reports a value, so a closed form is never dirty.
    /// </summary>
    public bool IsDirty => isOpen && dateBox?.HasValue == true;

    public string FieldLabel { get; private set; } = string.Empty;

    public string RequiredText { get; private set; } = string.Empty;

    public string ColumnCover { get; private set; } = string.Empty;

    public string ColumnEnds { get; private set; } = string.Empty;

    public string SaveText { get; private set; } = string.Empty;

    public string CancelText { get; private set; } = string.Empty;

    public string EscapeKey { get; private set; } = string.Empty;

    public string SaveKey { get; private set; } = string.Empty;

    /// <summary>Dismisses without change; refused while busy.</summary>
    public bool RequestClose()
    {
        // Refusing while busy keeps the form up until the running operation finishes and its
        // finally block clears busy.
        if (!isOpen || busy)
        {
            return false;
        }

        Close();
        return true;
    }

    protected override void Resolve()
    {
        Title = Localiser.Text(DeviceWarrantyStringKeys.InstalledTitle);
        CopyCaptions = new CopyCaptions(
            Localiser.Text(HelpStringKeys.Copy),
            Localiser.Text(CommonStringKeys.CopyValue));
        body = Localiser.Text(sold
            ? DeviceWarrantyStringKeys.InstalledBodySold
            : DeviceWarrantyStringKeys.InstalledBodyHeld);
        FieldLabel = Localiser.Text(DeviceWarrantyStringKeys.InstalledField);
        RequiredText = Localiser.Text(CommonStringKeys.Required);
        ColumnCover = Localiser.Text(DeviceWarrantyStringKeys.InstalledColumnCover);
        ColumnEnds = Localiser.Text(DeviceWarrantyStringKeys.InstalledColumnEnds);
        SaveText = Localiser.Text(SerialPageStringKeys.Save);
        CancelText = Localiser.Text(SerialPageStringKeys.Cancel);
        EscapeKey = Localiser.Text(SerialPageStringKeys.KeyEscape);
        // The save key label comes from PageKeys, built in the constructor for the devices page
        // and the PageSave command.
        SaveKey = PageKeys.Label(SalesCommand.PageSave);
    }
}

/// <summary>
/// The lookups the device page needs.
/// </summary>
[EditionFeature(Feature.SerialUnits)]
public interface IDevicePageSources
{
    /// <param name="code">One scanned or typed code.</param>
    /// <returns>The serial uid the code reaches; <see langword="null"/> when none.</returns>
    Guid? FindDevice(string code);

    /// <summary>The variants of one product.</summary>
    IReadOnlyList<DeviceVariantChoice> VariantChoices(Guid productUid);

    /// <summary>
    /// The contact of each party this screen shows, by party uid; none by default.
    /// </summary>
    IReadOnlyDictionary<Guid, DevicePartyContact> PartyContacts(IReadOnlyCollection<DevicePartyRef> parties)
    {
        // This default body returns an empty dictionary, so an implementer that does not override
        // it shows no party contacts.
        return new Dictionary<Guid, DevicePartyContact>();
    }
}

/// <summary>Which register one party uid is checked against.</summary>
[EditionFeature(Feature.SerialUnits)]
public readonly record struct DevicePartyRef(Guid PartyUid, bool IsSupplier);
