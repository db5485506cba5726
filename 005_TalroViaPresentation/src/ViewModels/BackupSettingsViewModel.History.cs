namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Backup;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

/// <summary>The history clean-up tab of Backup &amp; restore: pick a day, count what lies before it, then
/// delete with a typed word and a password. The operations decide; the page shows their plan.</summary>
public sealed partial class BackupSettingsViewModel
{
    public string PurgeCardTitle { get; private set; } = string.Empty;

    public string PurgeIntro { get; private set; } = string.Empty;

    public string KeepFromLabel { get; private set; } = string.Empty;

    public string KeepFromHint { get; private set; } = string.Empty;

    public string PurgeCalendarLabel { get; private set; } = string.Empty;

    public string CountLabel { get; private set; } = string.Empty;

    public string CountingLabel { get; private set; } = string.Empty;

    public string DeleteLabel { get; private set; } = string.Empty;

    public string CountHeadingText { get; private set; } = string.Empty;

    public string KeptNote { get; private set; } = string.Empty;

    public string NothingLead { get; private set; } = string.Empty;

    public string NothingText { get; private set; } = string.Empty;

    public string PurgeBackupLead { get; private set; } = string.Empty;

    public string PurgeBackupText { get; private set; } = string.Empty;

    public string PurgeOthersLead { get; private set; } = string.Empty;

    public string PurgeOthersText { get; private set; } = string.Empty;

    public string PurgeTillLead { get; private set; } = string.Empty;

    public string PurgeTillText { get; private set; } = string.Empty;

    public string PurgePasswordLabel { get; private set; } = string.Empty;

    public IInputRule PurgePasswordRule { get; } = InputRules.Password(CredentialPolicy.Default, false);

    public string ShowPasswordLabel { get; private set; } = string.Empty;

    public string HidePasswordLabel { get; private set; } = string.Empty;

    public string CapsLockText { get; private set; } = string.Empty;

    public string PurgeProgressLabel { get; private set; } = string.Empty;

    public string PurgeProgressDetail { get; private set; } = string.Empty;

    public string PurgeDoneHeadline { get; private set; } = string.Empty;

    public string PurgeDoneMessage { get; private set; } = string.Empty;

    public IReadOnlyList<ResultTile> PurgeDoneTiles { get; private set; } = [];

    public string PurgeDoneButton { get; private set; } = string.Empty;

    /// <summary>The rule of the day picker: no later than today when a clock is known.</summary>
    public IInputRule PurgeDateRule { get; private set; }

    /// <summary>The chosen day; history before it is counted and deleted. A change drops the standing count.</summary>
    public DateOnly? PurgeKeepFrom
    {
        get => this.keepFrom;
        set
        {
            // Picking the same day keeps the standing count.
            if (this.keepFrom == value)
            {
                return;
            }

            this.keepFrom = value;
            // A count belongs to the day it was taken for, so a new day needs a new count before
            // Delete.
            this.counted = null;
            this.countedFor = null;
            this.selectedTotal = 0;
            this.countRows = [];
            this.purgeNoticeKey = null;
            this.ResolvePurgeCounts();
            this.NotifyPurgeState();
        }
    }

    public bool IsCounting => this.counting;

    public bool IsPurging => this.purging;

    /// <summary>
    /// A take, count or delete in flight blocks counting; the count's own guards follow in
    /// CountAsync.
    /// </summary>
    public bool CanCount => this.offersPurge && this.keepFrom.HasValue && !this.counting && !this.purging && !this.running;

    /// <summary>Why Delete cannot run yet; empty while it can or while something is running.</summary>
    public string DeleteReason
        => this.Idle && this.DeleteReasonKey() is { } key ? this.Localiser.Text(key) : string.Empty;

    public bool CanDelete => this.offersPurge && this.Idle && !this.DeleteReasonKey().HasValue;

    private bool Idle => !this.purging && !this.counting && !this.running;

    public string PurgeNotice => this.purgeNoticeKey is { } key ? this.Localiser.Text(key) : string.Empty;

    /// <summary>True when the count for the chosen day found something to delete.</summary>
    public bool HasCounts => this.counted.HasValue && this.countedFor == this.keepFrom && this.selectedTotal > 0;

    public IReadOnlyList<PurgeCountRow> PurgeCountRows => this.countRows;

    /// <summary>True when the count for the chosen day found nothing to delete.</summary>
    public bool HasNothing => this.counted.HasValue && this.countedFor == this.keepFrom && this.selectedTotal == 0;

    public bool ShowPurgeBackupBlock => this.StandingCount is { } count && !count.HasRecentVerifiedBackup;

    public bool ShowPurgeOthersBlock => this.StandingCount is { } count && count.OtherComputersRegistered;

    public bool ShowPurgeTillBlock => this.StandingCount is { } count && count.TillIsOpen;

    public bool HasPurgeResult => this.purgeDone is not null;

    public bool ShowPasswordField => this.confirmIsPurge && !this.purging;

    public bool IsPurgeConfirm => this.confirmIsPurge;

    public bool ShowConfirmItems => !this.purging;

    public string PurgeDialogMessage => this.dialogMessageKey is { } key ? this.Localiser.Text(key) : string.Empty;

    public string ConfirmPassword
    {
        get => this.confirmPassword;
        set => this.SetConfirmPassword(value);
    }

    /// <summary>The count, when it was taken for the day now chosen.</summary>
    private HistoryPurgePreview? StandingCount
        => this.counted is { } shown && this.countedFor == this.keepFrom ? shown : null;

