using System.Globalization;
using FluentIcons.Common;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.ViewModels;
using TalroVia.Domain.Payments;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Updates;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Backup;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;
using TalroVia.Application.Backup;
using TalroVia.Application.Sync;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>Runs the books check on demand and says its verdict: a clean book as a notice,
    ///   a wrong one by opening the books check panel, or as a summary notice when the panel
    ///   cannot be shown.</summary>
    private sealed partial class BooksCheckChipSource : IStatusChipSource
    {
        public async Task ActivateAsync(CancellationToken cancellationToken)
        {
            ILocaliser language = host.InterfaceLanguages;
            // The check runs off the UI thread. The continuation is captured so that the notice
            // and navigation calls below run back on the UI context.
            BooksIntegrityReport? report = await Task.Run(
                    () => host.booksCheck.Run(BooksCheckTrigger.OnDemand), cancellationToken)
                .ConfigureAwait(true);
            ValueFormatter formatter = host.FormatterNow();
            // A null report means the check produced no verdict, which is told apart from a clean
            // book or a wrong one.
            if (report is null)
            {
                shell.PostNotice(new(language.Text(BooksCheckStringKeys.ChipUncheckedTip), StatusAlertSeverity.Warning));
                return;
            }

            if (report.IsClean)
            {
                // A clean book names the ledger half only when the inventory half was not compared.
                string summary = language.Text(report.InventoryCompared ? BooksCheckStringKeys.Clean : BooksCheckStringKeys.CleanPartial,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["documents"] = formatter.Count(report.Examined.Documents),
                    });
                IReadOnlyList<string> notes = BooksCheckSentences.Notes(report, language, formatter, host.BaseCurrency);
                shell.PostNotice(new(notes.Count == 0 ? summary : summary + " " + string.Join(" ", notes), StatusAlertSeverity.Information));
                return;
            }

            // When the panel cannot be shown, the notice carries the summary instead.
            if (!shell.NavigateTo(NavigationDestination.MoneyStatements))
            {
                shell.PostNotice(new(
                        BooksCheckSentences.Summary(report, language, formatter, host.BaseCurrency),
                        StatusAlertSeverity.Warning));
            }
        }
    }

    /// <summary>Delegate-backed chip source: the reading and the activation are supplied by
    ///   the caller.</summary>
    private sealed class DelegateChipSource(
        string Key,
        bool CanActivate,
        Func<StatusChipReading> Reader,
        Func<CancellationToken, Task>? Activator) : IStatusChipSource
    {
        string IStatusChipSource.Key => Key;

        /// <summary>
        /// A source given no activator can never be activated, whatever flag it was built with.
        /// </summary>
        bool IStatusChipSource.CanActivate => CanActivate && Activator is not null;

        StatusChipReading IStatusChipSource.Read() => Reader();

        Task IStatusChipSource.ActivateAsync(CancellationToken cancellationToken)
            => Activator is null ? Task.CompletedTask : Activator(cancellationToken);
    }

    /// <summary>Answers the update report's checks from what this launch already knows.</summary>
    private sealed class LaunchUpdateReportChecks : IUpdateReportChecks
    {
        private readonly ApplicationHost host;

        public LaunchUpdateReportChecks(ApplicationHost host) => this.host = host;

        public UpdateCheckStatus Migrations()
        {
            // Migrations count as passed only when some verdict in the ApplyMigrations phase proceeded. A
            // launch with no such verdict reads as NotChecked.
            bool ran = host.Launch.Verdicts.Any(verdict =>
                verdict.Phase == LaunchPhase.ApplyMigrations
                    && verdict.Proceeded);
            return ran ? UpdateCheckStatus.Passed : UpdateCheckStatus.NotChecked;
        }

        public UpdateCheckStatus Books()
        {
            // A failed last run takes precedence over any earlier report, so a stale clean result
            // is not reported as Passed.
            if (host.booksCheck.LastFailure is not null)
            {
                return UpdateCheckStatus.NotChecked;
            }

            BooksIntegrityReport? latest = host.booksCheck.Latest;
            return latest is null
                ? UpdateCheckStatus.NotChecked
                : latest.IsClean ? UpdateCheckStatus.Passed : UpdateCheckStatus.Problem;
        }

        /// <summary>
        /// A blank path and a path whose file no longer exists both read as NotChecked. Only the
        /// file's presence is checked, not its contents.
        /// </summary>
        public UpdateCheckStatus Backup(string? backupPath)
            => string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath)
                ? UpdateCheckStatus.NotChecked
                : UpdateCheckStatus.Passed;

        public async Task<UpdateCheckStatus> DataFileAsync(CancellationToken cancellationToken)
        {
            DatastoreIntegrityResult result = await Task.Run(
                () => DatastoreIntegrityCheck.Check(host.Location.DatastorePath), cancellationToken)
                .ConfigureAwait(false);
            // A check that did not run reads as NotChecked rather than Problem, so an unreadable
            // datastore does not count as a failure here.
            return !result.Ran ? UpdateCheckStatus.NotChecked : result.Sound ? UpdateCheckStatus.Passed : UpdateCheckStatus.Problem;
        }
    }

    /// <summary>Wraps restore staging so that the pages are dropped once a restore has been
    ///   staged.</summary>
    [EditionFeature(Feature.RestoreMedia)]
    private sealed class PagesDroppedWhenStaged : IRestoreStaging
    {
        private readonly IRestoreStaging staging;
        private readonly Action dropPages;

        public PagesDroppedWhenStaged(IRestoreStaging staging, Action dropPages)
        {
            this.staging = staging;
            this.dropPages = dropPages;
        }

        public RestoreStagingVerdict Stage(string artifactPath, RestoreStagingTrace trace)
        {
            // Pages are dropped only after staging has returned Staged. Any other verdict leaves
            // them in place, and the verdict is passed through unchanged.
            RestoreStagingVerdict verdict = staging.Stage(artifactPath, trace);
            if (verdict == RestoreStagingVerdict.Staged)
            {
                dropPages();
            }

            return verdict;
        }
    }

    /// <summary>Surfaces a failed or overdue local backup on the status bar. A failure more
    ///   recent than the last verified backup wins; with no failure the age of the last verified
    ///   backup decides. Pressing the chip runs a manual backup through the guarded
    ///   operation.</summary>
    private sealed class BackupStatusChipSource(ApplicationHost host, ShellViewModel shell) : IStatusChipSource
    {
        /// <summary>Overdue past a day is worth saying; overdue past a week is worth a warning.</summary>
        private static readonly TimeSpan AmberAfter = TimeSpan.FromDays(1);
        private static readonly TimeSpan RedAfter = TimeSpan.FromDays(7);

        public string Key => "backup";

        public bool CanActivate => true;

        public bool HidesWhileActivating => true;

        public StatusChipReading Read()
        {
            ILocaliser language = host.InterfaceLanguages;
            DateTimeOffset now = host.clock.SystemUtc;

            BackupRecord? lastVerified = host.BackupHistory.LastVerified();
            // Only the single most recent record is examined. A failure that an even newer run has
            // followed never surfaces, however recent it is.
            IReadOnlyList<BackupRecord> recent = host.BackupHistory.Recent(1);
            BackupRecord? lastFailure = recent.Count > 0 ? recent[0] : null;
            // A failure only wins when it started after the last verified backup. Once a later
            // backup verifies, the chip returns to judging by age alone.
            if (lastFailure?.Outcome == BackupOutcome.Failed
                && (lastVerified is null || lastFailure.StartedAtUtc > lastVerified.StartedAtUtc))
            {
                return new(
                    Visible: true,
                    Glyph: Symbol.Warning,
                    Text: language.Text(StatusChipStringKeys.BackupFailed),
                    Tooltip: language.Text(StatusChipStringKeys.BackupFailedTip),
                    Tone: StatusChipTone.Problem);
            }

            TimeSpan overdueBy;
            if (lastVerified is null)
            {
                // No verified backup yet: judge by the age of the datastore file, so a station that has
                // never backed up reads as overdue rather than silently "current".
                TimeSpan age = now - new DateTimeOffset(File.GetCreationTimeUtc(host.DatastorePath), TimeSpan.Zero);
                // A datastore younger than a day stays hidden even though it has never been backed
                // up, so a brand-new station does not warn on its first day.
                if (age < AmberAfter)
                {
                    return StatusChipReading.Hidden;
                }

                return new(
                    Visible: true,
                    Glyph: Symbol.Save,
                    Text: language.Text(StatusChipStringKeys.BackupNever),
                    Tooltip: language.Text(StatusChipStringKeys.BackupNeverTip),
                    Tone: age >= RedAfter ? StatusChipTone.Problem : StatusChipTone.Warning);
            }

            // StartedAtUtc is read as Unix seconds here; the failure check above compares the raw
            // values, so both records must keep the same unit.
            overdueBy = now - DateTimeOffset.FromUnixTimeSeconds(lastVerified.StartedAtUtc);
            if (overdueBy < AmberAfter)
            {
                return StatusChipReading.Hidden;
            }

            // The day count never shows below one, and it is floored rather than rounded. For
            // example, 1.9 days overdue reads as 1 day, and 8.2 days reads as 8 days.
            int days = (int)Math.Max(1, Math.Floor(overdueBy.TotalDays));
            return new(
                Visible: true,
                Glyph: Symbol.Save,
                Text: language.Text(StatusChipStringKeys.BackupOverdue),
                Tooltip: language.Text(StatusChipStringKeys.BackupOverdueTip,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["days"] = days.ToString(CultureInfo.CurrentCulture),
                    }),
                Tone: overdueBy >= RedAfter ? StatusChipTone.Problem : StatusChipTone.Warning);
        }

        public async Task ActivateAsync(CancellationToken cancellationToken)
        {
            ILocaliser language = host.InterfaceLanguages;
            // With nobody signed in, the backup is not attempted and the operator is sent to sign
            // in (the lock screen).
            if (host.Permissions.UserUid is null)
            {
                shell.RequestLock();
                return;
            }

            shell.PostNotice(new(language.Text(StatusChipStringKeys.BackupStarted), StatusAlertSeverity.Information));
            GuardedOutcome<BackupRecord> outcome = await host.TakeBackup.InvokeAsync(
                host.Permissions.BeginActionAs(), new BackupRequest(BackupTrigger.Manual),
                cancellationToken).ConfigureAwait(true);
            // LicenceLocked is checked before the general refusal so that it gets the back-office
            // lock message instead of the plain "not permitted" one.
            if (outcome.Verdict == GuardVerdict.LicenceLocked)
            {
                shell.PostNotice(new(language.Text(AccessStringKeys.LockedBackOffice), StatusAlertSeverity.Danger));
                return;
            }

            if (outcome.Verdict != GuardVerdict.Executed)
            {
                shell.PostNotice(new(language.Text(SettingsStringKeys.BackupNotPermitted), StatusAlertSeverity.Danger));
                return;
            }

            // A null result, or any outcome other than the two named ones, falls through to the
            // error notice.
            StatusAlert notice = outcome.Result?.Outcome switch
            {
                BackupOutcome.Verified => new(language.Text(StatusChipStringKeys.BackupDone), StatusAlertSeverity.Information),
                BackupOutcome.Unchecked => new(language.Text(StatusChipStringKeys.BackupUnchecked), StatusAlertSeverity.Warning),
                _ => new(language.Text(StatusChipStringKeys.BackupError), StatusAlertSeverity.Danger),
            };
            shell.PostNotice(notice);
        }
    }

    /// <summary>What the customer display's menu depends on: the business identity and the
    ///   business type. A changed profile means the menu is repainted.</summary>
    private sealed record CustomerDisplayProfile(BusinessProfile Identity, BusinessType Type);

    /// <summary>The sale page's "mark as owed" sources: the payment methods a debt may be
    ///   received through, the accounts it may be paid from, and an account's balance (zero
    ///   for an unknown account).</summary>
    private sealed class OwedPageSources : IOwedPageSources
    {
        private readonly ApplicationHost host;

        public OwedPageSources(ApplicationHost host) { this.host = host; }

        public IReadOnlyList<OwedReceiveWay> ReceiveWays()
        {
            // Only live, selectable methods whose behaviour is immediate or deferred settlement
            // are offered, in their display order.
            return [.. host.PaymentMethods.List()
                .Where(method => method is { IsArchived: false, IsSelectable: true }
                    && method.BehaviourClass is PaymentBehaviourClass.ImmediateFinancialEffect
                        or PaymentBehaviourClass.DeferredSettlement)
                .OrderBy(method => method.DisplayOrder)
                .Select(method =>
                {
                    // A method with no account, or whose account cannot be found, falls back to an
                    // icon chosen by its behaviour and an empty account name.
                    FinancialAccount? account = method.AccountUid is { } accountUid ? host.Accounts.Find(accountUid) : null;
                    return new OwedReceiveWay(method.Uid, host.PaymentMethodNaming.NameOf(method), method.AccountCode,
                        account?.Uid, account?.Name ?? string.Empty, account is null ? KindOf(method.BehaviourClass) : KindOf(account.Kind));
                })];
        }

        public IReadOnlyList<OwedPayAccount> PayAccounts()
        {
            // Inactive accounts are excluded. Cash accounts come first, and the rest
            // follow by name using the current culture, ignoring case.
            return [.. host.Accounts.ListOf(host.BranchUid, false)
                .Where(account => account.IsActive)
                .OrderBy(account => account.Kind == AccountKind.Cash ? 0 : 1).ThenBy(account => account.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(account => new OwedPayAccount(
                    account.Uid, account.Name, account.BankName.Length > 0 && !string.Equals(account.BankName, account.Name, StringComparison.OrdinalIgnoreCase) ? account.BankName : string.Empty,
                    KindOf(account.Kind), IsCash: account.Kind == AccountKind.Cash))];
        }

        public Money BalanceOf(Guid accountUid)
        {
            FinancialAccount? account = host.Accounts.Find(accountUid);
            // An unknown account reads as zero in the base currency rather than failing; the till's account
            // with its drawer open holds what a payment from it finds there, the drawer's cash.
            return account is null ? Money.Zero(host.BaseCurrency) : host.supplierPaymentService.HeldBy(accountUid, account.Kind == AccountKind.Cash) ?? Money.Zero(host.BaseCurrency);
        }

        /// <summary>The glyph an account kind reads as.</summary>
        private static AccountKindIcon KindOf(AccountKind kind) => kind switch
        {
            AccountKind.Cash => AccountKindIcon.Cash,
            AccountKind.Bank => AccountKindIcon.Bank,
            AccountKind.Card or AccountKind.CreditCard or AccountKind.CardTerminal => AccountKindIcon.Card,
            AccountKind.Wallet or AccountKind.MobileWallet => AccountKindIcon.Wallet,
            _ => AccountKindIcon.Other,
        };

        /// <summary>A payment method's glyph when there is no ledger account behind it: an
        ///   immediate payment reads as cash, every other method as bank.</summary>
        private static AccountKindIcon KindOf(PaymentBehaviourClass behaviour)
            => behaviour == PaymentBehaviourClass.ImmediateFinancialEffect ? AccountKindIcon.Cash : AccountKindIcon.Bank;
    }

    private readonly record struct DevLotsPass(int BatchesCreated, int LinesStocked, string Skipped, string Failure)
    {
        internal static DevLotsPass None => new(0, 0, string.Empty, string.Empty);

        /// <summary>
        /// A pass counts as having written something if it created any batch or stocked any line.
        /// </summary>
        internal bool Wrote => BatchesCreated > 0 || LinesStocked > 0;
    }

    private sealed partial class PeerDocuments : IDocumentFetch
    {
        private BranchChannel channel;
        private NetworkEndpoint endpoint;
        private Guid peerUid;
        private Func<Guid, bool> isCurrent;
    }
}
