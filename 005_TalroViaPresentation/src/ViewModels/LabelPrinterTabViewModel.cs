using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Setup "Label printer" settings page: the configured printer a label run
/// prints to, its language and print resolution, and a test label.
///
/// <para>Values load at construction, Discard restores the saved values,
/// Save writes the changed printers and re-loads, and OnTabSelected refreshes
/// an untouched form when its tab is shown.</para>
/// </summary>
[EditionFeature(Feature.ReceiptProduction)]
public sealed class LabelPrinterTabViewModel : LocalisedViewModel, ISettingsPageSection
{
    private readonly ILocaliser localiser;
    private readonly IPrinterConfigurationStore printers;
    private readonly int deviceOrdinal;
    private readonly ConfigurePrinterOperation configure;
    private readonly TestPrintOperation testPrint;

    private readonly Func<UserActor?> actor;
    private readonly Func<PermissionKey, bool> holds;

    // Composes the test label at the given print resolution.
    private readonly Func<int, CancellationToken, Task<LabelRunComposition>> composeTestLabel;
    private readonly Action addPrinter;

    private IReadOnlyList<PrinterConfiguration> configured = Array.Empty<PrinterConfiguration>();

    private Guid savedUid;
    private PrinterLanguage savedLanguage;
    private int savedDpi;

    private Guid selectedUid;
    private PrinterLanguage language;
    private int dotsPerInch;

    private string status = string.Empty;
    private InlineNoticeTone statusTone = InlineNoticeTone.Info;
    private bool testing;

    // Distinguishes "licence keeps this device locked" from ordinary
    // staff-permission refusals, so the page's whole-save signal stays
    // accurate. Reset at the start of each save.
    private bool saveRefusedByLicenceLock;

    /// <param name="localiser">Resolves the page's texts.</param>
    /// <param name="printers">The printer settings store. Read-only here —
    /// every write goes through the configure operation.</param>
    /// <param name="deviceOrdinal">The device whose printers are shown.</param>
    /// <param name="configure">Saves a whole printer row.</param>
    /// <param name="testPrint">Prints the test label.</param>
    /// <param name="actor">The acting user; <see langword="null"/> when nobody
    /// is signed in.</param>
    /// <param name="holds">The actor's permission test, for the editability signal.</param>
    /// <param name="composeTestLabel">Composes the test label at the given
    /// print resolution.</param>
    /// <param name="addPrinter">Opens the place where new printers are registered.</param>
    /// <param name="printersNow">Optional snapshot the caller already holds, so
    /// the first load skips the store read. <see langword="null"/> reads the store.</param>
    public LabelPrinterTabViewModel(ILocaliser localiser, IPrinterConfigurationStore printers, int deviceOrdinal,
        ConfigurePrinterOperation configure, TestPrintOperation testPrint, Func<UserActor?> actor,
        Func<PermissionKey, bool> holds, Func<int, CancellationToken, Task<LabelRunComposition>> composeTestLabel,
        Action addPrinter, IReadOnlyList<PrinterConfiguration>? printersNow = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(printers);
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(testPrint);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(holds);
        ArgumentNullException.ThrowIfNull(composeTestLabel);
        ArgumentNullException.ThrowIfNull(addPrinter);

        this.localiser = localiser;
        this.printers = printers;
        this.deviceOrdinal = deviceOrdinal;
        this.configure = configure;
        this.testPrint = testPrint;
        this.actor = actor;
        this.holds = holds;
        this.composeTestLabel = composeTestLabel;
        this.addPrinter = addPrinter;

        // Load runs before Resolve, because Resolve builds the choices from the loaded printers.
        Load(printersNow);
        Resolve();
    }

    /// <summary>The printers to choose from; the first choice means none.</summary>
    public IReadOnlyList<LabelPrinterChoice> Choices { get; private set; } = Array.Empty<LabelPrinterChoice>();

    public string Title { get; private set; } = string.Empty;
    public string Caption { get; private set; } = string.Empty;
    public string PrinterLabel { get; private set; } = string.Empty;
    public string PrinterHint { get; private set; } = string.Empty;
    public string AddLabel { get; private set; } = string.Empty;
    public string AddHint { get; private set; } = string.Empty;
    public string LanguageLabel { get; private set; } = string.Empty;
    public string LanguageHint { get; private set; } = string.Empty;
    public string TsplLabel { get; private set; } = string.Empty;
    public string ZplLabel { get; private set; } = string.Empty;
    public string EscPosLabel { get; private set; } = string.Empty;
    public string ResolutionLabel { get; private set; } = string.Empty;
    public string ResolutionHint { get; private set; } = string.Empty;
    public string TestTitle { get; private set; } = string.Empty;
    public string TestButton { get; private set; } = string.Empty;
    public string TestHint { get; private set; } = string.Empty;
    public string ProductsNote { get; private set; } = string.Empty;
    public string Summary { get; private set; } = string.Empty;

