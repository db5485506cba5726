using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The activation surface: the support number, with a drafted WhatsApp message naming the shop
/// and its id, an online check, and the telephone route when the computer is offline.
/// </summary>
[EditionFeature(Feature.EditionChange)]
public sealed partial class ActivateLicenceViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly LicenceStanding standing;
    private readonly DateTimeOffset now;
    private readonly string shopName;
    private readonly Guid? shopUid;
    private readonly Func<string, string, Task<bool>> openChat;
    private readonly IClipboardWriter clipboard;
    private readonly Func<Task<LicenceCheckOutcome>>? checkNow;
    private readonly TelephoneActivation? byPhone;
    private readonly Func<bool>? phoneActivated;
    private readonly ProductEdition? build;

    private LicenceCheckOutcome? answer;
    private bool isByPhone;
    private bool phoneBusy;
    private ResourceKey? copied;

    public ActivateLicenceViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        LicenceStanding standing,
        DateTimeOffset now,
        string shopName,
        Guid? shopUid,
        Func<string, string, Task<bool>> openChat,
        IClipboardWriter clipboard,
        Func<Task<LicenceCheckOutcome>>? checkNow,
        TelephoneActivation? byPhone = null,
        Func<bool>? phoneActivated = null,
        ProductEdition? build = null)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.standing = standing ?? throw new ArgumentNullException(nameof(standing));
        this.now = now;
        this.shopName = shopName ?? string.Empty;
        this.shopUid = shopUid;
        this.openChat = openChat ?? throw new ArgumentNullException(nameof(openChat));
        this.clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        this.checkNow = checkNow;
        this.byPhone = byPhone;
        this.phoneActivated = phoneActivated;
        Phone = new TelephoneCodeEntry(localiser);
        this.build = build;
        // An empty or missing support number falls back to the built-in one, so the number and its
        // grouped form are never empty.
        NumberE164 = standing.SupportWhatsApp is { Length: > 0 } number
            ? number
            : "+925550100100";
        Number = TelmeZoSupport.Grouped(NumberE164);
        // Every text property starts empty so none is null before Resolve fills them in.
        Title = Status = LockWarning = Line = WhatsAppLabel = CopyLabel = CheckNowLabel = CloseLabel
            = Answer = PhoneLine = string.Empty;
        Resolve();
    }

    /// <summary>Raised when the window is to close.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Forwarded to the surface's live region.</summary>
    public event EventHandler<string>? Announced;

    public string NumberE164 { get; }

    public string Number { get; }

    public string Title { get; private set; }

    public string Status { get; private set; }

    /// <summary>The warning that the screen has locked, or the date it will lock; empty when
    /// neither applies.</summary>
    public string LockWarning { get; private set; }

    public bool HasLockWarning => LockWarning.Length > 0;

    public string Line { get; private set; }

    public string WhatsAppLabel { get; private set; }

    public string CopyLabel { get; private set; }

    public string CheckNowLabel { get; private set; }

    /// <summary>
    /// With no check delegate the button is hidden, not merely greyed.
    /// </summary>
    public bool HasCheckNow => checkNow is not null;

    /// <summary>Greyed while a check is in flight, so one press is one check.</summary>
    public bool CanCheckNow => checkNow is not null && !IsChecking;

    public bool IsChecking { get; private set; }

    /// <summary>The outcome of the last action, in words.</summary>
    public string Answer { get; private set; }

    public bool HasAnswer => Answer.Length > 0;

    /// <summary>Whether an online check or a telephone answer is in flight.</summary>
    public bool ShowsLoader => IsChecking || phoneBusy;

    /// <summary>How firmly the word is to be read.</summary>
    public InlineNoticeTone AnswerTone => copied is not null
        ? InlineNoticeTone.Positive
        : answer switch
        {
            LicenceCheckOutcome.Activated => InlineNoticeTone.Positive,
            LicenceCheckOutcome.ServerError => InlineNoticeTone.Danger,
            _ => InlineNoticeTone.Warning,
        };

    public string CloseLabel { get; private set; }

    /// <summary>The name of the key that closes the window, shown beside it.</summary>
    public string EscapeKey => localiser.Text(StringKeys.SalesKeyEscape);

    public string EnterKey => localiser.Text(StringKeys.SalesKeyEnter);

    public bool IsOffline => answer is LicenceCheckOutcome.Unreachable;

    public bool IsServerError => answer is LicenceCheckOutcome.ServerError;

    /// <summary>Which body the window is showing — the number and the two ways to say it (<c>false</c>),
    /// or the numbers to say over the phone and the box for the response (<c>true</c>).</summary>
    public bool IsByPhone => isByPhone;

    public bool IsFirstBody => !isByPhone;

    /// <summary>The line naming the number to call.</summary>
    public string PhoneLine { get; private set; }

    /// <summary>The code the seller reads out and the response they type back.</summary>
    public TelephoneCodeEntry Phone { get; }

    /// <summary>Whether submitting the response will do anything: the telephone route is shown,
    /// no answer is in flight, and a code is in hand.</summary>
    public bool CanSubmitPhone => isByPhone && !phoneBusy && Phone.HasChallenge;

    /// <summary>
    /// Opens WhatsApp with the identifying message drafted.
    /// </summary>
    public Task<bool> OpenWhatsAppAsync()
    {
        // The message carries the shop name and only the first eight hex digits of its id,
        // upper-cased; an id beginning 3f2a9c1b-... reads 3F2A9C1B, and no id gives an empty
        // string.
        var args = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = shopName,
            ["id"] = ShortId(shopUid),
        };
        if (build is { } product)
        {
            args["edition"] = EditionText.Name(localiser, product);
        }

        // The edition key is picked only when an edition was passed in, so the edition argument
        // always has a matching placeholder.
        string message = localiser.Text(
            build is null
                ? AccessStringKeys.ActivateMessage
                : AccessStringKeys.ActivateMessageEdition,
            args);

        return openChat(NumberE164, message);
    }

    /// <summary>Copies the support number, and announces the fact once it lands.</summary>
    public async Task CopyNumberAsync()
    {
        // Nothing is marked or announced when the clipboard write fails.
        if (await clipboard.WriteAsync(Number).ConfigureAwait(true))
        {
            copied = AccessStringKeys.NumberCopied;
            Refresh();
            Announced?.Invoke(this, localiser.Text(AccessStringKeys.NumberCopied));
        }
    }

    public async Task CopyCodeAsync()
    {
        // The code is copied in groups of four digits, as shown on screen, and only once a
        // challenge exists.
        if (Phone.HasChallenge
            && await clipboard.WriteAsync(ValueFormat.GroupedCode(Phone.Challenge, 4))
            .ConfigureAwait(true))
        {
            copied = TelephoneStringKeys.CodeCopied;
            Refresh();
            Announced?.Invoke(this, localiser.Text(TelephoneStringKeys.CodeCopied));
        }
    }

    /// <summary>Asks the licence server again; closes on activation and offers the telephone route
    /// when the computer is found offline.</summary>
    public async Task CheckNowAsync()
    {
        // The in-flight guard makes a second press during a check do nothing.
        if (checkNow is null || IsChecking)
        {
            return;
        }

        IsChecking = true;
        // The old outcome and any copy note are cleared first, so Answer shows only the loader
        // while the check runs.
        answer = null;
        copied = null;
        Refresh();

        LicenceCheckOutcome outcome;
        try
        {
            outcome = await checkNow().ConfigureAwait(true);
        }
        finally
        {
            // Reset in finally so a thrown check never leaves the button greyed; the exception
            // still reaches the caller.
            IsChecking = false;
            Refresh();
        }

        answer = outcome;
        Refresh();

        // An offline result switches straight to the telephone route, which does nothing when no
        // telephone activation was supplied.
        if (FoundTheComputerOffline(outcome))
        {
            ShowByPhone();
        }
        else if (outcome is LicenceCheckOutcome.Activated)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private static bool FoundTheComputerOffline(LicenceCheckOutcome outcome) =>
        outcome is LicenceCheckOutcome.Unreachable;

    /// <summary>Closes the window.</summary>
    public void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Back up one level: out of the phone route if they are in it, otherwise closed.</summary>
    public void Escape()
    {
        if (isByPhone)
        {
            isByPhone = false;
            Refresh();
            return;
        }

        Close();
    }

    /// <summary>Shows the telephone route — offered the moment the online check finds the computer off.</summary>
    public void ShowByPhone()
    {
        // Showing twice is ignored, so the challenge already read out is never replaced by a new
        // one.
        if (byPhone is null || isByPhone)
        {
            return;
        }

        Phone.Show(byPhone.Show());
        isByPhone = true;
        Refresh();
    }

    /// <summary>Checks the typed response; on a match, activates the shop in place and closes the
    /// window once the activation has been placed.</summary>
    public async Task SubmitPhoneAsync()
    {
        // CanSubmitPhone requires the phone route, no answer in flight and a challenge in hand;
        // Enter and the button both pass through here.
        if (byPhone is null || !CanSubmitPhone)
        {
            return;
        }

        phoneBusy = true;
        copied = null;
        Refresh();
        TelephoneActivationResult result;
        try
        {
            // The typed response is committed before its text is read, so the submitted text is
            // the committed value.
            Phone.Response.Commit();
            result = await byPhone.AnswerAsync(Phone.Response.Text, CancellationToken.None)
                .ConfigureAwait(true);
        }
        finally
        {
            phoneBusy = false;
        }

        Refresh();
        // Both the accepted answer and an activation must be present; a rejected answer leaves the
        // window open for another try.
        if (Phone.Apply(result.Answer) && result.Activation is not null)
        {
            // With no host to place the activation, the accepted answer alone counts.
            bool placed = phoneActivated?.Invoke() ?? true;
            // When the host fails to place the activation, the previous outcome is kept and the
            // window stays open.
            answer = placed
                ? LicenceCheckOutcome.Activated
                : answer;
            Refresh();
            if (placed)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Rebuilds every text from the current state; each state change calls Refresh, which is
    /// expected to land here as well as on a language change.
    /// </summary>
    protected override void Resolve()
    {
        Title = localiser.Text(AccessStringKeys.ActivateTitle);
        Status = StatusLine();
        LockWarning = LockWarningLine();
        // A LAN client takes precedence over a licence held for another computer when choosing
        // the explanatory line.
        Line = localiser.Text(
            standing.IsLanClient
                ? MasterPcStringKeys.ActivateClientLine
                : standing.Failure is LicenceLifecycleFailure.WrongDevice
                    ? AccessStringKeys.ActivateLineChange
                    : AccessStringKeys.ActivateLine);
        WhatsAppLabel = localiser.Text(AccessStringKeys.MessageOnWhatsApp);
        CopyLabel = localiser.Text(AccessStringKeys.CopyNumber);
        CheckNowLabel = localiser.Text(
            standing.IsLanClient ? MasterPcStringKeys.CheckAgain : AccessStringKeys.ActivateCheckNow);
        CloseLabel = localiser.Text(isByPhone ? TelephoneStringKeys.Back : AccessStringKeys.ActivateClose);
        PhoneLine = localiser.Text(
            TelephoneStringKeys.ActivateLine,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = DocumentNumberText.Isolate(Number),
            });
        Phone.Refresh();
        // A busy state outranks a copy note, which outranks the last outcome; no outcome gives an
        // empty Answer, which hides the notice.
        Answer = ShowsLoader
            ? localiser.Text(AccessStringKeys.ActivateChecking)
            : copied is { } key
                ? localiser.Text(key)
                : answer switch
                {
                    LicenceCheckOutcome.Activated => localiser.Text(AccessStringKeys.ActivateActivated),
                    LicenceCheckOutcome.NotYet => localiser.Text(
                        standing.IsLanClient
                            ? MasterPcStringKeys.CheckAgainNotYet
                            : AccessStringKeys.ActivateNotYet),
                    LicenceCheckOutcome.Unreachable => localiser.Text(
                        standing.IsLanClient
                            ? MasterPcStringKeys.CheckAgainUnreachable
                            : AccessStringKeys.ActivateUnreachable),
                    LicenceCheckOutcome.ServerError => localiser.Text(AccessStringKeys.ActivateServerError),
                    _ => string.Empty,
                };
    }

    /// <summary>
    /// The lock warning: the screen has already locked, or the date it locks for a standing of a
    /// kind that carries one.
    /// </summary>
    /// <summary>
    /// The status the window opens with, in the dialog's words for the toolbar's states: the days
    /// a running trial has left (or that it ends today), an ended trial, a licence for an edition
    /// above or below this build, an update required, and inactive for everything else.
    /// </summary>
    private string StatusLine()
    {
        switch (standing.Kind)
        {
            case LicenceStandingKind.TrialRunning when standing.TrialEnds is { } ends:
                var days = (int)Math.Ceiling((ends - now).TotalDays);
                if (days <= 0) return localiser.Text(AccessStringKeys.ActivateEnded);
                return days == 1 && ends.Date == now.Date
                    ? localiser.Text(AccessStringKeys.ActivateEndsToday)
                    : localiser.Plural(AccessStringKeys.ActivateDaysLeft, days, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = days.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    });
            case LicenceStandingKind.TrialEnded:
            case LicenceStandingKind.TrialLockedOut:
                return localiser.Text(AccessStringKeys.ActivateEnded);
            case LicenceStandingKind.WrongEdition when standing.LicensedEdition is { } licensed && build is { } running:
                return localiser.Text(licensed > running ? AccessStringKeys.ActivateEditionHigher : AccessStringKeys.ActivateEditionLower);
            case LicenceStandingKind.WrongEdition:
                return localiser.Text(AccessStringKeys.ActivateWrongEdition);
            case LicenceStandingKind.UpdateRequired:
                return localiser.Text(AccessStringKeys.ActivateUpdateRequired);
            default:
                return localiser.Text(AccessStringKeys.ActivateInactive);
        }
    }

    private string LockWarningLine()
    {
        // An existing lockout is reported whatever the standing kind.
        if (standing.IsLockedOut)
        {
            return localiser.Text(LicenceLockoutStringKeys.ActivateWarningAfterSale);
        }

        // A lock date is shown only for an ended trial or a licence in force that carries one; any
        // other kind gets no warning.
        if (standing is not { Kind: LicenceStandingKind.TrialEnded or LicenceStandingKind.Active }
            || standing.LocksOutFrom is not { } happensAt)
        {
            return string.Empty;
        }

        return localiser.Text(
            LicenceLockoutStringKeys.ActivateWarning,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["date"] = formatter.DateOf(happensAt),
            });
    }

    private static string ShortId(Guid? uid) => uid is { } value
        ? value.ToString("N")[..8].ToUpperInvariant()
        : string.Empty;
}
