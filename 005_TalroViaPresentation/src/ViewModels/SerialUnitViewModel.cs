using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The serial-unit page: one unit's status strip under the code and product, a passport card, and a timeline card whose
/// older rounds are paged in ten-round steps, together with the drawers and commands that act on the unit.
/// </summary>
[EditionFeature(Feature.SellPhones)]
public sealed partial class SerialUnitViewModel : LocalisedViewModel
{
    private readonly ViewDeviceOperation view;
    private readonly IDevicePageSources sources;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IWriteOwnershipQuery? ownership;
    private readonly Func<DateOnly> today;
    private readonly DeviceFactsFormatter facts;
    private readonly INotifier notifier;
    private DeviceView? current;
    private Func<StockIntent, bool>? writeOffRoute;
    private Func<Guid, bool>? printLabelRoute;
    private bool loadingOlder;
    private string refusal = string.Empty;

    /// <summary>The label the button in the warranty card carries for saying a unit went into a phone, in the current language.</summary>
    public string InstalledOnText { get; private set; } = string.Empty;

    /// <summary>The label the back button carries, in the current language.</summary>
    public string BackText { get; private set; } = string.Empty;

    /// <summary>The serial code the page is about, the largest line on it, or empty before a unit is open.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The state's own word for <see cref="Title"/>, or empty before a unit is open.</summary>
    public string Badge { get; private set; } = string.Empty;

    /// <summary>
    /// The product's name over its size or colour, joined with a dot, as the strip beside the badge reads; the product's name
    /// on its own where a unit has no variant, or empty before a unit is open.
    /// </summary>
    public string Aside { get; private set; } = string.Empty;

    /// <summary>The status strip the page shows, empty before a unit is open.</summary>
    public ObservableCollection<DeviceStripCell> Strip { get; } = [];

    /// <summary>The passport's column heading, in the current language.</summary>
    public string FactsHeading { get; private set; } = string.Empty;

    /// <summary>The label the print-label command carries, in the current language.</summary>
    public string PrintLabelText { get; private set; } = string.Empty;

    /// <summary>The label the copy-details command carries, in the current language.</summary>
    public string CopyDetailsText { get; private set; } = string.Empty;

    /// <summary>Both captions a copyable reading asks for, in the current language.</summary>
    public CopyCaptions CopyCaptions { get; private set; } = new(string.Empty, string.Empty);

    /// <summary>The label the edit-details command carries, in the current language.</summary>
    public string EditText { get; private set; } = string.Empty;

    /// <summary>The label the write-off command carries, in the current language.</summary>
    public string WriteOffText { get; private set; } = string.Empty;

    /// <summary>The label the check command carries, in the current language.</summary>
    public string CheckText { get; private set; } = string.Empty;