    /// <summary>Editable only while the actor holds hardware-setup rights.</summary>
    public bool CanEdit => holds(Permissions.SettingsHardware);

    public bool IsReadOnly => !CanEdit;

    /// <summary>
    /// The chosen entry of <see cref="Choices"/>, or <see langword="null"/> when
    /// none matches the current selection.
    /// </summary>
    public LabelPrinterChoice? SelectedChoice
    {
        // The cast to nullable lets FirstOrDefault return null rather than a default struct when
        // no choice has the selected uid.
        get => Choices.Cast<LabelPrinterChoice?>().FirstOrDefault(choice => choice!.Value.Uid == selectedUid);
        set
        {
            // A null or repeated pick is ignored. This keeps the status, and the binding echoing
            // back the same value raises no edit.
            if (value is not { } picked || picked.Uid == selectedUid)
                return;

            var chosen = picked.Uid;
            selectedUid = chosen;

            // Picking a printer already set up for labels takes over its
            // language and resolution; any other printer starts from the
            // label defaults.
            var configured = this.configured.FirstOrDefault(printer => printer.Uid == chosen);
            // A printer at 50 mm is already the label printer, so its stored values are reused.
            // Picking "none" finds no row, which leaves language and resolution untouched. They
            // are then ignored, because EditCount and SaveAsync skip them without a printer.
            if (configured is not null && configured.Profile.Width == PaperWidth.LabelRoll)
            {
                language = configured.Profile.Language;
                dotsPerInch = configured.Profile.DotsPerInch;
            }
            else if (configured is not null)
            {
                language = PrinterLanguage.Tspl;
                dotsPerInch = 203;
            }

            ClearStatus();
            Changed(nameof(SelectedChoice), nameof(HasLabelPrinter),
                nameof(IsTspl), nameof(IsZpl), nameof(IsEscPos), nameof(DotsPerInch));
        }
    }

    /// <summary>Whether a printer is chosen to print label runs on.</summary>
    public bool HasLabelPrinter => selectedUid != Guid.Empty;

    /// <summary>Whether the device has printers to choose from.</summary>
    public bool HasChoices => Choices.Count > 1;

    public bool HasNoChoices => Choices.Count <= 1;

    /// <summary>Opens the place where new printers are registered.</summary>
    public void AddPrinter() => addPrinter();

    public bool IsTspl
    {
        get => language == PrinterLanguage.Tspl;
        set => SetLanguage(value, PrinterLanguage.Tspl);
    }

    public bool IsZpl
    {
        get => language == PrinterLanguage.Zpl;
        set => SetLanguage(value, PrinterLanguage.Zpl);
    }

    public bool IsEscPos
    {
        get => language == PrinterLanguage.EscPos;
        set => SetLanguage(value, PrinterLanguage.EscPos);
    }

    public int DotsPerInch
    {
        get => dotsPerInch;
        set
        {
            if (value == dotsPerInch)
                return;
            dotsPerInch = value;
            ClearStatus();
            Changed(nameof(DotsPerInch));
        }
    }

    public string Status => status;

    public bool HasStatus => status.Length > 0;

    public InlineNoticeTone StatusTone => statusTone;

    /// <summary>True while the test job is printing — the buttons disable then.</summary>
    public bool IsTesting => testing;

