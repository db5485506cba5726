/*
 * Drives the page that hosts the label print layout. It reads printer facts through an injected
 * delegate and turns them into the chip's name, detail, state flags and accessible name. It also
 * holds the leave question for labels that the attached print tab still has queued. The view
 * attaches the print tab after construction, and until then every member that depends on the tab
 * answers false or does nothing. Each show registers the page with the optional leave guard, and
 * each hide drops that registration and hands the tab's busy state to the step-ending helper.
 */
namespace TalroVia.Presentation.Features.Labels;

using System.Collections.Generic;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The host page for barcode labels & receipts: the printer chip above the print layout,
/// and the leave question for a draft the child holds, reported through
/// <see cref="IDraftSource" />.
/// </summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed class BarcodeLabelsPageViewModel
    : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    /// <summary>
    /// Reads the current printer facts on demand: LoadAsync runs it on a worker thread, while
    /// RefreshPrinter runs it on the caller's thread.
    /// </summary>
    private readonly Func<BarcodeLabelsPrinterFacts> printer;
    /// <summary>
    /// Last facts read. It starts as None, so the chip shows its no-printer wording and warning
    /// state until a read finishes.
    /// </summary>
    private BarcodeLabelsPrinterFacts facts;
    private readonly DraftLeaveGuard? draftLeave;
    private readonly StepEndingOnLeave stepEnding = new();
    /// <summary>
    /// Held only while the page is shown. The ??= in OnShown keeps a repeated show from registering
    /// twice.
    /// </summary>
    private IDisposable? leaveRegistration;
    private BarcodeLabelsPrintTabViewModel? printTab;

    public BarcodeLabelsPageViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        Func<BarcodeLabelsPrinterFacts> printer,
        DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(printer);

        this.localiser = localiser;
        this.formatter = formatter;
        this.printer = printer;
        this.draftLeave = draftLeave;
        LeaveQuestion = new DraftLeaveQuestion(localiser, Discard);
        // The question's changes are relayed so that bindings on IsAnyDialogOpen and DialogName
        // update when it opens or closes.
        LeaveQuestion.PropertyChanged += (_, _) =>
        {
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(DialogName));
        };
        PageKeys = new PageKeys(
            localiser,
            "labels",
            [
                SalesCommand.LabelsTestPrint,
                SalesCommand.LabelsClearList,
            ]);
        facts = BarcodeLabelsPrinterFacts.None;
        Resolve();
    }

    /// <summary>The print half joins after construction.</summary>
    public void AttachPrint(BarcodeLabelsPrintTabViewModel? print) => printTab = print;

    public void OnShown(bool firstTime)
    {
        leaveRegistration ??= draftLeave?.Register(this);
        // The first show skips both reloads; only later shows reread the printer and reload the
        // tab.
        if (firstTime)
        {
            return;
        }

        // Neither load is awaited, so the show returns at once while they finish in the
        // background.
        _ = LoadAsync();
        if (printTab is not null)
        {
            _ = printTab.LoadAsync(null);
        }
    }

    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        // The tab's busy flag, which is false when no tab is attached, goes to the helper together
        // with Discard; the helper's state later answers MayBeShownAgain.
        stepEnding.Hidden(printTab?.IsBusy ?? false, Discard);
    }

    /// <summary>Ends the print run the child holds.</summary>
    private void Discard() => printTab?.EndRun();

    /// <summary>Asks before labels queued for this run are left behind.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }
    public NavigationDestination Destination => NavigationDestination.ProductsBarcodeLabels;
    /// <summary>Labels queued but not printed are loose — asked before another step.</summary>
    public bool IsDirty => printTab?.HasDraft ?? false;
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>True while the leaving question is open.</summary>
    public bool IsAnyDialogOpen => LeaveQuestion.IsOpen;

    public string DialogName => LeaveQuestion.Dialog?.Title ?? string.Empty;

    public bool MayBeShownAgain => stepEnding.MayBeShownAgain;

    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Reads the printer the page should quote on a background thread, then refreshes
    /// the chip.
    /// </summary>
    public async Task LoadAsync()
    {
        var read = printer;
        // The delegate is copied to a local before the worker runs it. ConfigureAwait(true)
        // resumes on the captured context, so the notifications that follow are raised there.
        facts = await Task.Run(() => read()).ConfigureAwait(true);
        IsLoaded = true;
        Refresh();
        Notify(nameof(IsLoaded));
    }

    public PageKeys PageKeys { get; }

    /// <summary>
    /// Re-reads the printer after the mapping changed, synchronously, and refreshes the chip.
    /// </summary>
    public void RefreshPrinter()
    {
        // Unlike LoadAsync, this blocks the caller while it reads and leaves IsLoaded unchanged.
        facts = printer();
        Refresh();
    }

    /// <summary>
    /// A printer whose name is empty still shows the localised no-printer name.
    /// </summary>
    public string ChipName => facts.HasPrinter && facts.Name.Length > 0
        ? facts.Name
        : localiser.Text(BarcodeLabelsPageStringKeys.ChipNoneName);

    /// <summary>
    /// For example, a ZPL printer at 203 dpi on USB fills the template's language, dpi and
    /// connection placeholders with the localised ZPL name, the formatter's count of 203 and the
    /// localised USB name.
    /// </summary>
    public string ChipDetail => facts.HasPrinter
        ? localiser.Text(BarcodeLabelsPageStringKeys.ChipDetail, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["language"] = LanguageName(facts.Language),
            ["dpi"] = formatter.Count(facts.DotsPerInch),
            ["connection"] = ConnectionName(facts.Target),
        })
        : localiser.Text(BarcodeLabelsPageStringKeys.ChipNoneDetail);

    /// <summary>Printer set up, but it reports no status.</summary>
    public bool ChipIsNeutral => facts.HasPrinter && !facts.ReportsStatus;

    /// <summary>
    /// The three chip flags are mutually exclusive: no printer gives warning, a printer that
    /// reports status gives ready, and one that doesn't gives neutral.
    /// </summary>
    public bool ChipIsReady => facts.HasPrinter && facts.ReportsStatus;

    public bool ChipIsWarning => !facts.HasPrinter;

    /// <summary>
    /// Setup is offered only when no printer is known and the attached tab offers it too.
    /// </summary>
    public bool OffersPrinterSetup => !facts.HasPrinter && (printTab?.OffersPrinterSetup ?? false);

    public bool OpenHardwareSetup() => printTab?.OpenHardwareSetup() ?? false;

    /// <summary>
    /// The note follows the same three cases as the chip flags, so a screen reader hears the state
    /// that the colours show.
    /// </summary>
    public string ChipAccessibleName =>
        localiser.Text(BarcodeLabelsPageStringKeys.ChipAccessibleName, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = ChipName,
            ["note"] = localiser.Text(
                !facts.HasPrinter ? BarcodeLabelsPageStringKeys.ChipNoneNote
                : facts.ReportsStatus ? BarcodeLabelsPageStringKeys.ChipReadyNote
                : BarcodeLabelsPageStringKeys.ChipSentOnlyNote),
        });

    /// <summary>
    /// Any language other than ZPL or ESC/POS, including an unlisted value, is worded as TSPL.
    /// </summary>
    private string LanguageName(PrinterLanguage language) => localiser.Text(language switch
    {
        PrinterLanguage.Zpl => BarcodeLabelsPageStringKeys.LanguageZpl,
        PrinterLanguage.EscPos => BarcodeLabelsPageStringKeys.LanguageEscPos,
        _ => BarcodeLabelsPageStringKeys.LanguageTspl,
    });

    /// <summary>
    /// Only the three ESC/POS targets are matched; every other target is worded as a network
    /// connection.
    /// </summary>
    private string ConnectionName(PrintTargetKind target) => localiser.Text(target switch
    {
        PrintTargetKind.EscPosUsb => BarcodeLabelsPageStringKeys.ConnectionUsb,
        PrintTargetKind.EscPosWindowsQueue => BarcodeLabelsPageStringKeys.ConnectionWindows,
        PrintTargetKind.EscPosBluetooth => BarcodeLabelsPageStringKeys.ConnectionBluetooth,
        _ => BarcodeLabelsPageStringKeys.ConnectionNetwork,
    });

    /// <summary>
    /// Empty, so the constructor's call to it does nothing.
    /// </summary>
    protected override void Resolve()
    {
    }
}
