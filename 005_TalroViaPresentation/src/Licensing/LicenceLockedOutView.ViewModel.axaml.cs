/*
 * Drives the licence lockout screen. The view's handlers hand each button or key to the view
 * model, but only when the DataContext is that view model and, where one exists, its Can… guard
 * allows it. The view model takes fixed lockout facts and builds every localised string in Resolve
 * from them and from its current state. It switches between a first card and a telephone-code
 * card, and runs two async routes, checking again and submitting a phone code. Each route sets its
 * busy flag and calls Refresh before awaiting, clears the flag in a finally block, and on success
 * raises Unlocked at most once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Common;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using Symbol = FluentIcons.Common.Symbol;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The lockout screen. Plain-language copy, a reason per device, and the
/// three routes back: a check, a message we answer, or a call.
/// </summary>
[EditionFeature(Feature.Sales)]
public sealed partial class LicenceLockedOutView : UserControl
{
    public LicenceLockedOutView()
    {
        InitializeComponent();

        // Each line stands alone, so each can say its own reason.
        PseudoClasses.Set(":multiline", true);
    }

    private async Task OpenWhatsAppAsync()
    {
        if (DataContext is not LicenceLockedOutViewModel model)
        {
            return;
        }

        // The bool from the chat launcher is discarded, so the view does nothing different whether
        // or not the chat opened.
        _ = await model.OpenWhatsAppAsync().ConfigureAwait(true);
    }

    private async Task CheckNowAsync()
    {
        // CanCheckNow is tested here as well as inside the model, so a press while a check or
        // phone submit is running does nothing at this level.
        if (DataContext is not LicenceLockedOutViewModel model || !model.CanCheckNow)
        {
            return;
        }

        await model.CheckNowAsync().ConfigureAwait(true);
    }

    private async Task SubmitPhoneAsync()
    {
        if (DataContext is not LicenceLockedOutViewModel model || !model.CanSubmitPhone)
        {
            return;
        }

        model.Phone.Response.Commit();
        await model.SubmitPhoneAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The model decides which action the primary button stands for, so the view needs no knowledge
    /// of the current card or answer.
    /// </summary>
    private async Task PressPrimaryAsync()
    {
        if (DataContext is not LicenceLockedOutViewModel model)
        {
            return;
        }

        await model.PressPrimaryAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// When the DataContext is not the view model, the null-conditional call does nothing.
    /// </summary>
    private void ShowByPhone() => (DataContext as LicenceLockedOutViewModel)?.ShowByPhone();

    private void Back() => (DataContext as LicenceLockedOutViewModel)?.Back();
}

/// <summary>Whether the shop is locked away, together with who unlocks it.</summary>
[EditionFeature(Feature.Sales)]
public sealed class LicenceLockedOutViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly LicenceLockedOutFacts facts;
    /// <summary>
    /// Called with the support number and the composed message, and returns whether the chat
    /// opened.
    /// </summary>
    private readonly Func<string, string, Task<bool>> openChat;
    /// <summary>
    /// Optional: when null, HasCheckNow and CanCheckNow are false and CheckNowAsync returns at
    /// once.
    /// </summary>
    private readonly Func<Task<LicenceCheckOutcome>>? checkNow;
    /// <summary>
    /// Optional: when null, HasByPhone is false, so the phone card can never be shown or submitted.
    /// </summary>
    private readonly TelephoneActivation? byPhone;
    /// <summary>
    /// Read only after a phone answer has been applied and produced an activation, as the last
    /// condition before the screen counts as unlocked.
    /// </summary>
    private readonly Func<bool> phoneActivated;
    /// <summary>
    /// Latches after the first Unlocked event, so a later success from either route raises nothing
    /// more.
    /// </summary>
    private bool unlocked;
    /// <summary>
    /// The last check outcome, and null before any check or while one runs. AnswerTone, the Answer
    /// text and IsByPhonePrimary are all derived from it.
    /// </summary>
    private LicenceCheckOutcome? answer;
    private bool isByPhone;
    /// <summary>
    /// True while a phone answer is in flight. It blocks CheckNowAsync and a second submit, and
    /// counts toward ShowsLoader.
    /// </summary>
    private bool phoneBusy;

    public LicenceLockedOutViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        LicenceLockedOutFacts facts,
        Func<string, string, Task<bool>> openChat,
        Func<Task<LicenceCheckOutcome>>? checkNow,
        TelephoneActivation? byPhone,
        Func<bool> phoneActivated)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.facts = facts ?? throw new ArgumentNullException(nameof(facts));
        this.openChat = openChat ?? throw new ArgumentNullException(nameof(openChat));
        this.checkNow = checkNow;
        this.byPhone = byPhone;
        this.phoneActivated = phoneActivated ?? throw new ArgumentNullException(nameof(phoneActivated));
        Phone = new TelephoneCodeEntry(localiser);

        string recorded = facts.SupportWhatsApp;
        // A null or empty recorded number both fall back to the fixed number. Number is then
        // derived from whichever value was chosen.
        NumberE164 = recorded is { Length: > 0 } ? recorded : "+15550100100";
        Number = TalroVia.Core.Support.TelmeZoSupport.Grouped(NumberE164);

        // Every text property starts empty so it holds a non-null value before Resolve overwrites
        // it.
        Title = Body = RecordsLine = ComputerCodeLabel = DeviceCodeLabel = CheckNowLabel = ByPhoneLabel
            = WhatsAppLabel = SupportLine = Answer = PhoneTitle = PhoneLine = BackLabel = SubmitLabel
            = EnterKey = EscapeKey = string.Empty;

        Resolve();
    }

    /// <summary>Raised when checking again finds the shop unlocked.</summary>
    public event EventHandler? Unlocked;

    /// <summary>The support number in WhatsApp form, for the link.</summary>
    public string NumberE164 { get; }

    /// <summary>The support number grouped for a person to read and say.</summary>
    public string Number { get; }

    public string ShopName => facts.ShopName;

    public bool HasShopName => facts.ShopName.Length > 0;

    public string LocationLine => facts.LocationLine ?? string.Empty;

    public bool HasLocationLine => LocationLine.Length > 0;

    /// <summary>
    /// Any non-null master PC name, even an empty one, marks this machine as a client.
    /// </summary>
    public bool IsClient => facts.MasterPcName is not null;

    public string Title { get; private set; }

    public string Body { get; private set; }

    public string RecordsLine { get; private set; }

    public string ComputerCodeLabel { get; private set; }

    public string ComputerCode => facts.ComputerCode ?? string.Empty;

    public bool HasComputerCode => ComputerCode.Length > 0;

    public string DeviceCodeLabel { get; private set; }

    public string DeviceCode => facts.DeviceCode ?? string.Empty;

    public bool HasDeviceCode => DeviceCode.Length > 0;

    public bool HasCodes => HasComputerCode || HasDeviceCode;

    public string CheckNowLabel { get; private set; }

    public bool HasCheckNow => checkNow is not null;

    public bool CanCheckNow => checkNow is not null && !IsChecking && !phoneBusy;

    public bool IsChecking { get; private set; }

    public string ByPhoneLabel { get; private set; }

    /// <summary>
    /// Client machines never get the phone route, even when the activation object and the facts
    /// both allow it.
    /// </summary>
    public bool HasByPhone => byPhone is not null && facts.CanActivateByPhone && !IsClient;

    public bool IsFirstBody => !isByPhone;

    public bool IsByPhone => isByPhone;

    public bool IsCheckNowPrimary => !IsByPhonePrimary;

    /// <summary>
    /// Example: a check returns Unreachable while the phone route is available, and the primary
    /// button now opens the phone card. NotYet, ServerError, Activated or no answer keep checking
    /// as the primary action.
    /// </summary>
    public bool IsByPhonePrimary
        => HasByPhone && answer == LicenceCheckOutcome.Unreachable;

    public string WhatsAppLabel { get; private set; }

    public string SupportLine { get; private set; }

    public string Answer { get; private set; }

    public bool HasAnswer => Answer.Length > 0;

    public bool ShowsLoader => IsChecking || phoneBusy;

    /// <summary>
    /// A null answer, Unreachable and ServerError all fall to Warning.
    /// </summary>
    public InlineNoticeTone AnswerTone => answer switch
    {
        LicenceCheckOutcome.Activated => InlineNoticeTone.Positive,
        LicenceCheckOutcome.NotYet => InlineNoticeTone.Info,
        _ => InlineNoticeTone.Warning,
    };

    public string PhoneTitle { get; private set; }

    public string PhoneLine { get; private set; }

    public TelephoneCodeEntry Phone { get; }

    /// <summary>
    /// The entry's HasChallenge gates submission, so until the phone card has been shown and holds
    /// a challenge, Submit and the primary button do nothing.
    /// </summary>
    public bool CanSubmitPhone => isByPhone && !phoneBusy && Phone.HasChallenge;

    public string BackLabel { get; private set; }

    public string SubmitLabel { get; private set; }

    public string EnterKey { get; private set; }

    public string EscapeKey { get; private set; }

    /// <summary>Opens WhatsApp with a message naming the device.</summary>
    public Task<bool> OpenWhatsAppAsync()
    {
        // A device we have no code for is still identified, by another route.
        string id = facts.ComputerCode is { Length: > 0 } code ? code
            : facts.DeviceCode is { Length: > 0 } device ? device
            : ShortId(facts.ShopUid);

        string message = localiser.Text(LicenceLockoutStringKeys.Message, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = facts.ShopName,
            ["id"] = id,
        });

        return openChat(NumberE164, message);
    }

    /// <summary>Asks again, now, rather than waiting.</summary>
    public async Task CheckNowAsync()
    {
        // Returns silently rather than queuing when a check or phone submit is already running.
        if (checkNow is null || IsChecking || phoneBusy)
        {
            return;
        }

        IsChecking = true;
        // Clearing the previous answer before Refresh means the tone resets and IsByPhonePrimary
        // turns false for as long as the check runs.
        answer = null;
        Refresh();

        LicenceCheckOutcome result;
        // The finally block clears IsChecking even when the delegate throws. The exception then
        // propagates with answer still null and no second Refresh.
        try
        {
            result = await checkNow().ConfigureAwait(true);
        }
        finally
        {
            IsChecking = false;
        }

        answer = result;
        Refresh();

        // Only Activated unlocks. Every other outcome just stays shown through Answer and
        // AnswerTone.
        if (result == LicenceCheckOutcome.Activated)
        {
            RaiseUnlocked();
        }
    }

    /// <summary>Swaps the first card for the code-by-phone entry.</summary>
    public void ShowByPhone()
    {
        if (byPhone is null || !HasByPhone || isByPhone)
        {
            return;
        }

        // The value returned by the activation's Show is passed to the entry before the card
        // switches.
        Phone.Show(byPhone.Show());
        isByPhone = true;
        Refresh();
    }

    /// <summary>Brings the first card back, with every button in place.</summary>
    public void Back()
    {
        // Going back keeps the last check answer, so its text and tone reappear on the first card.
        if (!isByPhone)
        {
            return;
        }

        isByPhone = false;
        Refresh();
    }

    /// <summary>Does what the primary button shows: submits the code, opens the phone entry, or checks again.</summary>
    public Task PressPrimaryAsync()
    {
        // The order matters: on the phone card the primary action is always submit, even when a
        // check answer would have made the phone route primary.
        if (isByPhone)
        {
            return SubmitPhoneAsync();
        }

        if (IsByPhonePrimary)
        {
            ShowByPhone();
            return Task.CompletedTask;
        }

        return CheckNowAsync();
    }

    public async Task SubmitPhoneAsync()
    {
        if (byPhone is null || !CanSubmitPhone)
        {
            return;
        }

        // The flag is set and refreshed before any await, so ShowsLoader turns on and
        // CheckNowAsync is blocked for the whole submission.
        phoneBusy = true;
        Refresh();

        TelephoneActivationResult result;
        try
        {
            // The response is committed before its Text is read, so the text that is sent is the
            // committed one.
            Phone.Response.Commit();
            result = await byPhone.AnswerAsync(Phone.Response.Text).ConfigureAwait(true);
        }
        finally
        {
            phoneBusy = false;
        }

        // This Refresh runs before the result is inspected, so the loader clears even when
        // activation fails.
        Refresh();

        // The key accepted but the licence could not be stored: the shop is
        // still locked.
        if (!Phone.Apply(result.Answer) || result.Activation is null || !phoneActivated())
        {
            return;
        }

        answer = LicenceCheckOutcome.Activated;
        Refresh();
        RaiseUnlocked();
    }

    /// <summary>
    /// Rebuilds every string from the facts and the current flags. Which texts change with state:
    /// the WhatsApp label follows the current card, and Answer follows the loader and the last
    /// outcome.
    /// </summary>
    protected override void Resolve()
    {
        Title = localiser.Text(LicenceLockoutStringKeys.Title);
        Body = BodyText();
        RecordsLine = localiser.Text(IsClient ? LicenceLockoutStringKeys.ClientActivate : LicenceLockoutStringKeys.Records);
        ComputerCodeLabel = localiser.Text(SetupLicenceStringKeys.RowComputerCodeLabel);
        DeviceCodeLabel = localiser.Text(SetupLicenceStringKeys.RowDeviceCodeLabel);
        CheckNowLabel = localiser.Text(IsClient ? MasterPcStringKeys.CheckAgain : AccessStringKeys.ActivateCheckNow);
        ByPhoneLabel = localiser.Text(LicenceLockoutStringKeys.ByPhone);
        WhatsAppLabel = localiser.Text(isByPhone ? AccessStringKeys.MessageOnWhatsApp : LicenceLockoutStringKeys.WhatsApp);
        SupportLine = localiser.Text(LicenceLockoutStringKeys.Support, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = DocumentNumberText.Isolate(Number),
        });

        PhoneTitle = localiser.Text(LicenceLockoutStringKeys.PhoneTitle);
        // The number is isolated so its digits keep their own direction
        // inside the sentence.
        PhoneLine = localiser.Text(TelephoneStringKeys.SetupLine, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = DocumentNumberText.Isolate(Number),
        });

        // The entry refreshes its own strings first, and its back and submit labels are then
        // copied from it.
        Phone.Refresh();
        BackLabel = Phone.BackLabel;
        SubmitLabel = Phone.SubmitLabel;
        EnterKey = localiser.Text(StringKeys.SalesKeyEnter);
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);

        // Example: while a check or phone submit runs, Answer reads as checking whatever the
        // earlier outcome was. After NotYet on a client machine, it uses the master-PC wording.
        Answer = ShowsLoader
            ? localiser.Text(AccessStringKeys.ActivateChecking)
            : answer switch
            {
                LicenceCheckOutcome.Activated => localiser.Text(AccessStringKeys.ActivateActivated),
                LicenceCheckOutcome.NotYet => localiser.Text(IsClient
                    ? MasterPcStringKeys.CheckAgainNotYet : LicenceLockoutStringKeys.AnswerNotYet),
                LicenceCheckOutcome.Unreachable => localiser.Text(IsClient
                    ? MasterPcStringKeys.CheckAgainUnreachable : LicenceLockoutStringKeys.AnswerUnreachable),
                LicenceCheckOutcome.ServerError => localiser.Text(LicenceLockoutStringKeys.AnswerServerError),
                _ => string.Empty,
            };
    }

    /// <summary>
    /// Only the time where the record has one stops the screen reading as
    /// though the account never ran.
    /// </summary>
    private string BodyText()
    {
        DateTimeOffset? ended = facts.TrialEndedAt;
        DateTimeOffset? locked = facts.LockedOutAt;

        // A client machine takes its licence from the master PC, so it names
        // that machine.
        if (facts.MasterPcName is { } master)
        {
            // An empty master name is replaced by the localised unnamed-machine text.
            string name = master.Length > 0 ? master : localiser.Text(CoordinatorStringKeys.UnnamedMachine);

            // Which of the four client sentences is chosen depends only on which of the two dates
            // exist.
            return ended is not null && locked is not null
                ? localiser.Text(LicenceLockoutStringKeys.ClientBoth, Values("name", name, "ended", formatter.DateOf(ended.Value), "locked", formatter.DateOf(locked.Value)))
                : ended is not null
                    ? localiser.Text(LicenceLockoutStringKeys.ClientEnded, Values("name", name, "ended", formatter.DateOf(ended.Value)))
                    : locked is not null
                        ? localiser.Text(LicenceLockoutStringKeys.ClientLocked, Values("name", name, "locked", formatter.DateOf(locked.Value)))
                        : localiser.Text(LicenceLockoutStringKeys.ClientNone, Values("name", name));
        }

        // Arms are tried in order. A starts-limit lockout shows only the ended date, even when a
        // locked date also exists. A missing licence record ignores both dates.
        return (facts.Reason, ended, locked) switch
        {
            (LicenceLockedOutReason.StartsLimitReached, DateTimeOffset e, _) => localiser.Text(LicenceLockoutStringKeys.BodyEnded, Values(
                "ended", formatter.DateOf(e))),

            (LicenceLockedOutReason.StartsLimitReached, _, _) => localiser.Text(LicenceLockoutStringKeys.BodyNone),

            (LicenceLockedOutReason.NoLicenceRecord, _, _) => localiser.Text(LicenceLockoutStringKeys.BodyNoRecord),

            (_, DateTimeOffset e, DateTimeOffset l) => localiser.Text(LicenceLockoutStringKeys.BodyElapsed, Values(
                "ended", formatter.DateOf(e),
                "locked", formatter.DateOf(l),
                "days", formatter.Count((int)LicenceStanding.TrialLockoutGrace.TotalDays))),

            (_, DateTimeOffset e, _) => localiser.Text(LicenceLockoutStringKeys.BodyEnded, Values(
                "ended", formatter.DateOf(e))),

            (_, _, DateTimeOffset l) => localiser.Text(LicenceLockoutStringKeys.BodyLocked, Values(
                "locked", formatter.DateOf(l))),

            _ => localiser.Text(LicenceLockoutStringKeys.BodyNone),
        };
    }

    private void RaiseUnlocked()
    {
        if (unlocked)
        {
            return;
        }

        unlocked = true;
        Unlocked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Expects an even count, with each key at an even index and its value right after. A repeated
    /// key keeps the later value.
    /// </summary>
    private static Dictionary<string, string> Values(params string[] pairs)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        for (int pair = 0; pair < pairs.Length; pair += 2)
        {
            values[pairs[pair]] = pairs[pair + 1];
        }

        return values;
    }

    private static string ShortId(Guid? uid)
        => uid is { } id ? id.ToString("N")[..8].ToUpperInvariant() : string.Empty;
}