    /// <summary>
    /// Prints the test label. Re-pressing while a test is in flight is ignored.
    /// </summary>
    public async Task TestAsync(CancellationToken cancellationToken = default)
    {
        // A re-press while testing, no chosen printer, or nobody signed in all return silently
        // without changing the status.
        if (testing || !HasLabelPrinter || actor() is not { } who)
            return;

        // The test needs the stored row for its endpoint and cut settings. A uid that has left the
        // active list does nothing.
        var printer = configured.FirstOrDefault(printer => printer.Uid == selectedUid);
        if (printer is null)
            return;

        testing = true;
        Changed(nameof(IsTesting));
        try
        {
            // The test is composed at the page's print resolution, so it prints
            // the same artwork a label run does.
            var composition = await composeTestLabel(dotsPerInch, cancellationToken).ConfigureAwait(true);
            // A null composition means there is no label design to print. A composition without a
            // document means the design cannot serve as a test.
            if (composition is null)
            {
                Say(InlineNoticeTone.Warning, localiser.Text(SetupHardwareLabelStringKeys.NoDesign));
                return;
            }

            if (composition.Document is not { } document)
            {
                Say(InlineNoticeTone.Warning, localiser.Text(SetupHardwareLabelStringKeys.TestRefused,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["reason"] = localiser.Text(SetupHardwareLabelStringKeys.TestUnsuitable),
                    }));
                return;
            }

            // The chosen printer at label width, with the page's language and
            // resolution.
            var target = printer with
            {
                Profile = PrinterProfile.Create(PaperWidth.LabelRoll, printer.Profile.CharactersPerLine, printer.Profile.Cut,
                    printer.Profile.FeedLinesBeforeCut, printer.Profile.DrawerKickPulseMilliseconds,
                    false, language, dotsPerInch),
            };

            var outcome = await testPrint.InvokeAsync(who, new TestPrintRequest(target, document), cancellationToken).ConfigureAwait(true);
            // Locked means the licence keeps the device locked. Any other non-completed verdict is
            // reported as missing permission.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                Say(InlineNoticeTone.Warning, localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                    ? AccessStringKeys.LockedBackOffice
                    : HardwareStringKeys.RefusedPermission));
                return;
            }

            if (outcome.Result.Succeeded)
                Say(InlineNoticeTone.Info, localiser.Text(SetupHardwareLabelStringKeys.TestSent,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["printer"] = printer.Name,
                    }));
            else
                Say(InlineNoticeTone.Warning, localiser.Text(HardwareStringKeys.TestFailed,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["reason"] = localiser.Text(PrintFailureText.Reason(outcome.Result.Reason)),
                    }));
        }
        finally
        {
            testing = false;
            Changed(nameof(IsTesting));
        }
    }

    public int EditCount
    {
        get
        {
            var count = 0;
            if (selectedUid != savedUid)
                count++;
            // Language and resolution only count while a printer is chosen. For example, moving to
            // another printer and changing its resolution gives 2, while picking "none" after
            // editing the language gives 1.
            if (HasLabelPrinter)
                count += (language != savedLanguage ? 1 : 0) + (dotsPerInch != savedDpi ? 1 : 0);
            return count;
        }
    }

    public async Task<SettingsSaveResult> SaveAsync(CancellationToken cancellationToken)
    {
        var applied = 0;
        var refused = 0;
        var onlyPermission = true;
        saveRefusedByLicenceLock = false;

        if (actor() is not { } who)
            return new SettingsSaveResult(0, EditCount, true, false);

        // Only what changed is written. Moving the label designation between
        // two printers writes the outgoing one back to receipt width before the
        // incoming one takes 50 mm.
        if (selectedUid != savedUid || (HasLabelPrinter && (language != savedLanguage || dotsPerInch != savedDpi)))
        {
            var (saved, failed, onlyPermissionRefusals) = await SavePrintersAsync(who, cancellationToken).ConfigureAwait(true);
            applied += saved;
            refused += failed;
            onlyPermission &= onlyPermissionRefusals;
        }

        // The tab re-reads the store; after a refusal the unsaved choices are
        // put back so they can be retried.
        var keptChoice = selectedUid;
        var keptLanguage = language;
        var keptDpi = dotsPerInch;

        // A successful save re-reads the store, so the saved values come from what was actually
        // written rather than from the page.
        Load();

        // With any refusal, the whole page selection is restored, even if one of the two writes
        // succeeded. The remaining difference from the reloaded values is then offered for retry.
        if (refused > 0)
        {
            selectedUid = keptChoice;
            language = keptLanguage;
            dotsPerInch = keptDpi;
        }

        Refresh();
        // Edited is raised directly because Refresh may not notify through Changed, and the page
        // must re-read EditCount after a save.
        Edited?.Invoke(this, EventArgs.Empty);
        // The permission-only signal is false when a licence lock occurred, so the two outcomes
        // never both read true.
        return new SettingsSaveResult(applied, refused,
            refused > 0 && onlyPermission && !saveRefusedByLicenceLock,
            saveRefusedByLicenceLock);
    }

    public void Discard()
    {
        ResetEdits();
        ClearStatus();
        // Discard does not re-read the store. It restores the values saved at the last load.
        Refresh();
    }

    public void OnTabSelected(string tabKey)
    {
        // A reload happens only for this page's key and only when the form is untouched. Pending
        // edits are never overwritten by a tab switch.
        if (string.Equals(tabKey, "label", StringComparison.Ordinal) && EditCount == 0)
        {
            Load();
            Refresh();
        }
    }

    private async Task<(int Saved, int Refused, bool PermissionOnly)> SavePrintersAsync(UserActor who, CancellationToken cancellationToken)
    {
        var applied = 0;
        var refused = 0;
        var permissionOnly = true;

        // Moving label use frees the previous designee first, back to receipt
        // printing, so at most one printer stands designated.
        if (savedUid != Guid.Empty && savedUid != selectedUid
            && configured.FirstOrDefault(printer => printer.Uid == savedUid) is { } previous)
        {
            var request = RequestOf(previous, PaperWidth.Mm80, PrinterProfile.DefaultCharactersPerLine(PaperWidth.Mm80),
                PrinterLanguage.EscPos, previous.Profile.DotsPerInch);
            switch (await WritePrinterAsync(who, request, cancellationToken).ConfigureAwait(true))
            {
                case PrinterConfigurationVerdict.Saved: applied++; break;
                // Unchanged here means the guard refused the write, so it counts as a permission
                // refusal and permissionOnly stays true.
                case PrinterConfigurationVerdict.None: refused++; break;
                default: refused++; permissionOnly = false; break;
            }
        }

        if (selectedUid != Guid.Empty
            && configured.FirstOrDefault(printer => printer.Uid == selectedUid) is { } chosen)
        {
            // The incoming printer keeps its own characters per line. Only the width, language and
            // resolution come from the page.
            var request = RequestOf(chosen, PaperWidth.LabelRoll, chosen.Profile.CharactersPerLine, language, dotsPerInch);
            switch (await WritePrinterAsync(who, request, cancellationToken).ConfigureAwait(true))
            {
                case PrinterConfigurationVerdict.Saved:
                    applied++;
                    break;
                case PrinterConfigurationVerdict.None:
                    refused++;
                    break;
                // A resolution the printer refuses is named on its own.
                case PrinterConfigurationVerdict.RefusedResolutionOutOfRange:
                    refused++;
                    permissionOnly = false;
                    Say(InlineNoticeTone.Warning, localiser.Text(HardwareStringKeys.RefusedResolution));
                    break;
                default:
                    refused++;
                    permissionOnly = false;
                    Say(InlineNoticeTone.Warning, localiser.Text(SetupHardwareLabelStringKeys.PrinterRefused));
                    break;
            }
        }

        return (applied, refused, permissionOnly);
    }

    /// <summary>
    /// The three fixed flags are the same for every row this page writes. Cut, feed and drawer
    /// pulse carry over from the printer, so a label designation leaves them as they were.
    /// </summary>
    private static PrinterConfigurationRequest RequestOf(PrinterConfiguration printer, PaperWidth width, int charactersPerLine, PrinterLanguage language, int dotsPerInch)
        => new(printer.Uid, printer.Name, printer.Endpoint, width, charactersPerLine,
            false, false, true, language, dotsPerInch,
            printer.Target, printer.Profile.Cut, printer.Profile.FeedLinesBeforeCut, printer.Profile.DrawerKickPulseMilliseconds);

    private async Task<PrinterConfigurationVerdict> WritePrinterAsync(UserActor who, PrinterConfigurationRequest request, CancellationToken cancellationToken)
    {
        var outcome = await configure.InvokeAsync(who, request, cancellationToken).ConfigureAwait(true);
        // Any guard lock during a save sets this flag, and it stays set until the next save resets
        // it. A second write in the same save cannot clear it.
        saveRefusedByLicenceLock |= outcome.Verdict == GuardVerdict.LicenceLocked;
        // A guard refusal comes back as Unchanged, and the callers count Unchanged as a
        // permission-only refusal. Only Completed passes the store's own verdict through.
        return outcome.Verdict == GuardVerdict.Executed
            ? outcome.Result.Verdict
            : PrinterConfigurationVerdict.None;
    }

    private void Load(IReadOnlyList<PrinterConfiguration>? given = null)
    {
        // The construction snapshot the caller passed in skips this device read.
        configured = new List<PrinterConfiguration>(
            (given ?? printers.ForDevice(deviceOrdinal)).Where(printer => printer.IsActive));

        // The saved designee is the first active printer at 50 mm. If several are at 50 mm, the
        // later ones are not seen as designated.
        var saved = configured.FirstOrDefault(printer => printer.Profile.Width == PaperWidth.LabelRoll);
        savedUid = saved?.Uid ?? Guid.Empty;
        // With no designee, the saved values become the label defaults of Tspl and 203 dpi. These
        // match what picking an unconfigured printer uses in SelectedChoice.
        savedLanguage = saved?.Profile.Language ?? PrinterLanguage.Tspl;
        savedDpi = saved?.Profile.DotsPerInch ?? 203;

        ResetEdits();
    }

    private void ResetEdits()
    {
        selectedUid = savedUid;
        language = savedLanguage;
        dotsPerInch = savedDpi;
    }

    /// <summary>
    /// Builds the choices and texts for the current culture; the summary
    /// formats the current printer's name, language and resolution. Never loads.
    /// </summary>
    protected override void Resolve()
    {
        // The summary describes the current selection's stored profile, not the unsaved language
        // or resolution.
        var current = configured.FirstOrDefault(printer => printer.Uid == selectedUid);

        // The "none" entry is always first with Guid.Empty. HasChoices counts past it, so Count >
        // 1 means at least one real printer.
        var choices = new List<LabelPrinterChoice> { new(Guid.Empty, localiser.Text(SetupHardwareLabelStringKeys.PrinterNone)) };
        // A default printer is only offered if it is already at 50 mm. A receipt default therefore
        // cannot be picked, while an existing label designee stays listed.
        choices.AddRange(configured
            .Where(printer => !printer.IsDefault || printer.Profile.Width == PaperWidth.LabelRoll)
            .Select(printer => new LabelPrinterChoice(printer.Uid, printer.Name)));
        Choices = choices;

        Title = localiser.Text(SetupHardwareLabelStringKeys.Title);
        Caption = localiser.Text(SetupHardwareLabelStringKeys.Caption);
        PrinterLabel = localiser.Text(SetupHardwareLabelStringKeys.PrinterLabel);
        PrinterHint = localiser.Text(SetupHardwareLabelStringKeys.PrinterHint);
        AddLabel = localiser.Text(SetupHardwareStringKeys.AddPrinter);
        AddHint = localiser.Text(SetupHardwareLabelStringKeys.AddHint);
        LanguageLabel = localiser.Text(HardwareStringKeys.Language);
        LanguageHint = localiser.Text(SetupHardwareLabelStringKeys.LanguageHint);
        TsplLabel = localiser.Text(HardwareStringKeys.LanguageTspl);
        ZplLabel = localiser.Text(HardwareStringKeys.LanguageZpl);
        EscPosLabel = localiser.Text(HardwareStringKeys.LanguageEscPos);
        ResolutionLabel = localiser.Text(HardwareStringKeys.Resolution);
        ResolutionHint = localiser.Text(HardwareStringKeys.ResolutionHelp);
        TestTitle = localiser.Text(SetupHardwareLabelStringKeys.TestTitle);
        TestButton = localiser.Text(SetupHardwareLabelStringKeys.TestButton);
        TestHint = localiser.Text(SetupHardwareLabelStringKeys.TestHint);
        ProductsNote = localiser.Text(SetupHardwareLabelStringKeys.ProductsNote);

        Summary = current is null
            ? localiser.Text(SetupHardwareLabelStringKeys.PrinterNone)
            : localiser.Text(SetupHardwareLabelStringKeys.Summary,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["printer"] = current.Name,
                    ["language"] = localiser.Text(LanguageKey(current.Profile.Language)),
                    ["dpi"] = current.Profile.DotsPerInch.ToString(CultureInfo.CurrentCulture),
                });
    }

    /// <summary>
    /// Any language other than Tspl or Zpl shows as EscPos.
    /// </summary>
    private static ResourceKey LanguageKey(PrinterLanguage value) => value switch
    {
        PrinterLanguage.Tspl => HardwareStringKeys.LanguageTspl,
        PrinterLanguage.Zpl => HardwareStringKeys.LanguageZpl,
        _ => HardwareStringKeys.LanguageEscPos,
    };

    // Only a true value switches the language: notify all three, and the
    // other two read false as a consequence.
    private void SetLanguage(bool chosen, PrinterLanguage value)
    {
        // A radio button turning false cannot clear the language, so exactly one of the three
        // always reads true.
        if (!chosen || language == value)
            return;

        language = value;
        ClearStatus();
        Changed(nameof(IsTspl), nameof(IsZpl), nameof(IsEscPos));
    }

    private void Say(InlineNoticeTone tone, string text)
    {
        status = text;
        statusTone = tone;
        Changed(nameof(Status), nameof(HasStatus), nameof(StatusTone));
    }

    // The old text goes the moment a value changes; silent when there is none.
    private void ClearStatus()
    {
        // With no status showing, nothing is notified. Value edits then raise only their own names
        // and Edited.
        if (status.Length == 0)
            return;

        status = string.Empty;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    private void Changed(params string[] names)
    {
        foreach (var name in names)
            Notify(name);
        // Edited fires after every change batch, so the settings page can re-read EditCount.
        Edited?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Edited;
}