    /// <summary>True when the standing count names a block: no recent verified backup, other computers, or an open till.</summary>
    private bool Blocked
        => this.StandingCount is { } count
           && (!count.HasRecentVerifiedBackup || count.OtherComputersRegistered || count.TillIsOpen);

    /// <summary>
    /// The first unmet condition names the reason, in the order the operator works through them:
    /// day, count, blocks, something to delete.
    /// </summary>
    private ResourceKey? DeleteReasonKey()
    {
        if (!this.keepFrom.HasValue)
        {
            return SetupBackupPurgeStringKeys.NeedsDay;
        }

        if (!this.StandingCount.HasValue)
        {
            return SetupBackupPurgeStringKeys.NeedsCount;
        }

        if (this.Blocked)
        {
            return SetupBackupPurgeStringKeys.NeedsFix;
        }

        if (this.selectedTotal != 0)
        {
            return null;
        }

        return SetupBackupPurgeStringKeys.NeedsSomething;
    }

    /// <summary>Which group a recorded transaction kind is counted under; an unmatched kind counts under
    /// <see cref="HistoryKindGroup.Other"/>.</summary>
    public static HistoryKindGroup GroupOf(string kind)
    {
        // Matching is by substring, ignoring case, so the order of the checks below decides kinds
        // that match more than one group.
        bool Has(string part) => kind.Contains(part, StringComparison.OrdinalIgnoreCase);
        // Checked after the local function is declared but before any use.
        ArgumentNullException.ThrowIfNull(kind);

        // Supplier trade counts apart from customer trade.
        if (Has("purchase") || Has("supplier") || Has("goods_receipt") || Has("bill"))
        {
            return HistoryKindGroup.Purchases;
        }

        // Stock movements are checked before the money kinds.
        if (kind.StartsWith("stock", StringComparison.OrdinalIgnoreCase) || Has("batch") || Has("cost_fold") || Has("inventory"))
        {
            return HistoryKindGroup.Stock;
        }

        if (Has("return") || Has("exchange"))
        {
            return HistoryKindGroup.Returns;
        }

        if (Has("expense"))
        {
            return HistoryKindGroup.Expenses;
        }

        // "sale" must start the kind, so "presale_cash" falls through to money.
        if (kind.StartsWith("sale", StringComparison.OrdinalIgnoreCase) || Has("invoice") || Has("khata"))
        {
            return HistoryKindGroup.Sales;
        }

        if (Has("cash") || Has("register") || Has("session") || Has("account") || Has("card") || Has("payment")
            || Has("ledger") || Has("transfer"))
        {
            return HistoryKindGroup.Money;
        }

        return HistoryKindGroup.Other;
    }

    /// <summary>Sums the latest count into the grouped rows the operator sees (no store read) and words the
    /// heading and the nothing-to-delete line for the counted day.</summary>
    private void ResolvePurgeCounts()
    {
        // One slot per group, indexed by the enum's integer value; assumes the groups are numbered
        // 0, 1, 2… in order.
        long[] selected = new long[Enum.GetValues<HistoryKindGroup>().Length];
        long total = 0;
        if (this.counted is { } shown)
        {
            foreach (KeyValuePair<string, long> count in shown.Counts)
            {
                // Only "selected." entries count, and only positive ones; other keys in the count
                // are ignored here.
                if (!count.Key.StartsWith("selected.", StringComparison.Ordinal) || count.Value <= 0)
                {
                    continue;
                }

                // The kind is the key with "selected." cut off; "selected.sale_line" counts under
                // Sales.
                selected[(int)GroupOf(count.Key["selected.".Length..])] += count.Value;
                total += count.Value;
            }
        }

        this.selectedTotal = total;
        // Only groups with something to delete get a row.
        this.countRows = [.. Enum.GetValues<HistoryKindGroup>()
            .Where(group => selected[(int)group] > 0)
            .Select(group => new PurgeCountRow(this.Localiser.Text(GroupLabel(group)),
                                               this.formatter.Count(selected[(int)group])))];
        this.CountHeadingText = this.countedFor is { } day
            ? this.Localiser.Text(SetupBackupPurgeStringKeys.CountHeading, this.DayArgument(day))
            : string.Empty;
        this.NothingText = this.countedFor is { } forDay
            ? this.Localiser.Text(SetupBackupPurgeStringKeys.NothingText, this.DayArgument(forDay))
            : string.Empty;
    }

    /// <summary>The label of each group's count row.</summary>
    private static ResourceKey GroupLabel(HistoryKindGroup group) => group switch
    {
        HistoryKindGroup.Sales => SetupBackupPurgeStringKeys.CountSales,
        HistoryKindGroup.Returns => SetupBackupPurgeStringKeys.CountReturns,
        HistoryKindGroup.Purchases => SetupBackupPurgeStringKeys.CountPurchases,
        HistoryKindGroup.Expenses => SetupBackupPurgeStringKeys.CountExpenses,
        HistoryKindGroup.Money => SetupBackupPurgeStringKeys.CountMoney,
        HistoryKindGroup.Stock => SetupBackupPurgeStringKeys.CountStock,
        _ => SetupBackupPurgeStringKeys.CountOther,
    };

    private Dictionary<string, string> DayArgument(DateOnly day)
        => new(StringComparer.Ordinal) { ["day"] = this.formatter.BusinessDate(day) };

    /// <summary>
    /// The clean-up result card: the kept-from day, the rows deleted and the opening rows written.
    /// </summary>
    private sealed record PurgeDone(DateOnly Day, long Deleted, long Opening);
}
