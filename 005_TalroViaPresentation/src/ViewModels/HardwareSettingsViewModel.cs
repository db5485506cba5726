using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The screen where a printer is set up: a list of printers already set up,
/// a list of printers found, and a form to set one up or edit one.
/// </summary>
/// <remarks>
/// The address is typed in by hand only for a network printer. Choosing a
/// printer that was found, or editing one that is set up, takes the route,
/// and the address it carries, from the survey or from the stored printer.
/// </remarks>
public sealed class HardwareSettingsViewModel : LocalisedViewModel
{
    private readonly ILocaliser _localiser;
    private readonly IPrinterConfigurationStore _printers;
    private readonly ConfigurePrinterOperation _configure;
    private readonly TestPrintOperation _testPrint;
    private readonly Func<CancellationToken, Task<PrinterSurvey>> _discover;
    private readonly Func<UserActor?> _actor;
    private readonly Func<CancellationToken, Task<int>> _drain;
    private readonly Func<string, Task<bool?>> _openDrawer;
    private readonly Func<bool> _openBluetoothSettings;
    private readonly int _deviceOrdinal;
    private readonly ArchivePrinterOperation? _archive;
    private readonly Func<string, int> _waitingFor;

    private bool _drawerAttached;
    private int _feedLinesBeforeCut;
    private bool _searched;
    private bool _bluetoothOn;
    private Guid _editing;
    private bool _built;

    public string Title { get; private set; } = string.Empty;

    public string Intro { get; private set; } = string.Empty;

    public string ConfiguredHeading { get; private set; } = string.Empty;

    public string NoneConfigured { get; private set; } = string.Empty;

    public string FoundHeading { get; private set; } = string.Empty;

    public string LookAgainLabel { get; private set; } = string.Empty;

    public string LookingText { get; private set; } = string.Empty;

    public string NothingFoundText { get; private set; } = string.Empty;

    public string OtherWindowsLabel { get; private set; } = string.Empty;

    public string SetUpLabel { get; private set; } = string.Empty;

    public string EditLabel { get; private set; } = string.Empty;

    public string AddNetworkLabel { get; private set; } = string.Empty;

    public string TestPrintLabel { get; private set; } = string.Empty;

    public string OpenDrawerLabel { get; private set; } = string.Empty;

    public string SendQueuedLabel { get; private set; } = string.Empty;

    public string BluetoothSettingsLabel { get; private set; } = string.Empty;

    public string FormTitle { get; private set; } = string.Empty;

    public string NameLabel { get; private set; } = string.Empty;

    public string ConnectionLabel { get; private set; } = string.Empty;

    public string RouteUsbLabel { get; private set; } = string.Empty;

    public string RouteWindowsLabel { get; private set; } = string.Empty;

    public string AddressLabel { get; private set; } = string.Empty;

    public string AddressHelp { get; private set; } = string.Empty;

    public string PaperLabel { get; private set; } = string.Empty;

    public string Paper58Label { get; private set; } = string.Empty;

    public string Paper80Label { get; private set; } = string.Empty;

    public string ColumnsLabel { get; private set; } = string.Empty;

    public string DrawerLabel { get; private set; } = string.Empty;

    public string DefaultLabel { get; private set; } = string.Empty;

    public string LabelPrinterLabel { get; private set; } = string.Empty;

    public string LabelPrinterHelp { get; private set; } = string.Empty;

    public string LanguageLabel { get; private set; } = string.Empty;

    public string LanguageEscPosLabel { get; private set; } = string.Empty;

    public string LanguageTsplLabel { get; private set; } = string.Empty;

    public string LanguageZplLabel { get; private set; } = string.Empty;

    public string ResolutionLabel { get; private set; } = string.Empty;

    public string ResolutionHelp { get; private set; } = string.Empty;

    public string SaveLabel { get; private set; } = string.Empty;

    public string SavedTogetherText { get; private set; } = string.Empty;

    public string CloseLabel { get; private set; } = string.Empty;

    private string _showAdvanced = string.Empty;
    private string _hideAdvanced = string.Empty;

    public string BluetoothHint { get; private set; } = string.Empty;

    public string Status { get; private set; } = string.Empty;

    /// <summary>
    /// How the printer being set up is reached. In the form's own
    /// vocabulary, so it can show the address the cashier just typed before
    /// any of it is saved.
    /// </summary>
    public string ConnectionSummary { get; private set; } = string.Empty;

    /// <summary>The format the form is building for.</summary>
    public PrinterLanguage Language
    {
        get => _language;
        set { _language = value; Edited(); }
    }

    private PrinterLanguage _language = PrinterLanguage.EscPos;

    /// <summary>What the label printer reports it prints at, 203 when it does not say.</summary>
    public int DotsPerInch
    {
        get => _dotsPerInch;
        set { _dotsPerInch = value; Edited(); }
    }

    private int _dotsPerInch = 203;

    /// <summary>Outcome of the last save, in the form's own destination.
    /// Empty when nothing has been said, which until someone saves is every
    /// time the form opens.</summary>
    public string FormStatus { get; private set; } = string.Empty;

    public HardwareSettingsViewModel(
        ILocaliser localiser,
        IPrinterConfigurationStore printers,
        ConfigurePrinterOperation configure,
        TestPrintOperation testPrint,
        Func<CancellationToken, Task<PrinterSurvey>> discover,
        Func<UserActor?> actor,
        Func<CancellationToken, Task<int>> drain,
        Func<string, Task<bool?>> openDrawer,
        Func<bool> openBluetoothSettings,
        int deviceOrdinal,
        ArchivePrinterOperation? archive = null,
        Func<string, int>? waitingFor = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(printers);
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(testPrint);
        ArgumentNullException.ThrowIfNull(discover);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(drain);
        ArgumentNullException.ThrowIfNull(openDrawer);
        ArgumentNullException.ThrowIfNull(openBluetoothSettings);
        _localiser = localiser;
        _printers = printers;
        _configure = configure;
        _testPrint = testPrint;
        _discover = discover;
        _actor = actor;
        _drain = drain;
        _openDrawer = openDrawer;
        _openBluetoothSettings = openBluetoothSettings;
        _deviceOrdinal = deviceOrdinal;
        _archive = archive;
        // With no host supplying the count, every printer reports zero jobs waiting.
        _waitingFor = waitingFor ?? (static _ => 0);

        Configured = [];
        Found = [];
        OtherWindows = [];

        // Resolve runs before _built is set, so the constructor only loads the text and does not
        // read the store. A later Resolve, after a change of language, also reloads the lists so
        // their localised descriptions change with it.
        Resolve();
        _built = true;
    }

    public string AdvancedLabel => ShowAdvanced ? _hideAdvanced : _showAdvanced;

    public IReadOnlyList<ConfiguredPrinterViewModel> Configured { get; private set; }

    public bool HasConfigured => Configured.Count > 0;

    public bool HasNoConfigured => Configured.Count == 0;

    public IReadOnlyList<FoundPrinterViewModel> Found { get; private set; }

    public bool HasFound => Found.Count > 0;

    public IReadOnlyList<FoundPrinterViewModel> OtherWindows { get; private set; }

