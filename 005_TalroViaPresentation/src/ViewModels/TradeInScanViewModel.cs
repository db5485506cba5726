/*
 * Runs the trade-in scan panel. It takes one typed or scanned device code and checks it through
 * the guarded check service on a worker thread. A refusal or failure is shown as a two-part
 * notice; otherwise the box is cleared and the take-in dialog opens. The panel must be bound with
 * Attach before a scan does anything. A version counter, bumped by every scan, Attach and Detach,
 * lets a late result from a superseded run be dropped. ScanAsync keeps its task in Scanning so
 * callers can await the run in flight.
 */
using TalroVia.Core.Input;
using TalroVia.Application.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.TradeIn;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Asks whether the sale is a trade-in, and judges the answer.</summary>
/// <remarks>
/// Scan a device code, or key one in: a device already in stock stops here
/// (<see cref="DeviceCodeAssessment"/>), a take-in device opens
/// <see cref="TradeInModalViewModel"/>.
/// </remarks>
[EditionFeature(Feature.TradeIn)]
public sealed class TradeInScanViewModel : LocalisedViewModel, ITradeInPanel
{
    private readonly ILocaliser localiser;
    private readonly TradeInServices services;
    private readonly TradeInModalViewModel modal;

    private PaymentViewModel? payment;
    private bool busy;
    /// <summary>
    /// Generation number: a run keeps the value it set, and any later scan, Attach or Detach moves
    /// it on so that run's result is ignored.
    /// </summary>
    private int version;
    private string noticeLead = string.Empty;
    private string noticeRest = string.Empty;
    /// <summary>
    /// Starts as a completed task, so awaiting Scanning before any scan returns at once.
    /// </summary>
    private Task scanning = Task.CompletedTask;

