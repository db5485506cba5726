using System;
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One row of the Pay-everyone screen: a person, the day range, what they've
/// earned, the "I'll take" slot they typed, and the result flowing back. A VM
/// rather than an anonymous so the screen can own typing and enablement.
/// </summary>
[EditionFeature(Feature.PaymentTracker)]
public sealed class PayEveryoneRowViewModel : INotifyPropertyChanged
{
    private readonly Action changed;
    private readonly Func<PayEveryoneRowViewModel, System.Threading.Tasks.Task>? tickChanged;
    private string earnedText;
    private string takenText;
    /// <summary>True while this row re-reads after its days tick changes — the
    /// screen holds Pay and Refresh meanwhile.</summary>
    private bool refreshing;

    public PayEveryoneRowViewModel(Guid staffUid, string name, string range,
        string earnedText, string takenText, string payNowText,
        IReadOnlyList<AccountChoice> accounts, AccountChoice account, string accountName,
        string payingName, Action changed, string notMarkedText = "",
        Func<PayEveryoneRowViewModel, System.Threading.Tasks.Task>? tickChanged = null)
    {
        StaffUid = staffUid;
        this.tickChanged = tickChanged;
        Name = name;
        Sub = range;
        this.earnedText = earnedText;
        this.takenText = takenText;
        this.payNowText = payNowText;
        Accounts = accounts;
        this.account = account;
        AccountName = accountName;
        PayingName = payingName;
        this.changed = changed;
        NotMarkedText = notMarkedText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid StaffUid { get; }
    public string Name { get; }
    public string Sub { get; }
    public string EarnedText => earnedText;
    public string TakenText => takenText;
    /// <summary>"Not marked" when this person's total counts days that were never
    /// marked at all, so the screen can point at the tick that would settle them.
    /// Empty otherwise: a person who's fully marked has nothing to flag.</summary>
    public string NotMarkedText { get; }
    /// <summary>
    /// Keyed off the text length: an empty NotMarkedText hides the tick, and the tick is never
    /// shown for a fully marked person.
    /// </summary>
    public bool ShowsNotMarkedTick => NotMarkedText.Length > 0;
    public bool IsRefreshing => refreshing;

    // Whether this row's total counts days the manager never marked at all.
    // The tick is shown only when something is actually unmarked, so a person
    // who's fully marked shows no tick at all.
    private bool includeNotMarked = true;
    public bool IncludeNotMarkedDays
    {
        get => includeNotMarked;
        set
        {
            // Distinct guard: a same-value set would otherwise re-read the row.
            if (value == includeNotMarked) return;
            // The new value is stored before the event is raised and before the re-read, so both
            // the screen and tickChanged read the new scope.
            includeNotMarked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IncludeNotMarkedDays)));
            // The row is about to re-read at its new scope — hold Pay until the
            // new figures are in, so a quick Pay can never settle the old amount
            // against a total the staff can no longer see.
            if (tickChanged is not null)
            {
                // Set before the re-read starts, so the screen disables Pay before any new figures
                // could arrive.
                SetRefreshing(true);
                // Fire and forget: the setter cannot await, so the re-read runs on its own. Only
                // Reset or another SetRefreshing call clears the flag, so IsRefreshing stays true
                // until one of them runs.
                _ = tickChanged(this);
            }
        }
    }

    // Mutable like TakenText: the screen re-reads each row after Pay everyone
    // runs, so what's shown becomes the truth and a second Pay everyone can't
    // settle the same times again — the whole point of re-reading.
    public void Reset(string earned, string taken, string payNow)
    {
        earnedText = earned;
        takenText = taken;
        payNowText = payNow;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EarnedText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TakenText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PayNowText)));
        // Clearing the flag last means Pay is enabled again only after all three new figures have
        // been raised.
        SetRefreshing(false);
    }

    /// <summary>Sets the refreshing flag and signals the screen so it
    /// re-evaluates whether Pay and Refresh are clickable.</summary>
    public void SetRefreshing(bool value)
    {
        refreshing = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRefreshing)));
        // Raised on every call, even when the flag already had that value, so the screen re-checks
        // Pay and Refresh each time.
        changed();
    }

    public IReadOnlyList<AccountChoice> Accounts { get; }
    public string AccountName { get; }
    public string PayingName { get; }

    private string payNowText;
    /// <summary>Bound two-way to the pay box; blank means "pay everything owed".
    /// Notifies so the screen can enable Pay once any row is ready.</summary>
    public string PayNowText
    {
        get => payNowText;
        set
        {
            // A null from the binding is stored as empty, which keeps the blank "pay everything
            // owed" meaning and means readers never see null.
            payNowText = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PayNowText)));
            // Called after the property notice so the screen re-checks Pay against the new text.
            changed();
        }
    }

    private AccountChoice account;
    public AccountChoice SelectedAccount
    {
        get => account;
        set
        {
            // Equals on the value skips a re-pick of the same account, so the screen isn't told of
            // a change that didn't happen.
            if (Equals(value, account)) return;
            account = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedAccount)));
            changed();
        }
    }
}

/// <summary>A row the batch left out, with why and the one tap that settles it.</summary>
[EditionFeature(Feature.PaymentTracker)]
public sealed record PayEveryoneSkippedViewModel(
    Guid StaffUid,
    string Name,
    string SkippedText,
    string Reason,
    bool CanFix,
    string FixText);

/// <summary>One row per account, in the account's own symbol: the shared
/// change-figures block plus a signed OUT headline on its right.
/// Figures null = there is no held balance this flow can figure a change from —
/// the account opens later, or isn't chosen yet — so only the headline shows,
/// flagged "over" when the outflow outruns the balance.</summary>
[EditionFeature(Feature.PaymentTracker)]
public sealed record PayOutflowViewModel(
    string AccountName,
    string Caption,
    BalanceChangeFigures? Figures,
    string OutflowText,
    string Over)
{
    /// <summary>
    /// HasFigures and HasOnlyText are always opposite, so exactly one of the two layouts shows.
    /// </summary>
    public bool HasFigures => Figures is not null;
    public bool HasOnlyText => Figures is null;
    /// <summary>
    /// Any non-empty Over text marks the row as over, and an empty one never does.
    /// </summary>
    public bool IsOver => Over.Length > 0;
}

/// <summary>One line per pay in the batch — who, and how it went.</summary>
[EditionFeature(Feature.PaymentTracker)]
public sealed record PayResultLineViewModel(string Name, string Text, bool Failed)
{
    /// <summary>
    /// Kept as the inverse of Failed, so bindings can show success without a converter.
    /// </summary>
    public bool Made => !Failed;
}