    public bool HasOtherWindows => OtherWindows.Count > 0;

    public bool ShowOtherWindows { get; private set; }

    public bool HasBluetoothHint => BluetoothHint.Length > 0;

    public bool IsLooking { get; private set; }

    /// <summary>
    /// The page has looked and found nothing to set up, either of the two
    /// kinds of printer. <c>True</c> only on a page that has looked.
    /// </summary>
    public bool IsNothingFound => _searched && !IsLooking && Found.Count == 0 && OtherWindows.Count == 0;

    public bool HasStatus => Status.Length > 0;

    public bool IsFormOpen { get; private set; }

    public bool IsEditing => _editing != Guid.Empty;

    /// <summary>Which way of reaching the printer the form is setting up.</summary>
    public PrintTargetKind FormTarget => _formTarget;

    /// <summary>Drive over the network: the only route by address, and the
    /// default when nothing has been chosen yet.</summary>
    public bool IsNetworkForm => FormTarget == PrintTargetKind.EscPosNetwork;

    /// <summary>The printer was found rather than named.</summary>
    public bool IsFoundForm => !IsNetworkForm;

    /// <summary>
    /// Both routes were seen for the same printer, so the form offers the
    /// choice. With only one of them there is nothing to choose.
    /// </summary>
    public bool CanChooseRoute => _usbEndpoint.Length > 0 && _queueEndpoint.Length > 0;

    /// <summary>
    /// The setter acts only on true, and only when that route was found. A radio button clearing
    /// itself, or a choice with no endpoint behind it, leaves the route as it was.
    /// </summary>
    public bool IsRouteUsb
    {
        get => FormTarget == PrintTargetKind.EscPosUsb;
        set { if (value && _usbEndpoint.Length > 0) { ChooseRoute(PrintTargetKind.EscPosUsb); } }
    }

    public bool IsRouteWindows
    {
        get => FormTarget == PrintTargetKind.EscPosWindowsQueue;
        set { if (value && _queueEndpoint.Length > 0) { ChooseRoute(PrintTargetKind.EscPosWindowsQueue); } }
    }

    /// <summary>The endpoints the found branches carry, kept apart because the
    /// cashier may move between them without losing what was found.</summary>
    private string _usbEndpoint = string.Empty;

    private string _queueEndpoint = string.Empty;

    private string _bluetoothEndpoint = string.Empty;

    private PrintTargetKind _formTarget = PrintTargetKind.EscPosNetwork;

    private string _name = string.Empty;

    private string _endpoint = string.Empty;

    public string PrinterName
    {
        get => _name;
        set
        {
            _name = value ?? string.Empty;
            Notify(nameof(PrinterName));
            Edited();
        }
    }

    public string Endpoint
    {
        get => _endpoint;
        set
        {
            _endpoint = value ?? string.Empty;
            Notify(nameof(Endpoint));
            Edited();
        }
    }

    /// <summary>Raised when anything the form carries changes. The page watches
    /// it to know when there is something worth keeping. Not raised while the
    /// form is being filled in, which is not editing.</summary>
    public event EventHandler? FormEdited;

    /// <summary>Everything the form carries, joined, for telling "nothing has
    /// been keyed" from "something has".</summary>
    public string FormFingerprint => string.Join('|',
        _name, _endpoint, _isEightyMillimetre, _charactersPerLine, _drawerAttached,
        _isDefaultPrinter, (int)_cut, _feedLinesBeforeCut, _drawerPulseMilliseconds,
        (int)_language, _dotsPerInch, _isLabelPrinter);

    private bool _quiet;

    public bool IsEightyMillimetre
    {
        get => _isEightyMillimetre;
        set { _isEightyMillimetre = value; Notify(nameof(IsEightyMillimetre)); Edited(); }
    }

    public int CharactersPerLine
    {
        get => _charactersPerLine;
        set { _charactersPerLine = value; Notify(nameof(CharactersPerLine)); Edited(); }
    }

    public bool DrawerAttached
    {
        get => _drawerAttached;
        set { _drawerAttached = value; Notify(nameof(DrawerAttached)); Edited(); }
    }

    public bool IsDefaultPrinter
    {
        get => _isDefaultPrinter;
        set { _isDefaultPrinter = value; Notify(nameof(IsDefaultPrinter)); Edited(); }
    }

    /// <summary>How the paper is cut after a receipt.</summary>
    public CutBehaviour Cut
    {
        get => _cut;
        set
        {
            _cut = value;
            Notify(nameof(Cut));
            Notify(nameof(IsCutFull));
            Notify(nameof(IsCutPartial));
            Notify(nameof(IsCutNone));
            Edited();
        }
    }

    public bool IsCutFull
    {
        get => _cut == CutBehaviour.Full;
        set { if (value) { Cut = CutBehaviour.Full; } }
    }

    public bool IsCutPartial
    {
        get => _cut == CutBehaviour.Partial;
        set { if (value) { Cut = CutBehaviour.Partial; } }
    }

    public bool IsCutNone
    {
        get => _cut == CutBehaviour.None;
        set { if (value) { Cut = CutBehaviour.None; } }
    }

    /// <summary>Extra blank lines between the last line of the receipt and
    /// the cut. The form takes what is added; the station carries five
    /// underneath anyway.</summary>
    public int FeedLinesBeforeCut
    {
        get => _feedLinesBeforeCut;
        set { _feedLinesBeforeCut = value; Notify(nameof(FeedLinesBeforeCut)); Edited(); }
    }

    public int DrawerPulseMilliseconds
    {
        get => _drawerPulseMilliseconds;
        set { _drawerPulseMilliseconds = value; Notify(nameof(DrawerPulseMilliseconds)); Edited(); }
    }

    private bool _isEightyMillimetre = true;
    private int _charactersPerLine = PrinterProfile.DefaultCharactersPerLine(PaperWidth.Mm80);
    private bool _isDefaultPrinter = true;
    private CutBehaviour _cut = CutBehaviour.Partial;
    private int _drawerPulseMilliseconds = 100;
    private IReadOnlyList<DetectedPrinter> _detected = [];

    /// <summary>Which printer is being edited, or <c>Guid.Empty</c> for a new one.</summary>
    public Guid EditingUid => _editing;

