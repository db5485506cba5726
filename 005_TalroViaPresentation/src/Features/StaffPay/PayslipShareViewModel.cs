namespace TalroVia.Presentation.Features.StaffPay;

using System.Threading.Tasks;

using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The share-a-payslip action on the Pay screen: unavailable without the
/// <see cref="Permissions.PayView"/> permission or a wired <see cref="PayslipSharing"/>;
/// <see cref="BeginAsync"/> prepares the slip and opens the messenger, or opens a question asking
/// for a number (<see cref="NumberField"/>) when one is needed — <see cref="SubmitAsync"/> retries
/// with that number, and <see cref="Cancel"/> or <see cref="Escape"/> closes the question.
/// </summary>
[EditionFeature(Feature.StaffPayAndAttendance)]
public sealed class PayslipShareViewModel : LocalisedViewModel
{
    private readonly StaffPayPageServices services;
    private readonly PayWording wording;
    private readonly IPayPageHost host;
    private PayslipRef? target;
    private bool isOpen;
    private bool busy;
    private string question = string.Empty;
    private string error = string.Empty;

    /// <summary>Builds the share action.</summary>
    /// <param name="services">The page's wires; its sharing gate makes the action refuse when unwired.</param>
    /// <param name="wording">The page's wording.</param>
    /// <param name="host">The page's surface host.</param>
    public PayslipShareViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(host);
        this.services = services;
        this.wording = wording;
        this.host = host;
        NumberField = new InputField(InputRules.For(InputKind.BoundedText), services.Localiser);
        this.Resolve();
    }

    /// <summary>Gets every string the surface draws, keyed by the constants in the view.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>Gets the sentence on the trigger button.</summary>
    public string ButtonText => this.Words.GetValueOrDefault("button", string.Empty);

    /// <summary>Gets the key that cancels the open question.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>Gets the key that confirms the open question.</summary>
    public string SaveKey { get; private set; } = string.Empty;

    /// <summary>Gets the field for the number asked when the share needs one.</summary>
    public InputField NumberField { get; }

    /// <summary>Gets a value indicating whether the action works under this session.</summary>
    public bool IsAvailable => this.services.Sharing is not null && this.services.Permissions.Has(Permissions.PayView);

    /// <summary>Gets a value indicating whether the number question is open.</summary>
    public bool IsOpen => this.isOpen;

    /// <summary>Gets a value indicating whether a save is running.</summary>
    public bool IsBusy => this.busy;

    /// <summary>Gets a value indicating whether no save is running.</summary>
    public bool IsIdle => !this.busy;

    /// <summary>Gets the question's headline, carrying the payslip number.</summary>
    public string Title => this.target is null ? string.Empty :
        this.wording.Text(PayslipShareStringKeys.Title, ("number", this.target.Number));

    /// <summary>Gets the question's prompt.</summary>
    public string Question => this.question;

    /// <summary>Gets the open question's message — a refusal, a bad number, or a step that did not happen.</summary>
    public string Error => this.error;

    /// <summary>Gets a value indicating whether the question carries a message.</summary>
    public bool HasError => this.error.Length > 0;

    /// <summary>Hands a payslip over for sharing, opening the question when a number is needed.</summary>
    /// <param name="payslip">The slip to deliver.</param>
    public async Task BeginAsync(PayslipRef payslip)
    {
        ArgumentNullException.ThrowIfNull(payslip);
        // A second tap while a share runs or the question is open is dropped, so one slip is
        // handed over at a time.
        if (!this.IsAvailable || this.busy || this.isOpen)
        {
            return;
        }

        // The target outlives the call: SubmitAsync retries against it and Title reads its number.
        this.target = payslip;
        await this.HandOverAsync(null).ConfigureAwait(true);
    }

    /// <summary>Retries the hand-over with the number the user entered.</summary>
    public async Task SubmitAsync()
    {
        if (!this.isOpen || this.busy || this.target is null)
        {
            return;
        }

        // A blocked field keeps the question open and moves focus back to it instead of sending an
        // empty or bad number.
        if (this.NumberField.Check().Blocks)
        {
            this.NumberField.RequestFocus();
            return;
        }

        // The number is trimmed before the retry; the field's own text is left as typed.
        await this.HandOverAsync(this.NumberField.Text.Trim()).ConfigureAwait(true);
    }

    /// <summary>Closes the question without handing the slip over.</summary>
    public void Cancel()
    {
        // Refused while busy, so closing cannot clear the question under a running retry whose
        // result may reopen or refuse into it.
        if (!this.isOpen || this.busy)
        {
            return;
        }

        this.Close();
    }

    /// <summary>Closes the question, consuming the gesture, when one is open.</summary>
    /// <returns>True when the question was open.</returns>
    public bool Escape()
    {
        if (!this.isOpen)
        {
            return false;
        }

        // Returns true even when Cancel declines because a save is running, so the key press is
        // still consumed while the question is open.
        this.Cancel();
        return true;
    }

    /// <summary>Re-reads the surface's strings and the dialog keys.</summary>
    protected override void Resolve()
    {
        this.Words = PayslipShareStringKeys.Labels.ToDictionary(
            static pair => pair.Key,
            pair => this.services.Localiser.Text(pair.Value));
        this.EscapeKey = this.wording.EscapeKey;
        this.SaveKey = this.wording.SaveKey;
    }

    /// <summary>
    /// A null number asks for the first attempt; a non-null one is a retry from the open question.
    /// </summary>
    private async Task HandOverAsync(string? numberOnce)
    {
        var sharing = this.services.Sharing;
        var slip = this.target;
        // Availability can change between the tap and this point, so a missing wire or slip ends
        // quietly.
        if (sharing is null || slip is null)
        {
            return;
        }

        // Busy is set before any await and cleared in finally, so a failure anywhere still frees
        // the action.
        this.SetBusy(true);
        try
        {
            var actor = this.services.Actors.BeginActionAs();
            // The operation runs off the UI thread; ConfigureAwait(true) brings the rest back so
            // notifications and the dialog change on the UI thread.
            var attempt = await Task.Run(() => sharing.Operation.InvokeAsync(actor, new SharePayslip(slip.Uid, numberOnce)))
                .ConfigureAwait(true);
            // A refusal from the wording wins over any verdict, so the verdict switch only sees
            // attempts that were not refused.
            if (this.wording.Refusal(attempt) is { } refusal)
            {
                this.Say(refusal);
                return;
            }

            switch (attempt.Result.Verdict)
            {
                case PayslipShareVerdict.Shared:
                    if (attempt.Result.Data is { } data)
                    {
                        var message = PayslipShareMessage.Build(this.wording, sharing.ShopName(), data.Detail);
                        // The messenger opens only after the slip is prepared; only an Opened
                        // result closes the question and tells the page.
                        switch (await sharing.Open(data.Number, message).ConfigureAwait(true))
                        {
                            case PayslipOpenResult.Opened:
                                this.Close();
                                this.host.Notice(this.wording.Text(PayslipShareStringKeys.Opened, ("name", slip.StaffName)));
                                break;
                            case PayslipOpenResult.BadNumber:
                                // Already retried with a number: say so in place; a first tap asks for it.
                                if (this.isOpen)
                                {
                                    this.NumberField.Refuse(this.wording.Text(PayslipShareStringKeys.BadNumber));
                                }
                                else
                                {
                                    this.OpenDialog(PayslipShareStringKeys.QuestionBad, slip);
                                }

                                break;
                            default:
                                this.Say(this.wording.Text(PayslipShareStringKeys.NotOpened));
                                break;
                        }
                    }
                    else
                    {
                        this.Say(this.wording.Text(PayslipShareStringKeys.RefusedUnknown));
                    }

                    break;
                // The same verdict either opens the question or, on a retry, marks the field, so
                // the user is never asked twice in two dialogs.
                case PayslipShareVerdict.NoNumber:
                    if (this.isOpen)
                    {
                        this.NumberField.Refuse(this.wording.Text(PayslipShareStringKeys.NumberRequired));
                    }
                    else
                    {
                        this.OpenDialog(PayslipShareStringKeys.Question, slip);
                    }

                    break;
                case PayslipShareVerdict.Voided:
                    this.Say(this.wording.Text(PayslipShareStringKeys.RefusedVoided));
                    break;
                case PayslipShareVerdict.NotCoordinator:
                    this.Say(this.services.Localiser.Text(PayVerdictStringKeys.NotCoordinator));
                    break;
                default:
                    this.Say(this.wording.Text(PayslipShareStringKeys.RefusedUnknown));
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            this.Say(this.services.Localiser.Text(StaffPayStringKeys.SaveFailed));
        }
        finally
        {
            this.SetBusy(false);
        }
    }

    // While the question is open, a sentence shows inside it; otherwise it goes to the page.
    private void Say(string sentence)
    {
        if (this.isOpen)
        {
            this.error = sentence;
            this.Notify(nameof(this.Error));
            this.Notify(nameof(this.HasError));
        }
        else
        {
            this.host.Failure(sentence);
        }
    }

    private void OpenDialog(ResourceKey asking, PayslipRef slip)
    {
        // Every open starts clean: old error and old number are wiped so a second question shows
        // nothing from the first.
        this.question = this.wording.Text(asking, ("name", slip.StaffName));
        this.error = string.Empty;
        this.NumberField.Clear();
        // isOpen flips before the notifications so bindings reading IsOpen, Say and HasError see
        // the new state.
        this.isOpen = true;
        this.Notify(nameof(this.Title));
        this.Notify(nameof(this.Question));
        this.Notify(nameof(this.Error));
        this.Notify(nameof(this.HasError));
        this.Notify(nameof(this.IsOpen));
        this.host.SurfaceChanged();
    }

    private void Close()
    {
        this.isOpen = false;
        this.question = string.Empty;
        this.error = string.Empty;
        this.NumberField.Clear();
        this.Notify(nameof(this.IsOpen));
        this.Notify(nameof(this.Question));
        this.Notify(nameof(this.Error));
        this.Notify(nameof(this.HasError));
        this.host.SurfaceChanged();
    }

    private void SetBusy(bool value)
    {
        this.busy = value;
        this.Notify(nameof(this.IsBusy));
        this.Notify(nameof(this.IsIdle));
    }
}