    /// <inheritdoc />
    public TradeInScanViewModel(ILocaliser localiser, TradeInServices services, TradeInModalViewModel modal)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(modal);
        this.localiser = localiser;
        this.services = services;
        this.modal = modal;
        // The box takes one device code (IMEI or serial), judged on Enter.
        ScanField = new InputField(InputRules.For(InputKind.DeviceCode), localiser);
        // Once a notice is showing, any edit to the box clears it (see OnScanFieldChanged).
        ScanField.PropertyChanged += OnScanFieldChanged;
        // Fills the captions at construction, before any sale is bound.
        Resolve();
    }

    public event EventHandler? FocusRequested;

    /// <summary>The scanner-wedge box.</summary>
    public InputField ScanField { get; }

    /// <summary>Displays the panel's caption.</summary>
    public string Caption { get; private set; } = string.Empty;

    /// <summary>Displays the input's placeholder.</summary>
    public string Placeholder { get; private set; } = string.Empty;

    /// <summary>Displays the box's accessibility name.</summary>
    public string BoxName { get; private set; } = string.Empty;

    /// <summary>Displays the hint under the box.</summary>
    public string Hint { get; private set; } = string.Empty;

    /// <summary>True while the panel is idle and the hint should read; a result covers it.</summary>
    public bool ShowsHint => !HasNotice;

    /// <summary>Displays the head of the last result.</summary>
    public string NoticeLead => noticeLead;

    /// <summary>Displays the tail of the last result.</summary>
    public string NoticeRest => noticeRest;

    /// <summary>True while a result is on show.</summary>
    public bool HasNotice => noticeLead.Length > 0;

    /// <summary>True while there is a tail to show.</summary>
    public bool HasNoticeRest => noticeRest.Length > 0;

    /// <summary>True while a check is running.</summary>
    public bool IsBusy => busy;

    /// <summary>The judging in flight.</summary>
    public Task Scanning => scanning;

    /// <summary>Binds the panel to the sale above it.</summary>
    public void Attach(PaymentViewModel payment)
    {
        ArgumentNullException.ThrowIfNull(payment);
        this.payment = payment;
        // Bumping the version makes a check still running for the previous binding discard its
        // result.
        version++;
        // Cleared here so the new binding can scan at once, even while an old check is still out.
        busy = false;
        ClearScan();
        // ClearScan changes fields without raising notifications, so an empty property name tells
        // bindings that every property changed.
        Notify(string.Empty);
    }

    /// <summary>Drops the binding.</summary>
    public void Detach(PaymentViewModel payment)
    {
        ArgumentNullException.ThrowIfNull(payment);
        // A detach for a sale other than the bound one is ignored, so a stale detach cannot unbind
        // the current sale.
        if (!ReferenceEquals(this.payment, payment))
            return;
        this.payment = null;
        version++;
        busy = false;
        ClearScan();
        Notify(string.Empty);
    }

    /// <inheritdoc />
    public void Activate()
    {
        ClearScan();
        // Lets the view put focus back in the emptied box.
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes the typed code, judges it, and either refuses or opens the take-in dialog.</summary>
    public Task ScanAsync() => scanning = JudgeAsync();

    /// <summary>Opens the take-in dialog to change or remove one line.</summary>
    public Task EditAsync(int lineNo, TradeInEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        PaymentViewModel? current = payment;
        // While unbound or busy, nothing opens and a completed task is returned.
        return current is null || busy ? Task.CompletedTask : modal.OpenForEditAsync(current, lineNo, entry);
    }

    private async Task JudgeAsync()
    {
        // The binding is captured so it can be compared after each await, to detect a rebinding in
        // between.
        PaymentViewModel? current = payment;
        if (current is null || busy)
            return;

        string raw = ScanField.Text.Trim();
        // Blank input is ignored and leaves the current notice in place.
        if (raw.Length == 0)
            return;

        Say(string.Empty, string.Empty);
        DeviceCodeParse parsed = DeviceCodes.ParseMixed(raw);
        // Exactly one clean code is required. Two codes pasted together, or a parse not marked
        // clean, shows CodeNotRead without calling the service.
        if (parsed.Codes.Count != 1 || !parsed.IsClean)
        {
            Say(localiser.Text(TradeInStringKeys.CodeNotRead), string.Empty);
            return;
        }

        // This run's number is taken before the busy flag is raised and announced.
        int mine = ++version;
        busy = true;
        Notify(nameof(IsBusy));

        GuardedOutcome<IReadOnlyList<DeviceCodeVerdict>> response;
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            // The check runs off the UI thread. ConfigureAwait(true) resumes on the captured
            // context, so the notifications that follow are raised there.
            response = await Task
                .Run(() => { return services.Check.InvokeAsync(actor, parsed.Codes); })
                .ConfigureAwait(true);
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException becomes a CheckFailed notice; other exception types
            // are not caught here.
            Finish(mine, localiser.Text(TradeInStringKeys.CheckFailed));
            return;
        }

        // A newer scan, an Attach or Detach, or a changed binding during the await means this
        // result is dropped without touching the notice.
        if (mine != version || !ReferenceEquals(payment, current))
            return;

        if (response.Verdict == GuardVerdict.LicenceLocked)
        {
            Finish(mine, localiser.Text(AccessStringKeys.LockedBackOffice));
            return;
        }

        if (response.Verdict == GuardVerdict.PermissionDenied)
        {
            Finish(mine, localiser.Text(TradeInStringKeys.CheckDenied));
            return;
        }

        // Success needs an Executed verdict and a non-null result with one verdict per code sent,
        // so the count must equal 1 here.
        if (response.Verdict != GuardVerdict.Executed
            || response.Result is not { Count: var count } results
            || count != parsed.Codes.Count)
        {
            Finish(mine, localiser.Text(TradeInStringKeys.CheckFailed));
            return;
        }

        DeviceCodeAssessment assessment = DeviceCodeAssessment.Assess(results);
        // A device already in stock is refused, with the scanned code filled into the lead text.
        if (assessment.Form is DeviceFormStanding.InStock)
        {
            Finish(
                mine,
                localiser.Text(TradeInStringKeys.InStockLead, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["code"] = parsed.Codes[0].Code,
                }),
                localiser.Text(TradeInStringKeys.InStockRest));
            return;
        }

        // Any assessed form outside these three is reported as a check failure.
        if (assessment.Form is not (DeviceFormStanding.NewDevice or DeviceFormStanding.ComesBack or DeviceFormStanding.Empty))
        {
            Finish(mine, localiser.Text(TradeInStringKeys.CheckFailed));
            return;
        }

        // For a returning device, its product is looked up so its device type can be checked.
        Serial? coming = assessment.ComingBack;
        if (coming is not null)
        {
            TradeInProduct? owner;
            try
            {
                owner = await services.Catalogue.FindAsync(coming.ProductUid, CancellationToken.None).ConfigureAwait(true);
            }
            catch (InvalidOperationException)
            {
                Finish(mine, localiser.Text(TradeInStringKeys.CheckFailed));
                return;
            }

            // The same staleness test is repeated after the second await.
            if (mine != version || !ReferenceEquals(payment, current))
                return;

            // A product that cannot be found, or one whose type is not taken in, is refused as the
            // wrong type.
            if (owner is null || !TradeInDeviceTypes.IsTradeInType(owner.Type))
            {
                Finish(mine, localiser.Text(TradeInStringKeys.WrongType));
                return;
            }
        }

        // Busy is cleared directly rather than through Finish, so no notice or focus request
        // appears. Because the modal is awaited, Scanning stays pending until OpenAsync completes.
        busy = false;
        Notify(nameof(IsBusy));
        ScanField.Clear();
        await modal.OpenAsync(current, parsed.Codes, coming).ConfigureAwait(true);
    }

    private void Finish(int mine, string lead, string rest = "")
    {
        // A superseded run changes nothing, leaving the busy flag and notice to the newer run.
        if (mine != version)
            return;
        busy = false;
        // Say raises every dependent property, since HasNotice, HasNoticeRest and ShowsHint all
        // derive from the two strings.
        Say(lead, rest);
        Notify(nameof(IsBusy));
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Say(string lead, string rest)
    {
        noticeLead = lead;
        noticeRest = rest;
        Notify(nameof(NoticeLead));
        Notify(nameof(NoticeRest));
        Notify(nameof(HasNotice));
        Notify(nameof(HasNoticeRest));
        Notify(nameof(ShowsHint));
    }

    private void ClearScan()
    {
        // ClearScan raises no change notifications itself; Attach and Detach follow it with a full
        // Notify.
        ScanField.Clear();
        ScanField.ClearMessage();
        noticeLead = string.Empty;
        noticeRest = string.Empty;
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // Re-reads the four fixed texts from the localiser.
        Caption = localiser.Text(TradeInStringKeys.ScanCaption);
        Placeholder = localiser.Text(TradeInStringKeys.ScanPlaceholder);
        BoxName = localiser.Text(TradeInStringKeys.ScanName);
        Hint = localiser.Text(TradeInStringKeys.ScanHint);
    }

    private void OnScanFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The property name is compared as a literal string, and only a change while a notice
        // shows triggers a clear.
        if (e.PropertyName == "Text" && noticeLead.Length > 0)
            Say(string.Empty, string.Empty);
    }
}