    private void Edited()
    {
        if (!_quiet)
        {
            FormEdited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether the form shows its advanced settings.</summary>
    public bool ShowAdvanced { get; private set; }

    /// <summary>Whether the printer being set up prints labels rather than
    /// receipts.</summary>
    public bool IsLabelPrinter
    {
        get => _isLabelPrinter;
        set { _isLabelPrinter = value; Edited(); }
    }

    private bool _isLabelPrinter;

    /// <summary>The printer talks ESC/POS.</summary>
    public bool IsEscPos
    {
        get => Language == PrinterLanguage.EscPos;
        set { if (value) { Language = PrinterLanguage.EscPos; } }
    }

    /// <summary>The printer talks TSPL. See <see cref="IsEscPos"/>.</summary>
    public bool IsTspl
    {
        get => Language == PrinterLanguage.Tspl;
        set { if (value) { Language = PrinterLanguage.Tspl; } }
    }

    /// <summary>The printer talks ZPL. See <see cref="IsEscPos"/>.</summary>
    public bool IsZpl
    {
        get => Language == PrinterLanguage.Zpl;
        set { if (value) { Language = PrinterLanguage.Zpl; } }
    }

    /// <summary>True when the form has something to say.</summary>
    public bool HasFormStatus => FormStatus.Length > 0;

    /// <summary>
    /// Looks again for printers, then reads the list of printers set up.
    /// </summary>
    public async Task LookAgainAsync(CancellationToken cancellationToken = default)
    {
        IsLooking = true;
        NotifyLists();

        try
        {
            PrinterSurvey survey = await _discover(cancellationToken);
            _detected = survey.Printers;
            _bluetoothOn = survey.BluetoothOn;
            // The page counts as having looked only after a survey completes. A survey that throws
            // leaves _searched as it was, so row states and hints still reflect the last survey
            // that finished.
            _searched = true;
        }
        finally
        {
            IsLooking = false;
            // The list of printers set up is read again here, so a printer
            // set up while the survey was still running shows in the list
            // above once the survey finishes.
            //
            // Not cut short by cancellation: a list cut short writes back a
            // screen that is not there.
            IReadOnlyList<PrinterConfiguration>? configured = null;
            try
            {
                // The store is read off the UI thread without a token, so a cancelled survey still
                // gets a full list. ConfigureAwait(true) returns to the UI context before Reload
                // writes the bound lists.
                configured = await Task.Run(ReadConfigured, CancellationToken.None).ConfigureAwait(true);
            }
            finally
            {
                // The list is null only when the read threw. The old rows then stay as they are,
                // the notification still runs so IsLooking clears on screen, and the exception
                // carries on to the caller.
                if (configured is not null)
                {
                    Reload(configured);
                }
                NotifyLists();
            }
        }
    }

    public void ToggleOtherWindows()
    {
        ShowOtherWindows = !ShowOtherWindows;
        Notify(nameof(ShowOtherWindows));
    }

    public void ToggleAdvanced()
    {
        ShowAdvanced = !ShowAdvanced;
        Notify(nameof(ShowAdvanced));
        Notify(nameof(AdvancedLabel));
    }

    /// <summary>Opens the form for a printer that was found, under the route it
    /// was found by. The address belongs to the route, and both are chosen
    /// from the survey rather than typed.</summary>
    public void BeginSetUp(string key)
    {
        // An endpoint that no longer appears in the last survey opens nothing.
        var chosen = _detected.FirstOrDefault(printer => printer.Endpoint == key);
        if (chosen is null)
        {
            return;
        }

        ResetForm();
        PrinterName = chosen.DisplayName;

        switch (chosen.Route)
        {
            case DetectedPrinterRoute.Usb:
                _usbEndpoint = chosen.Endpoint;
                // The Windows queue for the same USB device is looked up as well, so
                // CanChooseRoute can offer both routes for it.
                _queueEndpoint = QueueOnSameDevice(chosen.Endpoint)?.Endpoint ?? string.Empty;
                _formTarget = PrintTargetKind.EscPosUsb;
                break;
            case DetectedPrinterRoute.Bluetooth:
                _bluetoothEndpoint = chosen.Endpoint;
                _formTarget = PrintTargetKind.EscPosBluetooth;
                break;
            default:
                _queueEndpoint = chosen.Endpoint;
                _formTarget = PrintTargetKind.EscPosWindowsQueue;
                break;
        }

        OpenForm(HardwareStringKeys.FormTitleNew);
    }

    public void BeginAddNetwork()
    {
        ResetForm();
        _formTarget = PrintTargetKind.EscPosNetwork;
        OpenForm(HardwareStringKeys.FormTitleNew);
    }

    public void BeginEdit(Guid uid)
    {
        // Every stored printer for this device can be edited, including inactive ones, which the
        // list does not show.
        PrinterConfiguration? printer = _printers.ForDevice(_deviceOrdinal).FirstOrDefault(a => a.Uid == uid);
        if (printer is null)
        {
            return;
        }

        ResetForm();
        _editing = uid;
        _formTarget = printer.Target;
        PrinterName = printer.Name;

        switch (printer.Target)
        {
            case PrintTargetKind.EscPosUsb:
                _usbEndpoint = printer.Endpoint;
                _queueEndpoint = QueueOnSameDevice(printer.Endpoint)?.Endpoint ?? string.Empty;
                break;
            case PrintTargetKind.EscPosWindowsQueue:
                _queueEndpoint = printer.Endpoint;
                // For a stored Windows queue, the USB endpoint is taken from the queue that was
                // found to belong to the same device, so the form can offer both routes. Before
                // any survey there is none to find, and only the Windows route is offered.
                _usbEndpoint = _detected.FirstOrDefault(found =>
                    found.Route == DetectedPrinterRoute.WindowsQueue && found.Endpoint == printer.Endpoint)?.SameDeviceAs ?? string.Empty;
                break;
            case PrintTargetKind.EscPosBluetooth:
                _bluetoothEndpoint = printer.Endpoint;
                break;
            default:
                // Only a network printer keeps its address in the typed Endpoint field. Found
                // routes keep theirs in their own fields.
                Endpoint = printer.Endpoint;
                break;
        }

        IsLabelPrinter = printer.Profile.Width == PaperWidth.LabelRoll;
        // A label printer also sets this to true, but FormWidth checks for a label printer first,
        // so the paper choice does not apply to it.
        IsEightyMillimetre = printer.Profile.Width != PaperWidth.Mm58;
        CharactersPerLine = printer.Profile.CharactersPerLine;
        DrawerAttached = printer.Profile.DrawerAttached;
        IsDefaultPrinter = printer.IsDefault;
        Language = printer.Profile.Language;
        DotsPerInch = printer.Profile.DotsPerInch;
        Cut = printer.Profile.Cut;
        // The stored count includes the five lines the station always feeds, while the form shows
        // only the extra lines. A stored 8 shows as 3, and a stored 3 shows as 0 instead of going
        // negative. Saving adds the five back, so a stored 3 comes back as 5.
        FeedLinesBeforeCut = Math.Max(0, printer.Profile.FeedLinesBeforeCut - 5);
        DrawerPulseMilliseconds = printer.Profile.DrawerKickPulseMilliseconds;
        OpenForm(HardwareStringKeys.FormTitleEdit);
    }

    public void CloseForm()
    {
        IsFormOpen = false;
        Notify(nameof(IsFormOpen));
    }

    /// <summary>True when the last save was stopped by the licence lock rather
    /// than by any decision about the printer. The page says something quite
    /// different down the locked branch: not "could not be saved" but "the
    /// licence is locked".</summary>
    public bool SaveRefusedByLicenceLock { get; private set; }

    public async Task<PrinterConfigurationVerdict> SaveAsync(CancellationToken cancellationToken = default)
    {
        SaveRefusedByLicenceLock = false;
        UserActor? actor = _actor();
        if (actor is null)
        {
            SetFormStatus(_localiser.Text(HardwareStringKeys.RefusedPermission));
            return PrinterConfigurationVerdict.None;
        }

        // Feed before cut is sent as 5 plus the form's extra lines, the inverse of what BeginEdit
        // takes off. Extra lines of 2 are stored as 7. The endpoint comes from the chosen route
        // through FormEndpoint, so an address typed into Endpoint reaches the request only for a
        // network printer.
        GuardedOutcome<PrinterConfigurationOutcome> outcome = await _configure.InvokeAsync(
            actor,
            new PrinterConfigurationRequest(
                _editing, PrinterName, FormEndpoint, FormWidth, CharactersPerLine, DrawerAttached, IsDefaultPrinter,
                IsActive: true, Language, DotsPerInch, _formTarget, Cut, 5 + FeedLinesBeforeCut, DrawerPulseMilliseconds),
            cancellationToken);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // Any refusal by the guard returns NotPermitted. The licence lock is flagged apart
            // from the others so the page can word it differently.
            SaveRefusedByLicenceLock = outcome.Verdict == GuardVerdict.LicenceLocked;
            SetFormStatus(GuardRefusal(outcome.Verdict));
            return PrinterConfigurationVerdict.None;
        }

        PrinterConfigurationVerdict verdict = outcome.Result.Verdict;

        if (verdict != PrinterConfigurationVerdict.Saved)
        {
            SetFormStatus(Refusal(verdict));
            return verdict;
        }

        IsFormOpen = false;
        Notify(nameof(IsFormOpen));
        // After a save the form carries the uid the store returned, so a later save from the same
        // form is sent for that printer and not as a new one.
        _editing = outcome.Result.Uid;
        Notify(nameof(IsEditing));
        Notify(nameof(EditingUid));
        SetStatus(_localiser.Text(HardwareStringKeys.Saved));

        Reload();
        NotifyLists();
        return verdict;
    }

    public async Task MakeDefaultAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        // Only an active printer can be made the default. An inactive or unknown uid returns
        // without setting any status.
        PrinterConfiguration? printer = _printers.ForDevice(_deviceOrdinal).FirstOrDefault(a => a.Uid == uid && a.IsActive);
        if (printer is null)
        {
            return;
        }

        UserActor? actor = _actor();
        if (actor is null)
        {
            SetStatus(_localiser.Text(HardwareStringKeys.RefusedPermission));
            return;
        }

        // Every field is copied from the stored printer, including the feed count as stored,
        // because that count already holds the base five. Only IsDefault is forced to true, so
        // making a printer the default changes nothing else about it.
        GuardedOutcome<PrinterConfigurationOutcome> outcome = await _configure.InvokeAsync(
            actor,
            new PrinterConfigurationRequest(
                printer.Uid, printer.Name, printer.Endpoint, printer.Profile.Width, printer.Profile.CharactersPerLine,
                printer.Profile.DrawerAttached, IsDefault: true, IsActive: true, printer.Profile.Language, printer.Profile.DotsPerInch,
                printer.Target, printer.Profile.Cut, printer.Profile.FeedLinesBeforeCut, printer.Profile.DrawerKickPulseMilliseconds),
            cancellationToken);

        SetStatus(outcome.Verdict != GuardVerdict.Executed
            ? GuardRefusal(outcome.Verdict)
            : outcome.Result.Verdict == PrinterConfigurationVerdict.Saved
                ? _localiser.Text(HardwareStringKeys.Saved)
                : Refusal(outcome.Result.Verdict));
        Reload();
        NotifyLists();
    }