    /// <summary>Builds the page over the operation <c>ViewDeviceOperation</c>, the drawer's own commands, and the answers its pickers draw on.</summary>
    public SerialUnitViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewDeviceOperation view,
        UpdateDeviceFactsOperation update,
        CheckDeviceOperation check,
        ChangeDeviceVariantOperation changeVariant,
        CorrectDeviceCostOperation correctCost,
        IDevicePageSources sources,
        IActorSource actors,
        IPermissionSet permissions,
        IIdGenerator ids,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null,
        Func<DateOnly>? today = null,
        SetDeviceInstalledOnOperation? installedOn = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(changeVariant);
        ArgumentNullException.ThrowIfNull(correctCost);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(ids);
        Localiser = localiser;
        Formatter = formatter;
        this.view = view;
        this.sources = sources;
        this.actors = actors;
        this.permissions = permissions;
        this.ownership = ownership;
        // Every part of the page shares one clock; without an injected one it is today's UTC date,
        // which can differ from the shop's local date near midnight.
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.UtcNow));
        facts = new DeviceFactsFormatter(localiser, formatter);
        this.notifier = notifier ?? NullNotifier.Instance;
        Passport = new DevicePassportViewModel(localiser, formatter, this.today);
        Timeline = new DeviceTimelineViewModel(localiser, formatter);
        EditDrawer = new DeviceDrawerViewModel(localiser, formatter, DeviceDrawerMode.Edit, update, check, changeVariant, correctCost, actors, ids, ownership, notifier, this.today);
        CheckDrawer = new DeviceDrawerViewModel(localiser, formatter, DeviceDrawerMode.Check, update, check, changeVariant, correctCost, actors, ids, ownership, notifier, this.today);
        // Both drawers copy through DetailsText, so what they copy always matches the page's
        // current reading.
        EditDrawer.UseDetailsSource(DetailsText);
        CheckDrawer.UseDetailsSource(DetailsText);
        // A save changed the reading the page holds, so what is left is to re-read.
        EditDrawer.Saved += (_, _) => _ = ReloadAsync();
        CheckDrawer.Saved += (_, _) => _ = ReloadAsync();
        // Any property change on either drawer re-raises IsDrawerOpen, since it is computed from
        // the drawers' open state.
        EditDrawer.PropertyChanged += (_, _) => Notify(nameof(IsDrawerOpen));
        CheckDrawer.PropertyChanged += (_, _) => Notify(nameof(IsDrawerOpen));
        Completion = new DeviceCompletionViewModel(localiser, formatter, update, actors, permissions, ownership, notifier);
        Completion.Saved += (_, _) => _ = ReloadAsync();
        // Without the installation operation the drawer is never built, so CanInstalledOn stays
        // false and BeginInstalledOn returns false.
        if (installedOn is not null)
        {
            InstalledOn = new DeviceInstalledOnViewModel(localiser, formatter, installedOn, actors, ownership, notifier, this.today);
            InstalledOn.Saved += (_, _) => _ = ReloadAsync();
            // The placement, width and name of the dialog all follow the installation drawer's
            // open state, so all four are re-raised together.
            InstalledOn.PropertyChanged += (_, _) =>
            {
                Notify(nameof(IsDrawerOpen));
                Notify(nameof(DialogPlacement));
                Notify(nameof(DialogWidth));
                Notify(nameof(DialogName));
            };
        }

        // The labels are resolved once up front so the page shows its text before any unit is
        // open.
        Resolve();
    }

    /// <summary>Raised when the seller goes back with no drawer open.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Resolves the page's text in the current language.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>How values take numbers and dates.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The passport card the page shows.</summary>
    public DevicePassportViewModel Passport { get; }

    /// <summary>The timeline card the page shows.</summary>
    public DeviceTimelineViewModel Timeline { get; }

    /// <summary>The drawer the edit command opens.</summary>
    public DeviceDrawerViewModel EditDrawer { get; }

    /// <summary>The drawer the check command opens.</summary>
    public DeviceDrawerViewModel CheckDrawer { get; }

    /// <summary>The direct-fill block under the warranty card; it edits the unit's own record, so it reads and saves with this screen.</summary>
    public DeviceCompletionViewModel Completion { get; }

    /// <summary>
    /// The drawer for saying a unit went into a phone, or <c>null</c> where the page was built without the operation that
    /// records it.
    /// </summary>
    public DeviceInstalledOnViewModel? InstalledOn { get; }

    /// <summary>The open reading, or <c>null</c> before one is open.</summary>
    public DeviceView? Device => current;

    /// <summary>Whether a unit is open.</summary>
    public bool IsOpen => current is not null;

    /// <summary>Whether any of the page's drawers is open.</summary>
    /// <returns>The open drawers, and the one for saying a unit went into a phone.</returns>
    public bool IsDrawerOpen => EditDrawer.IsOpen || CheckDrawer.IsOpen || (InstalledOn?.IsOpen == true);

    /// <summary>Where the open dialog is shown.</summary>
    /// <returns>The centred card while the installation drawer is open, and the inline drawer otherwise.</returns>
    public ModalDialogPlacement DialogPlacement => InstalledOn?.IsOpen == true ? ModalDialogPlacement.Centre : ModalDialogPlacement.InlineEnd;

    /// <summary>The width the open dialog asks for, for <see cref="DialogPlacement"/>.</summary>
    /// <returns>The installation drawer's width while it is open, and the inline drawer's otherwise.</returns>
    public double DialogWidth => InstalledOn?.IsOpen == true ? 560 : 640;

    /// <summary>The accessible name for the open dialog: the installation drawer's while it is open, and the edit drawer's otherwise.</summary>
    public string DialogName => InstalledOn?.IsOpen == true ? InstalledOn.PanelName : EditDrawer.PanelName;

    /// <summary>Offered only where a unit is open, sold or held, the seller may manage serials, and a cover starts from an installation date.</summary>
    public bool CanInstalledOn => InstalledOn is not null
        && current is { } open
        && (open.Passport.State == SerialState.Sold || SerialStateRules.IsHeld(open.Passport.State))
        && permissions.Has(Permissions.InventorySerialManage)
        && DeviceInstalledOnViewModel.FromDateCovers(open, today()).Count > 0;

    /// <summary>The badge's tone — the achieved state's, and neutral before a unit is open.</summary>
    public StatusTone BadgeTone { get; private set; }

    /// <summary>Why the open was refused, or empty.</summary>
    public string Refusal => refusal;

    /// <summary>Whether a refusal is in force.</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Whether the edit command is offered.</summary>
    /// <returns><c>false</c> without a unit open, for a unit not held, and without <see cref="Permissions.InventorySerialManage"/>.</returns>
    public bool CanEdit => current?.Passport is { } d && SerialStateRules.IsHeld(d.State)
        && permissions.Has(Permissions.InventorySerialManage);

    /// <summary>Whether the check command is offered — the command that clears <see cref="SerialState.ToCheck"/>.</summary>
    /// <returns><c>false</c> without a unit open, any state but <see cref="SerialState.ToCheck"/>, and without <see cref="Permissions.InventorySerialManage"/>.</returns>
    public bool CanCheck => current?.Passport is { } d && d.State == SerialState.ToCheck
        && permissions.Has(Permissions.InventorySerialManage);

    /// <summary>Whether the write-off command is offered.</summary>
    /// <returns><c>false</c> without a route, over no unit, any state but <see cref="SerialState.ToCheck"/>, and without <see cref="Permissions.InventoryAdjust"/>.</returns>
    public bool CanWriteOff => writeOffRoute is not null && current?.Passport is { } d && d.State == SerialState.ToCheck
        && permissions.Has(Permissions.InventoryAdjust);

    /// <summary>Whether the print-label command is offered — a route the shell wired, and a unit in the shop or with its supplier.</summary>
    public bool CanPrintLabel => printLabelRoute is not null && current?.Passport is { State: SerialState.InStock or SerialState.WithSupplier };

    /// <summary>Whether the open unit is one returned to be checked.</summary>
    public bool IsToCheck => current?.Passport is { State: SerialState.ToCheck };

    /// <summary>Whether copying details has anything to copy — only over a unit.</summary>
    public bool CanCopyDetails => current is not null;

    /// <summary>Whether the timeline has rounds below those shown, which the button pages in.</summary>
    public bool HasOlder => Timeline.HasOlder;

    /// <summary>
    /// The copyable reading: the product and the status strip above the card, then the passport's own lines, or empty
    /// before a unit is open. It feeds <see cref="CopyDetailsAsync"/> and the drawers.
    /// </summary>
    public string DetailsText()
        => current is null ? string.Empty : DeviceDetailsText.Compose(Aside, Strip, Passport.DetailLines());

    /// <summary>Copies <see cref="DetailsText"/> to the clipboard.</summary>
    /// <param name="write">The platform's own clipboard write.</param>
    /// <returns>The copy; its outcome is reported through <see cref="INotifier"/>.</returns>
    public Task CopyDetailsAsync(Func<string, Task<bool>> write)
        => DeviceDetailsText.CopyAsync(DetailsText(), write, notifier, Localiser);

    /// <summary>Aims the write-off command at a write-off screen; withheld where none is reachable.</summary>
    /// <param name="route">Opens the page that takes the wanted unit, and returns whether a page was.</param>
    public void AttachWriteOff(Func<StockIntent, bool> route)
    {
        // Raising CanWriteOff lets the command appear as soon as a route is wired, without
        // reopening the unit.
        writeOffRoute = route;
        Notify(nameof(CanWriteOff));
    }

    /// <summary>Aims the completion block's product link at that product's screen.</summary>
    /// <param name="route">Opens the product's page, and returns whether a page was taken.</param>
    public void AttachProductRoute(Func<Guid, bool> route) => Completion.AttachProductRoute(route);

    /// <summary>Aims the timeline's party links at customer history.</summary>
    /// <param name="route">Opens the customer's page, and returns whether a page was taken.</param>
    public void AttachCustomerRoute(Func<Guid, bool> route) => Timeline.UseCustomerRoute(route);

    /// <summary>Aims the print-label command at the machine's printer; withheld where no route is wired.</summary>
    /// <param name="route">Prints the unit's label, and returns whether the shell had a printer to take it.</param>
    public void AttachPrintLabel(Func<Guid, bool> route)
    {
        // Raising CanPrintLabel lets the command appear as soon as the shell wires a printer
        // route.
        printLabelRoute = route;
        Notify(nameof(CanPrintLabel));
    }

    /// <summary>Opens the page for the unit carrying a code, the shape a label scan arrives through.</summary>
    /// <param name="code">The serial code.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns><c>false</c> where no such unit exists.</returns>
    public async Task<bool> OpenAsync(string code, CancellationToken cancellationToken = default)
    {
        // A null code is read as empty and surrounding blanks are dropped, so a scan with a
        // trailing newline still finds its unit; a blank code returns false without reading
        // anything.
        var typed = (code ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            return false;
        }

        // The lookup runs off the UI thread; ConfigureAwait(true) brings the rest back to it,
        // since OpenAsync by uid and Apply touch bound state. An unknown code yields null and so
        // false without a second read.
        Guid? uid = await Task.Run(() => sources.FindDevice(typed), cancellationToken).ConfigureAwait(true);
        return uid is { } found && await OpenAsync(found, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Opens the page for one unit, and reads its facts, rounds, and parties.</summary>
    /// <param name="serialUid">The wanted unit.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns><c>false</c> where no such unit exists or the seller is not permitted.</returns>
    public async Task<bool> OpenAsync(Guid serialUid, CancellationToken cancellationToken = default)
    {
        // A refused or missing read has already set the refusal text in ReadAsync, and the page
        // keeps showing the previous unit untouched.
        DeviceView? read = await ReadAsync(serialUid, 0, cancellationToken).ConfigureAwait(true);
        if (read is null)
        {
            return false;
        }

        // Opened another unit while one had a drawer open — the drawer closes with the reading it was opened over.
        if (current is null || current.Passport.SerialUid != serialUid)
        {
            EditDrawer.Close();
            CheckDrawer.Close();
            InstalledOn?.Close();
        }

        Apply(read);
        return true;
    }

    /// <summary>
    /// Re-reads the open unit's first page of rounds and shows it, doing nothing where no unit is open or a drawer is open.
    /// </summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // A reload while a drawer is open is skipped so the drawer's edits are not rebuilt under
        // the seller; the Saved handlers rely on the drawer having closed before they fire, or the
        // re-read is lost.
        if (current is not { } open || IsDrawerOpen)
        {
            return;
        }

        DeviceView? read = await ReadAsync(open.Passport.SerialUid, 0, cancellationToken).ConfigureAwait(true);
        // The page may have moved to another unit or closed while the read was in flight, so the
        // result is applied only when it is still about the unit shown.
        if (read is not null && current?.Passport.SerialUid == read.Passport.SerialUid)
        {
            Apply(read);
        }
    }

    /// <summary>Reads the rounds below those shown and folds them in — the button's command.</summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task LoadOlderAsync(CancellationToken cancellationToken = default)
    {
        if (current is not { } open || loadingOlder || !Timeline.HasOlder)
        {
            return;
        }

        // The flag stops a second click from starting an overlapping read of the same page; the
        // finally clears it even when the read throws or is cancelled.
        loadingOlder = true;
        try
        {
            // Pages hold ten rounds, matching the page size ReadAsync sends, so the next page
            // index is the rounds already loaded over ten; with 20 rounds loaded this asks for
            // page 2. A partial last page gives the same index again.
            int next = Timeline.LoadedRounds / 10;
            DeviceView? read = await ReadAsync(open.Passport.SerialUid, next, cancellationToken).ConfigureAwait(true);
            // As with reload, the older rounds are folded in only if the same unit is still open;
            // HasOlder is raised here because it reads straight through to the timeline.
            if (read is not null && current?.Passport.SerialUid == read.Passport.SerialUid)
            {
                Timeline.Append(read);
                Notify(nameof(HasOlder));
            }
        }
        finally
        {
            loadingOlder = false;
        }
    }

    /// <summary>Opens the drawer for saying the unit went into a phone.</summary>
    /// <returns><c>false</c> where the drawer was not offered or did not open.</returns>
    public bool BeginInstalledOn()
        => CanInstalledOn && current is { } open && InstalledOn!.Open(open);

    /// <summary>
    /// Goes back: asks the open drawer to close, or raises <see cref="BackRequested"/> where no drawer is open.
    /// </summary>
    public void Back()
    {
        // The installation drawer is checked first because it shows as a centred card above the
        // inline drawers; each branch closes only one drawer per Back press.
        if (InstalledOn?.IsOpen == true)
        {
            InstalledOn.RequestClose();
            return;
        }

        if (EditDrawer.IsOpen)
        {
            EditDrawer.RequestClose();
            return;
        }

        if (CheckDrawer.IsOpen)
        {
            CheckDrawer.RequestClose();
            return;
        }

        // The event is raised only when no drawer was open, so a single Back never both closes a
        // drawer and leaves the page.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Closes the open unit and every drawer, leaving the placeholder.</summary>
    public void Close()
    {
        EditDrawer.Close();
        CheckDrawer.Close();
        InstalledOn?.Close();
        // The drawers close before the reading is dropped so none is left open over a unit the
        // page no longer holds; Refresh then resolves the empty placeholder lines.
        current = null;
        Timeline.Clear();
        Completion.Clear();
        Refresh();
    }

    /// <summary>Opens the edit drawer over the open unit's own record.</summary>
    /// <param name="cancellationToken">Cancels the variant read.</param>
    public async Task BeginEditAsync(CancellationToken cancellationToken = default)
    {
        if (current is not { } open || !CanEdit)
        {
            return;
        }

        // The variant list is read before the drawer opens, so the drawer never shows without its
        // choices; CanEdit is checked again because the command may fire after the state changed.
        EditDrawer.Open(open, await VariantsAsync(open, cancellationToken).ConfigureAwait(true));
    }

    /// <summary>Opens the check drawer over the open unit's own record.</summary>
    /// <param name="cancellationToken">Cancels the variant read.</param>
    public async Task BeginCheckAsync(CancellationToken cancellationToken = default)
    {
        if (current is not { } open || !CanCheck)
        {
            return;
        }

        CheckDrawer.Open(open, await VariantsAsync(open, cancellationToken).ConfigureAwait(true));
    }

    /// <summary>Asks the shell for the write-off screen with this unit staged.</summary>
    /// <returns><c>false</c> where the command is withheld, or no page was taken.</returns>
    public bool WriteOff()
        => CanWriteOff && current is { } open
        && writeOffRoute!(StockIntent.Adjust(open.Passport.ProductUid, serialUid: open.Passport.SerialUid));

    /// <summary>Asks the machine to print this unit's own label, and reports whether anything printed.</summary>
    /// <returns><c>false</c> where the command is withheld, or the shell has no printer.</returns>
    public bool PrintLabel()
        => CanPrintLabel && current is { } open
        && printLabelRoute!(open.Passport.SerialUid);

    /// <summary>Whether either of the page's drawers holds edits that were never saved.</summary>
    public bool HasUnsavedDrawer => EditDrawer.IsDirty || CheckDrawer.IsDirty;

    /// <summary>Lets the drawer holding unsaved edits ask before leaving, or the check drawer where none does.</summary>
    /// <param name="proceed">What a seller who agrees to lose the edit meant by leaving.</param>
    public void AskToLeave(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);
        (EditDrawer.IsDirty ? EditDrawer : CheckDrawer).AskToLeave(proceed);
    }

    /// <summary>Re-reads the shown reading through the vocabularies, and rebuilds the screen's own lines.</summary>
    protected override void Resolve()
    {
        BackText = Localiser.Text(SerialPageStringKeys.Back);
        FactsHeading = Localiser.Text(DeviceScreenStringKeys.CardAbout);
        PrintLabelText = Localiser.Text(DeviceScreenStringKeys.ActionPrintLabel);
        CopyDetailsText = Localiser.Text(DeviceScreenStringKeys.CopyDetails);
        CopyCaptions = new CopyCaptions(Localiser.Text(HelpStringKeys.Copy), Localiser.Text(CommonStringKeys.CopyValue));
        EditText = Localiser.Text(SerialPageStringKeys.EditDetails);
        WriteOffText = Localiser.Text(DeviceScreenStringKeys.ActionWriteOff);
        CheckText = Localiser.Text(DeviceScreenStringKeys.ActionCheck);
        InstalledOnText = Localiser.Text(DeviceWarrantyStringKeys.InstalledAction);
        // Completion is null-checked because the base constructor may call Resolve before the
        // constructor assigns it.
        Completion?.Refresh();

        // The strip is cleared before the open check so an empty page never keeps cells from the
        // last unit.
        Strip.Clear();
        if (current is not { } open)
        {
            // Title, Badge and Aside all become empty together, which is what the placeholder
            // binds to before a unit is open.
            string word = Badge = Aside = string.Empty;
            Title = word;
            return;
        }

        var device = open.Passport;
        var code = DeviceScreenWords.DisplayCode(DeviceScreenWords.CodesOf(device.Codes, string.Empty));
        (string product, string version) = DeviceScreenWords.NameOf(device.ProductName, device.ParentProductName, device.VariantLabel);
        Title = code.Code;
        Badge = Localiser.Text(DeviceScreenWords.StateKey(device.State));
        BadgeTone = DeviceScreenWords.ToneOf(device.State);
        // With a variant the aside reads product, a middle dot, then the variant, as in "Phone X ·
        // 128 GB"; without one it is only the product name.
        Aside = version.Length > 0 ? product + " · " + version : product;
        BuildStrip(open);

        // The child cards are refreshed after the page's own lines so they resolve in the same
        // language pass.
        Passport.Refresh();
        Timeline.Refresh();
        EditDrawer.Refresh();
        CheckDrawer.Refresh();
        InstalledOn?.Refresh();
    }

    private void Apply(DeviceView read)
    {
        // The refusal is cleared because a successful read replaces any earlier refusal;
        // Timeline.Show resets the loaded rounds to this first page.
        current = read;
        refusal = string.Empty;
        Timeline.Show(read);
        Passport.Show(read.Passport, read.ShowsPta);
        Completion.Show(read, WhereTag(read));
        Refresh();
    }

    private async Task<DeviceView?> ReadAsync(Guid serialUid, int pageIndex, CancellationToken cancellationToken)
    {
        // Each read begins as the current actor, so the operation's guard decides on who is acting
        // now rather than who opened the page.
        var who = actors.BeginActionAs();
        var request = new DeviceViewRequest(serialUid, pageIndex, 10);
        // The operation runs on the thread pool; ConfigureAwait(true) returns to the UI thread,
        // which the refusal notifications and timeline updates below require.
        GuardedOutcome<DeviceView> read = await Task.Run(() => view.InvokeAsync(who, request, cancellationToken), cancellationToken).ConfigureAwait(true);
        // A guard refusal yields null, the same as a missing unit, so callers cannot tell the two
        // apart except through Refusal.
        if (read.Verdict != GuardVerdict.Executed)
        {
            refusal = SerialRefusals.For(read.Verdict, Localiser, ownership);
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            return null;
        }

        // An allowed read with no result still means the unit was not found, so that text is set
        // here; any other allowed read clears the refusal.
        refusal = read.Result is null ? Localiser.Text(SerialPageStringKeys.UnitNotFound) : string.Empty;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));

        // The parties the rounds name are read in one go, and their contacts put beside the timeline's links; nothing is
        // asked where no round names one.
        if (read.Result is { } result)
        {
            // Only legal parties and natural persons who are also customers are looked up;
            // Distinct on the record collapses repeats, so a party named in many rounds is asked
            // for once.
            var parties = result.Rounds
                .SelectMany(round => round.Entries)
                .Where(entry => entry.PartyUid is not null
                    && (entry.PartyKind == DevicePartyKind.Supplier
                        || (entry.PartyKind == DevicePartyKind.Customer && entry.PartyIsAlsoCustomer)))
                .Select(entry => new DevicePartyRef(entry.PartyUid!.Value, IsSupplier: entry.PartyKind == DevicePartyKind.Supplier))
                .Distinct()
                .ToArray();
            // The contact lookup is skipped entirely when no round names a qualifying party.
            if (parties.Length > 0)
            {
                Timeline.AddContacts(await Task.Run(() => sources.PartyContacts(parties), cancellationToken).ConfigureAwait(true));
            }
        }

        return read.Result;
    }

    /// <summary>The product's variant choices the drawer picks from, read where the drawer is opened.</summary>
    private Task<IReadOnlyList<DeviceVariantChoice>> VariantsAsync(DeviceView open, CancellationToken cancellationToken)
        => Task.Run(() => sources.VariantChoices(open.Passport.ProductUid), cancellationToken);

    private string WhereValue(DevicePassport device)
        => device.State switch
        {
            SerialState.Sold => Localiser.Text(DeviceScreenStringKeys.WhereSold),
            SerialState.WrittenOff => Localiser.Text(DeviceScreenStringKeys.WhereWrittenOff),
            SerialState.ReturnedToSupplier => Localiser.Text(DeviceScreenStringKeys.WhereReturnedToSupplier),
            SerialState.WithSupplier => Localiser.Text(DeviceScreenStringKeys.WhereWithSupplier),
            _ => device.LocationName.Length > 0 ? device.LocationName : Localiser.Text(DeviceScreenStringKeys.WhereUnknown),
        };

    private string WhereTag(DeviceView open)
    {
        // A sold unit names its last sale; every other unit names the round it came in by.
        var opening = open.Rounds.Count > 0 ? open.Rounds[0] : null;
        // A sold unit whose first round has no sale recorded falls through to the intake wording
        // instead.
        if (open.Passport.State == SerialState.Sold && opening?.LastSale is { } sale)
        {
            var date = Formatter.DateOf(sale.At);
            return sale.PartyName.Length > 0
                ? Localiser.Text(DeviceScreenStringKeys.StripSoldTo, Args(("date", date), ("party", sale.PartyName)))
                : Localiser.Text(DeviceScreenStringKeys.StripSold, Args(("date", date)));
        }

        // A unit with no intake recorded in its first round gets no tag at all.
        if (opening?.CameIn is not { } intake)
        {
            return string.Empty;
        }

        var intakeDate = Formatter.DateOf(intake.At);
        return intake.PartyName.Length > 0
            ? Localiser.Text(DeviceScreenStringKeys.StripCameIn, Args(("date", intakeDate), ("party", intake.PartyName)))
            : Localiser.Text(DeviceScreenStringKeys.StripCameInNoParty, Args(("date", intakeDate)));
    }

    private (string Key, string Value, bool Muted, string Sub, string Extra) BatteryCell(DevicePassport device)
    {
        var label = Localiser.Text(DeviceScreenStringKeys.StripBattery);
        if (device.Battery is not { } battery)
        {
            // A unit with no measured battery gets a muted cell reading that it was not measured,
            // not a zero.
            return (label, Localiser.Text(DeviceScreenStringKeys.StripNotMeasured), true, string.Empty, string.Empty);
        }

        var value = Localiser.Text(DeviceScreenStringKeys.ShortBattery, Args(("percent", Formatter.Count(battery))));
        // The cycles line appears only when a count is present; a battery percentage without
        // cycles leaves the sub line empty.
        return (label, value, false, device.Cycles is { } cycles ? Localiser.Plural(DeviceScreenStringKeys.StripCycles, cycles) : string.Empty, string.Empty);
    }

    private (string Key, string Value, bool Muted, string Sub, string Extra) WarrantyCell(DevicePassport device)
    {
        var label = Localiser.Text(DeviceScreenStringKeys.StripWarranty);
        // Cover lines are evaluated against the injected clock, so tests and the passport agree on
        // what counts as live today.
        var live = device.CoverLinesOn(today());
        if (live.Count == 0)
        {
            return (label, Localiser.Text(DeviceScreenStringKeys.StripNoCover), true, string.Empty, string.Empty);
        }

        // The first live cover line is the one the strip names.
        var cover = live[0];
        // A cover with an empty name gets the legacy wording instead of an empty label.
        var name = cover.Name.Length == 0
            ? Localiser.Text(DeviceScreenStringKeys.CoverLegacyName)
            : DeviceWarrantyWords.NameOf(Localiser, cover.Name);

        // Ended and dated covers fall back to today when the cover has no date, so the strip
        // always shows some date rather than failing.
        var until = cover.State switch
        {
            DeviceCoverState.StartsAtSale => Localiser.Text(DeviceScreenStringKeys.StripStartsWhenSold),
            DeviceCoverState.Pending => Localiser.Text(DeviceWarrantyStringKeys.StripStartsOnInstallation),
            DeviceCoverState.Ended => Localiser.Text(DeviceWarrantyStringKeys.StripEnded, Args(("date", Formatter.BusinessDate(cover.Date ?? today())))),
            _ => Localiser.Text(DeviceScreenStringKeys.StripUntil, Args(("date", Formatter.BusinessDate(cover.Date ?? today())))),
        };

        return (label, name, false, string.Empty, until);
    }

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        // Ordinal keys match placeholder names exactly; a repeated name keeps its last value
        // instead of throwing.
        var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach ((var name, var value) in pairs)
        {
            map[name] = value;
        }

        return map;
    }
}