    /// <summary>Jobs still waiting to print on a printer, so the page can say
    /// how many there are under its row. Zero when nothing is waiting, when
    /// there is no host supplying the count, or for a set-up that is
    /// gone.</summary>
    public int WaitingFor(Guid uid)
    {
        // Jobs are counted by the printer's name, not its uid. An unknown uid gives zero without
        // asking the host.
        PrinterConfiguration? printer = _printers.ForDevice(_deviceOrdinal).FirstOrDefault(a => a.Uid == uid);
        return printer is null ? 0 : _waitingFor(printer.Name);
    }

    /// <summary>True when the host supplies the operation that takes a set-up
    /// printer away. A page built without one has nothing to do it with, and
    /// says so by offering no button rather than a button that has to be told
    /// it has no part to play.</summary>
    public bool CanRemove => _archive is not null;

    /// <summary>Takes a set-up printer away. The guard may refuse at the gate,
    /// before the verdict is ever seen.</summary>
    public async Task<bool> ArchiveAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        if (_archive is null)
        {
            return false;
        }

        UserActor? actor = _actor();
        if (actor is null)
        {
            SetStatus(_localiser.Text(HardwareStringKeys.RefusedPermission));
            return false;
        }

        GuardedOutcome<ArchivePrinterVerdict> outcome = await _archive.InvokeAsync(
            actor, new ArchivePrinterRequest(uid), cancellationToken);

        // A printer counts as removed only when the guard permits and the operation reports it
        // archived. The lists are reloaded either way.
        bool removed = outcome.Verdict == GuardVerdict.Executed && outcome.Result == ArchivePrinterVerdict.Archived;
        SetStatus(outcome.Verdict != GuardVerdict.Executed
            ? GuardRefusal(outcome.Verdict)
            : _localiser.Text(removed ? SetupHardwareStringKeys.Removed : SetupHardwareStringKeys.RemoveRefused));

        Reload();
        NotifyLists();
        return removed;
    }

    /// <summary>
    /// Returns null when the form states nothing that could be tested on.
    /// Judged on the form's own route, because the branches are filled in
    /// differently: a network printer is the only route whose address is
    /// keyed, while a found printer carries the address found by survey
    /// alone.
    /// </summary>
    public async Task<PrintOutcome?> TestPrintFormAsync(CancellationToken cancellationToken = default)
    {
        // The address is normalised for the form's own route, so the same text can pass on one
        // route and fail on another.
        string? normalised = ConfigurePrinterOperation.NormaliseEndpoint(_formTarget, FormEndpoint);
        if (normalised is null)
        {
            SetFormStatus(_localiser.Text(HardwareStringKeys.RefusedAddress));
            return null;
        }

        // These bounds are the same ones the refusal messages state: 24 to 160 columns, 100 to
        // 1200 dpi, 0 to 11 extra feed lines, and 2 to 510 ms of drawer pulse. A test is refused
        // here, before anything is sent.
        if (CharactersPerLine is < 24 or > 160)
        {
            SetFormStatus(Refusal(PrinterConfigurationVerdict.RefusedColumnsOutOfRange));
            return null;
        }

        if (DotsPerInch is < 100 or > 1200)
        {
            SetFormStatus(Refusal(PrinterConfigurationVerdict.RefusedResolutionOutOfRange));
            return null;
        }

        if (FeedLinesBeforeCut is < 0 or > 11)
        {
            SetFormStatus(Refusal(PrinterConfigurationVerdict.RefusedFeedLinesOutOfRange));
            return null;
        }

        if (DrawerPulseMilliseconds is < 2 or > 510)
        {
            SetFormStatus(Refusal(PrinterConfigurationVerdict.RefusedDrawerPulseOutOfRange));
            return null;
        }

        // This printer exists only for the test and is never stored. It is marked not default so
        // that the test does not depend on which printer is the default.
        var printer = new PrinterConfiguration(
            _editing, _deviceOrdinal,
            PrinterName.Trim().Length > 0 ? PrinterName.Trim() : ConnectionSummary,
            _formTarget, normalised, PrinterProfile.Create(FormWidth, CharactersPerLine, Cut, 5 + FeedLinesBeforeCut, DrawerPulseMilliseconds, language: Language, dotsPerInch: DotsPerInch),
            IsDefault: false, IsActive: true);

        PrintOutcome? outcome = await TestAsync(printer, cancellationToken);
        if (outcome.HasValue)
        {
            SetFormStatus(TestResult(outcome.Value));
        }
        return outcome;
    }

    public void OpenBluetoothSettings()
    {
        if (!_openBluetoothSettings())
        {
            SetStatus(_localiser.Text(HardwareStringKeys.BluetoothSettingsFailed));
        }
    }

    public async Task OpenDrawerAsync()
    {
        bool? opened = await _openDrawer(_localiser.Text(HardwareStringKeys.DrawerTestReason));
        // Null means the drawer was not opened because permission was refused, and false means
        // there is no drawer.
        string status = opened switch
        {
            true => _localiser.Text(HardwareStringKeys.DrawerOpened),
            false => _localiser.Text(PrintingStringKeys.NoDrawer),
            _ => _localiser.Text(HardwareStringKeys.RefusedPermission),
        };
        SetStatus(status);
    }

    public async Task<int> SendQueuedAsync(CancellationToken cancellationToken = default)
    {
        int sent = await _drain(cancellationToken);
        SetStatus(_localiser.Text(HardwareStringKeys.SendQueuedResult,
            new Dictionary<string, string> { ["count"] = sent.ToString(CultureInfo.InvariantCulture) }));
        return sent;
    }

    protected override void Resolve()
    {
        Title = _localiser.Text(HardwareStringKeys.Title);
        Intro = _localiser.Text(HardwareStringKeys.Intro);
        ConfiguredHeading = _localiser.Text(HardwareStringKeys.ConfiguredHeading);
        NoneConfigured = _localiser.Text(HardwareStringKeys.NoneConfigured);
        FoundHeading = _localiser.Text(HardwareStringKeys.FoundHeading);
        LookAgainLabel = _localiser.Text(HardwareStringKeys.LookAgain);
        LookingText = _localiser.Text(HardwareStringKeys.Looking);
        NothingFoundText = _localiser.Text(HardwareStringKeys.NothingFound);
        SetUpLabel = _localiser.Text(HardwareStringKeys.SetUp);
        EditLabel = _localiser.Text(HardwareStringKeys.Edit);
        AddNetworkLabel = _localiser.Text(HardwareStringKeys.AddNetwork);
        TestPrintLabel = _localiser.Text(HardwareStringKeys.TestPrint);
        OpenDrawerLabel = _localiser.Text(HardwareStringKeys.OpenDrawer);
        SendQueuedLabel = _localiser.Text(HardwareStringKeys.SendQueued);
        BluetoothSettingsLabel = _localiser.Text(HardwareStringKeys.BluetoothSettings);
        NameLabel = _localiser.Text(HardwareStringKeys.NameLabel);
        ConnectionLabel = _localiser.Text(HardwareStringKeys.ConnectionLabel);
        RouteUsbLabel = _localiser.Text(HardwareStringKeys.RouteUsb);
        RouteWindowsLabel = _localiser.Text(HardwareStringKeys.RouteWindows);
        AddressLabel = _localiser.Text(HardwareStringKeys.AddressLabel);
        AddressHelp = _localiser.Text(HardwareStringKeys.AddressHelp);
        PaperLabel = _localiser.Text(HardwareStringKeys.PaperLabel);
        Paper58Label = _localiser.Text(HardwareStringKeys.Paper58);
        Paper80Label = _localiser.Text(HardwareStringKeys.Paper80);
        ColumnsLabel = _localiser.Text(HardwareStringKeys.ColumnsLabel);
        DrawerLabel = _localiser.Text(HardwareStringKeys.DrawerLabel);
        DefaultLabel = _localiser.Text(HardwareStringKeys.DefaultLabel);
        _showAdvanced = _localiser.Text(HardwareStringKeys.ShowAdvanced);
        _hideAdvanced = _localiser.Text(HardwareStringKeys.HideAdvanced);
        LabelPrinterLabel = _localiser.Text(HardwareStringKeys.LabelPrinter);
        LabelPrinterHelp = _localiser.Text(HardwareStringKeys.LabelPrinterHelp);
        LanguageLabel = _localiser.Text(HardwareStringKeys.Language);
        LanguageEscPosLabel = _localiser.Text(HardwareStringKeys.LanguageEscPos);
        LanguageTsplLabel = _localiser.Text(HardwareStringKeys.LanguageTspl);
        LanguageZplLabel = _localiser.Text(HardwareStringKeys.LanguageZpl);
        ResolutionLabel = _localiser.Text(HardwareStringKeys.Resolution);
        ResolutionHelp = _localiser.Text(HardwareStringKeys.ResolutionHelp);
        SaveLabel = _localiser.Text(HardwareStringKeys.Save);
        SavedTogetherText = _localiser.Text(HardwareStringKeys.SavedTogether);
        CloseLabel = _localiser.Text(HardwareStringKeys.Close);

        if (_built)
        {
            Reload();
        }
    }

    /// <summary>The address the form as it stands would use: entered for a
    /// network printer, and moved with the route for one that was found.</summary>
    private string FormEndpoint => FormTarget switch
    {
        PrintTargetKind.EscPosUsb => _usbEndpoint,
        PrintTargetKind.EscPosWindowsQueue => _queueEndpoint,
        PrintTargetKind.EscPosBluetooth => _bluetoothEndpoint,
        _ => Endpoint,
    };

    private PaperWidth FormWidth => IsLabelPrinter ? PaperWidth.LabelRoll
        : IsEightyMillimetre ? PaperWidth.Mm80 : PaperWidth.Mm58;

    /// <summary>
    /// The Windows printer that is this USB printer, when there is one, so
    /// the form can offer the route between them.
    /// </summary>
    private DetectedPrinter? QueueOnSameDevice(string usbEndpoint)
    {
        // Only found USB printers are weighed here. A queue counts as this device only when its
        // SameDeviceAs is that USB printer's endpoint, compared exactly, ordinal.
        DetectedPrinter? device = UsbDeviceFor(usbEndpoint, _detected.Where(found => found.Route == DetectedPrinterRoute.Usb).ToList());
        return device is null ? null : _detected.FirstOrDefault(found =>
            found.Route == DetectedPrinterRoute.WindowsQueue && string.Equals(found.SameDeviceAs, device.Endpoint, StringComparison.Ordinal));
    }

    /// <summary>
    /// The USB printer a given endpoint stands for, when the resolver finds
    /// an exact match. Shared by the page and the form, so the Windows queue
    /// the form keeps in step is the one the page says is installed.
    /// </summary>
    private static DetectedPrinter? UsbDeviceFor(string endpoint, List<DetectedPrinter> usb)
    {
        if (!UsbPrinterAddress.TryParse(endpoint, out UsbPrinterAddress address))
        {
            return null;
        }

        // Only a device whose address parses is weighed.
        var considered = new List<(DetectedPrinter Printer, UsbPrinterAddress Address)>();
        foreach (DetectedPrinter found in usb)
        {
            if (UsbPrinterAddress.TryParse(found.Endpoint, out UsbPrinterAddress examined))
            {
                considered.Add((found, examined));
            }
        }

        UsbPrinterMatch<(DetectedPrinter Printer, UsbPrinterAddress Address)> match =
            UsbPrinterResolver.Resolve(address, considered, item => item.Address);

        // An ambiguous or near match gives null. Pairing a queue with the wrong unit would show or
        // drive the wrong printer.
        return match.Resolution == UsbPrinterResolution.Found ? match.Device.Printer : null;
    }

    private async Task<PrintOutcome?> TestAsync(PrinterConfiguration printer, CancellationToken cancellationToken)
    {
        UserActor? actor = _actor();
        if (actor is null)
        {
            // A test can run while the form is open or closed, so the refusal goes to whichever
            // line is on screen.
            SetFormOrPageStatus(_localiser.Text(HardwareStringKeys.RefusedPermission));
            return null;
        }

        ReceiptDocument document = PrinterTestPage.Compose(_localiser, printer.Name, printer.Profile.CharactersPerLine);
        GuardedOutcome<PrintOutcome> outcome = await _testPrint.InvokeAsync(
            actor, new TestPrintRequest(printer, document), cancellationToken);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            SetFormOrPageStatus(GuardRefusal(outcome.Verdict));
            return null;
        }

        return outcome.Result;
    }

    private string GuardRefusal(GuardVerdict verdict) => _localiser.Text(
        verdict == GuardVerdict.LicenceLocked ? AccessStringKeys.LockedBackOffice : HardwareStringKeys.RefusedPermission);

    private string TestResult(PrintOutcome outcome)
    {
        if (!outcome.Succeeded)
        {
            return _localiser.Text(HardwareStringKeys.TestFailed,
                new Dictionary<string, string>
                {
                    ["reason"] = _localiser.Text(PrintFailureText.Reason(outcome.Reason)),
                });
        }

        return _localiser.Text(HardwareStringKeys.TestPrinted);
    }

    private string Refusal(PrinterConfigurationVerdict verdict) => verdict switch
    {
        PrinterConfigurationVerdict.RefusedNameMissing => _localiser.Text(HardwareStringKeys.RefusedName),
        PrinterConfigurationVerdict.RefusedNameTaken => _localiser.Text(HardwareStringKeys.RefusedNameTaken),
        PrinterConfigurationVerdict.RefusedEndpointInvalid => _localiser.Text(HardwareStringKeys.RefusedAddress),
        PrinterConfigurationVerdict.RefusedResolutionOutOfRange => _localiser.Text(HardwareStringKeys.RefusedResolution),
        PrinterConfigurationVerdict.RefusedFeedLinesOutOfRange => _localiser.Text(SetupHardwareStringKeys.RefusedFeed),
        PrinterConfigurationVerdict.RefusedDrawerPulseOutOfRange => _localiser.Text(SetupHardwareStringKeys.RefusedPulse),
        PrinterConfigurationVerdict.RefusedSharedPrinterWithDrawer => _localiser.Text(SetupHardwareStringKeys.RefusedShared),
        PrinterConfigurationVerdict.RefusedColumnsOutOfRange => _localiser.Text(
            HardwareStringKeys.RefusedColumns,
            new Dictionary<string, string>
            {
                ["minimum"] = 24.ToString(CultureInfo.InvariantCulture),
                ["maximum"] = 160.ToString(CultureInfo.InvariantCulture),
            }),
        _ => _localiser.Text(HardwareStringKeys.RefusedPermission),
    };

    private void ResetForm()
    {
        // The form stays quiet from here until OpenForm, so the setters used to fill it in, here
        // and in BeginSetUp and BeginEdit, do not raise FormEdited. Filling the form is not the
        // cashier editing it.
        _quiet = true;
        _editing = Guid.Empty;
        _usbEndpoint = string.Empty;
        _queueEndpoint = string.Empty;
        _bluetoothEndpoint = string.Empty;
        _formTarget = PrintTargetKind.EscPosNetwork;
        PrinterName = string.Empty;
        Endpoint = string.Empty;
        IsEightyMillimetre = true;
        CharactersPerLine = PrinterProfile.DefaultCharactersPerLine(PaperWidth.Mm80);
        DrawerAttached = false;
        IsDefaultPrinter = true;
        IsLabelPrinter = false;
        Language = PrinterLanguage.EscPos;
        DotsPerInch = 203;
        Cut = CutBehaviour.Partial;
        FeedLinesBeforeCut = 0;
        DrawerPulseMilliseconds = 100;
        ShowAdvanced = false;
        FormStatus = string.Empty;
    }

    /// <summary>
    /// Opens the form under the given title, and says how the printer being
    /// set up is reached.
    /// </summary>
    private void OpenForm(ResourceKey title)
    {
        FormTitle = _localiser.Text(title);
        // The summary is worked out once, when the form opens. For a network printer with no
        // address yet it is empty.
        ConnectionSummary = FormTarget switch
        {
            PrintTargetKind.EscPosUsb => Via(HardwareStringKeys.ViaUsb, UsbName(_usbEndpoint)),
            PrintTargetKind.EscPosWindowsQueue => Via(HardwareStringKeys.ViaWindows, _queueEndpoint),
            PrintTargetKind.EscPosBluetooth => Via(HardwareStringKeys.ViaBluetooth, BluetoothName(_bluetoothEndpoint)),
            _ => Endpoint.Length > 0 ? Via(HardwareStringKeys.ViaNetwork, Endpoint, "address") : string.Empty,
        };

        IsFormOpen = true;
        // Quiet is lifted only after every field is filled, so from now on each setter raises
        // FormEdited.
        _quiet = false;
        foreach (string property in new[]
                 {
                     nameof(IsFormOpen), nameof(IsEditing), nameof(EditingUid), nameof(FormTitle),
                     nameof(FormTarget), nameof(IsNetworkForm), nameof(IsFoundForm), nameof(CanChooseRoute),
                     nameof(ConnectionSummary), nameof(IsRouteUsb), nameof(IsRouteWindows),
                     nameof(IsEightyMillimetre), nameof(CharactersPerLine), nameof(DrawerAttached),
                     nameof(IsDefaultPrinter), nameof(ShowAdvanced), nameof(AdvancedLabel), nameof(IsLabelPrinter),
                     nameof(IsEscPos), nameof(IsTspl), nameof(IsZpl), nameof(DotsPerInch), nameof(FormStatus), nameof(HasFormStatus),
                     nameof(Cut), nameof(IsCutFull), nameof(IsCutPartial), nameof(IsCutNone),
                     nameof(FeedLinesBeforeCut), nameof(DrawerPulseMilliseconds),
                     nameof(PrinterName), nameof(Endpoint),
                 })
        {
            Notify(property);
        }
    }

    /// <summary>
    /// Moves between the two ways of reaching a found printer, and says where
    /// it will drive from: the USB plug or the Windows queue.
    /// </summary>
    private void ChooseRoute(PrintTargetKind target)
    {
        _formTarget = target;
        // Only USB and Windows can be chosen between. The route setters call this only for those
        // two.
        ConnectionSummary = target == PrintTargetKind.EscPosUsb
            ? Via(HardwareStringKeys.ViaUsb, UsbName(_usbEndpoint))
            : Via(HardwareStringKeys.ViaWindows, _queueEndpoint);

        Notify(nameof(FormTarget));
        Notify(nameof(IsRouteUsb));
        Notify(nameof(IsRouteWindows));
        Notify(nameof(ConnectionSummary));
    }

    /// <summary>
    /// The printers there are again. The survey is not run again.
    /// </summary>
    public void RefreshPrinters()
    {
        Reload();
        NotifyLists();
    }

    private void Reload() => Reload(ReadConfigured());

    private IReadOnlyList<PrinterConfiguration> ReadConfigured()
    {
        var configured = new List<PrinterConfiguration>();
        // Inactive printers are left out, both from the rows and from deciding what has already
        // been set up.
        configured.AddRange(_printers.ForDevice(_deviceOrdinal).Where(printer => printer.IsActive));
        return configured;
    }

    private void Reload(IReadOnlyList<PrinterConfiguration> configured)
    {
        List<DetectedPrinter> usb = _detected.Where(found => found.Route == DetectedPrinterRoute.Usb).ToList();
        // Virtual queues are left out of every list, and so they can never mark a found printer as
        // already set up.
        List<DetectedPrinter> queues = _detected.Where(found => found.Route == DetectedPrinterRoute.WindowsQueue && !found.IsVirtual).ToList();
        List<DetectedPrinter> bluetooth = _detected.Where(found => found.Route == DetectedPrinterRoute.Bluetooth).ToList();

        var rows = new List<ConfiguredPrinterViewModel>();
        rows.AddRange(configured.Select(printer => Row(printer, usb, queues, bluetooth)));
        Configured = rows;

        var found = new List<FoundPrinterViewModel>();
        var otherWindows = new List<FoundPrinterViewModel>();

        // Judged across the whole set-up list, not against the one route: the
        // same printer turns up by more than one, and it is what already
        // exists that decides whether a find is offered.
        bool IsSetUp(DetectedPrinter device) => configured.Any(printer => printer.Target switch
        {
            PrintTargetKind.EscPosUsb => UsbDeviceFor(printer.Endpoint, usb) is DetectedPrinter same
                && (device.Route == DetectedPrinterRoute.Usb
                    ? string.Equals(device.Endpoint, same.Endpoint, StringComparison.Ordinal)
                    : device.SameDeviceAs.Length > 0 && string.Equals(device.SameDeviceAs, same.Endpoint, StringComparison.Ordinal)),
            PrintTargetKind.EscPosWindowsQueue => device.Route == DetectedPrinterRoute.WindowsQueue
                ? string.Equals(printer.Endpoint, device.Endpoint, StringComparison.OrdinalIgnoreCase)
                : queues.Any(queue => queue.SameDeviceAs == device.Endpoint
                    && string.Equals(queue.Endpoint, printer.Endpoint, StringComparison.OrdinalIgnoreCase)),
            PrintTargetKind.EscPosBluetooth => device.Route == DetectedPrinterRoute.Bluetooth && SameBluetoothPrinter(printer.Endpoint, device.Endpoint),
            _ => false,
        });

        // Once per device, not once for the USB printer and again for its
        // Windows queue: the same hardware heard twice is one printer, and
        // showing it twice invites the cashier to set up both.
        foreach (DetectedPrinter device in usb.Where(device => !IsSetUp(device)))
        {
            // A USB printer that Windows has also installed is shown once, described as both
            // routes, and not again as a queue.
            bool installed = queues.Any(queue => queue.SameDeviceAs == device.Endpoint);
            found.Add(new FoundPrinterViewModel(
                device.Endpoint,
                device.DisplayName,
                _localiser.Text(installed ? HardwareStringKeys.DescribedUsbAndWindows : HardwareStringKeys.DescribedUsb),
                DetectedPrinterRoute.Usb));
        }

        // The same set-up rule the USB and Windows finds answer to.
        List<DetectedPrinter> pairedOnly = bluetooth.Where(device => !IsSetUp(device)).ToList();

        foreach (DetectedPrinter device in pairedOnly)
        {
            found.Add(new FoundPrinterViewModel(
                device.Endpoint,
                device.DisplayName,
                Via(HardwareStringKeys.DescribedBluetooth, device.PortName, "address"),
                DetectedPrinterRoute.Bluetooth));
        }

        // Queues tied to a USB device were already shown with that device. Only queues with no
        // device behind them are listed here.
        foreach (DetectedPrinter queue in queues.Where(queue => queue.SameDeviceAs.Length == 0 && !IsSetUp(queue)))
        {
            var item = new FoundPrinterViewModel(
                queue.Endpoint, queue.DisplayName,
                _localiser.Text(HardwareStringKeys.DescribedWindows, new Dictionary<string, string> { ["port"] = queue.PortName }),
                DetectedPrinterRoute.WindowsQueue);
            (IsDevicePort(queue.PortName) ? found : otherWindows).Add(item);
        }

        Found = found;
        OtherWindows = otherWindows;
        // No hint is shown before the first survey. Bluetooth switched off comes first. Next, if
        // nothing paired is left to offer, including when every paired printer is already set up,
        // the page suggests pairing. Otherwise there is no hint.
        BluetoothHint = !_searched ? string.Empty
            : !_bluetoothOn ? _localiser.Text(HardwareStringKeys.BluetoothOffHint)
            : pairedOnly.Count == 0 ? _localiser.Text(HardwareStringKeys.BluetoothPairHint)
            : string.Empty;
        // Says how many there are, not how to have a look at them.
        OtherWindowsLabel = _localiser.Text(
            HardwareStringKeys.OtherWindows,
            new Dictionary<string, string> { ["count"] = otherWindows.Count.ToString(CultureInfo.InvariantCulture) });
    }

    private static bool IsDevicePort(string port)
        => port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What a set-up row says about the printer, for the route it is set up
    /// to be reached by.
    /// </summary>
    private ConfiguredPrinterViewModel Row(
        PrinterConfiguration printer,
        List<DetectedPrinter> usb,
        List<DetectedPrinter> queues,
        List<DetectedPrinter> bluetooth)
    {
        string viaSummary;
        string state = string.Empty;
        bool caution = false;

        switch (printer.Target)
        {
            case PrintTargetKind.EscPosUsb:
                viaSummary = Via(HardwareStringKeys.ViaUsb, UsbName(printer.Endpoint));
                state = UsbState(printer.Endpoint, usb, out caution);
                break;
            case PrintTargetKind.EscPosWindowsQueue:
                viaSummary = Via(HardwareStringKeys.ViaWindows, printer.Endpoint);
                // Before any survey, a Windows row carries no state and no caution, instead of
                // claiming the queue is missing.
                if (_searched)
                {
                    // Queue names are compared ignoring case, here and in IsSetUp.
                    bool installed = queues.Any(queue => string.Equals(queue.Endpoint, printer.Endpoint, StringComparison.OrdinalIgnoreCase));
                    state = _localiser.Text(installed ? HardwareStringKeys.StateInstalled : HardwareStringKeys.StateNotInstalled);
                    caution = !installed;
                }
                break;
            case PrintTargetKind.EscPosBluetooth:
                viaSummary = Via(HardwareStringKeys.ViaBluetooth, BluetoothName(printer.Endpoint));
                state = BluetoothState(printer.Endpoint, bluetooth, out caution);
                break;
            default:
                viaSummary = Via(HardwareStringKeys.ViaNetwork, printer.Endpoint, "address");
                state = _localiser.Text(HardwareStringKeys.StateNetwork);
                break;
        }

        return new ConfiguredPrinterViewModel(
            printer.Uid, printer.Name, viaSummary, state, caution,
            printer.IsDefault && printer.IsActive ? _localiser.Text(HardwareStringKeys.DefaultMarker) : string.Empty,
            // The default printer's own row offers testing the drawer,
            // whatever route the station reaches it by.
            CanOpenDrawer: printer.IsDefault && printer.IsActive,
            IsDefault: printer.IsDefault,
            Paper: printer.Profile.Width switch
            {
                PaperWidth.Mm58 => _localiser.Text(HardwareStringKeys.Paper58),
                PaperWidth.Mm80 => _localiser.Text(HardwareStringKeys.Paper80),
                _ => string.Empty,
            });
    }

    /// <summary>
    /// Decides the row's state for a USB printer, and says how sure the page
    /// is.
    /// </summary>
    private string UsbState(string endpoint, List<DetectedPrinter> usb, out bool caution)
    {
        caution = false;
        if (!_searched || !UsbPrinterAddress.TryParse(endpoint, out UsbPrinterAddress address))
        {
            return string.Empty;
        }

        // Found endpoints that do not parse as USB addresses are dropped before matching.
        var present = usb.Select(found => UsbPrinterAddress.TryParse(found.Endpoint, out UsbPrinterAddress heard) ? heard : null)
                         .OfType<UsbPrinterAddress>()
                         .ToList();

        UsbPrinterMatch<UsbPrinterAddress> match = UsbPrinterResolver.Resolve(address, present, device => device);

        // A serial number outranks being on a different port: the printer
        // set up and saved as it was heard is still the one there.
        bool serialOnDifferentPort = match.Resolution == UsbPrinterResolution.Found
            && address.Serial.Length > 0
            && string.Equals(match.Device.Serial, address.Serial, StringComparison.OrdinalIgnoreCase);
        bool onDifferentPort = match.OnAnotherPort && !serialOnDifferentPort;
        // A row that is connected, off the port it was set up on but proven
        // the same unit by its serial, is not flagged.
        caution = match.Resolution != UsbPrinterResolution.Found || onDifferentPort;

        return match.Resolution switch
        {
            UsbPrinterResolution.Found when onDifferentPort => _localiser.Text(HardwareStringKeys.StateOtherPort),
            UsbPrinterResolution.Found => _localiser.Text(HardwareStringKeys.StateConnected),
            // More than one unit would be told apart by nothing but guess
            // order, and a guess about a printer is one this page refuses
            // to make.
            UsbPrinterResolution.Ambiguous => _localiser.Text(HardwareStringKeys.StateAmbiguous),
            _ => _localiser.Text(HardwareStringKeys.StateNotConnected),
        };
    }

    /// <summary>The name Windows gave the printer on this plug when it has
    /// one, and the address when it does not.</summary>
    private static string UsbName(string endpoint)
        => UsbPrinterAddress.TryParse(endpoint, out UsbPrinterAddress address) && address.ProductName.Length > 0
            ? address.ProductName
            : endpoint;

    /// <summary>
    /// Decides a Bluetooth row, and says how sure the page is.
    /// </summary>
    private string BluetoothState(string endpoint, List<DetectedPrinter> bluetooth, out bool caution)
    {
        caution = false;
        if (!_searched)
        {
            return string.Empty;
        }

        // Caution starts out raised, so Bluetooth being switched off is flagged. It is lowered
        // only when the printer is found paired.
        caution = true;
        if (!_bluetoothOn)
        {
            return _localiser.Text(HardwareStringKeys.StateBluetoothOff);
        }

        bool paired = bluetooth.Any(found => SameBluetoothPrinter(endpoint, found.Endpoint));
        caution = !paired;
        return _localiser.Text(paired ? HardwareStringKeys.StatePaired : HardwareStringKeys.StateNotPaired);
    }

    /// <summary>Whether two endpoints are the same device, by their Bluetooth
    /// address rather than by comparing the texts.</summary>
    private static bool SameBluetoothPrinter(string left, string right)
        => BluetoothPrinterAddress.TryParse(left, out BluetoothPrinterAddress leftAddress)
           && BluetoothPrinterAddress.TryParse(right, out BluetoothPrinterAddress rightAddress)
           && leftAddress.Address == rightAddress.Address;

    /// <summary>The name Windows shows for the printer, or its address when
    /// there is no name.</summary>
    private static string BluetoothName(string endpoint)
    {
        if (!BluetoothPrinterAddress.TryParse(endpoint, out BluetoothPrinterAddress address))
        {
            return endpoint;
        }

        // A Bluetooth address that parses but carries no name is shown as its address text. Text
        // that does not parse is shown as it stands.
        return address.Name.Length > 0 ? address.Name : address.AddressText;
    }

    private string Via(ResourceKey key, string value, string placeholder = "name")
        => _localiser.Text(key, new Dictionary<string, string> { [placeholder] = value });

    private void NotifyLists()
    {
        foreach (string property in new[]
                 {
                     nameof(Configured), nameof(HasConfigured), nameof(HasNoConfigured),
                     nameof(Found), nameof(HasFound), nameof(OtherWindows), nameof(HasOtherWindows),
                     nameof(OtherWindowsLabel), nameof(IsLooking), nameof(IsNothingFound),
                     nameof(BluetoothHint), nameof(HasBluetoothHint),
                 })
        {
            Notify(property);
        }
    }

    private void SetStatus(string status)
    {
        Status = status;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    /// <summary>The form's own line, underneath the save button.</summary>
    private void SetFormStatus(string status)
    {
        FormStatus = status;
        Notify(nameof(FormStatus));
        Notify(nameof(HasFormStatus));
    }

    /// <summary>The form's line while it is open, and the page's own line
    /// otherwise.</summary>
    private void SetFormOrPageStatus(string status)
    {
        // IsFormOpen decides where the message goes, so the message reaches whichever line the
        // cashier can see.
        if (IsFormOpen)
        {
            SetFormStatus(status);
        }
        else
        {
            SetStatus(status);
        }
    }
}
