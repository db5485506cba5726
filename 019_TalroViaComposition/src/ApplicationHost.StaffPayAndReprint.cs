/*
 * Adapts application services for the staff pay page, for receipt reprints from sale history and
 * for product lookup. A nested source class reads the host's accounts, expense categories and
 * expenses on each call, so its results follow the host's current branch and base currency. Both
 * reprint methods turn a reprint service result into one outcome type with the same order of
 * checks: a missing printer first, then refusal, approval needed, and a sent result only when the
 * job was enqueued. Any other result is reported as Failed.
 */
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Help;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Backup;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.TradeIn;
using FluentIcons.Common;
using Symbol = FluentIcons.Common.Symbol;

namespace TalroVia.Composition;

/// <summary>Composition root instance.</summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Keeps only a reference to the host and reads its services at call time, so it holds no
    /// cached account or expense data between calls.
    /// </summary>
    private sealed class StaffPayPageSources : IStaffPayPageSources
    {
        private readonly ApplicationHost _host;
        /// <summary>
        /// DoubleCount looks up the expense category by this code, and if no category has it,
        /// DoubleCount returns null rather than a zero count.
        /// </summary>
        private const string SalariesCategoryCode = "salaries";

        public StaffPayPageSources(ApplicationHost host) => _host = host;

        /// <summary>
        /// Leaves out credit card and inactive accounts, puts cash accounts first and orders the
        /// rest by name, ignoring case in the current culture. A bank name is shown only when it is
        /// non-empty and differs from the account name ignoring case, so an account "Main" at bank
        /// "MAIN" shows no bank name. The balance is fetched separately for each listed account.
        /// </summary>
        public IReadOnlyList<PayAccountOption> Accounts() =>
            _host.Accounts.ListOf(_host.BranchUid, false)
                .Where(account => account.Kind != AccountKind.CreditCard && account.IsActive)
                .OrderBy(account => account.Kind == AccountKind.Cash ? 0 : 1)
                .ThenBy(account => account.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(account => new PayAccountOption(
                    account.Uid,
                    account.Name,
                    account.BankName.Length > 0 && !string.Equals(account.BankName, account.Name, StringComparison.OrdinalIgnoreCase) ? account.BankName : string.Empty,
                    KindOf(account.Kind),
                    _host.Accounts.BalanceOf(account)))
                .ToArray();

        /// <summary>
        /// Finds salary expenses already recorded this month, as ExpenseQuery.Between bounds them,
        /// from the first of the given day's month up to that day. Passing the 17th of a month
        /// queries from the 1st of that same month. Only the first item of the returned page is
        /// read, and voided expenses are left out. With no matching expenses the result is null.
        /// Otherwise it returns the count, the summed amount, and the document number, note and
        /// business day of the first match in read order.
        /// </summary>
        public PayDoubleCount? DoubleCount(DateOnly day)
        {
            var category = _host.ExpenseCategories.FindByCode(SalariesCategoryCode);
            if (category is null)
            {
                return null;
            }

            var monthStart = new DateOnly(day.Year, day.Month, 1);
            var page = _host.Expenses.Read(ExpenseQuery.Between(monthStart, day));
            var same = page.Item1.Where(expense => expense.CategoryUid == category.Uid && !expense.IsVoided).ToArray();
            if (same.Length == 0)
            {
                return null;
            }

            // The sum starts at zero in the host's base currency and adds each expense amount with
            // the Money + operator.
            var total = Money.Zero(_host.BaseCurrency);
            foreach (var expense in same)
            {
                total += expense.Amount;
            }

            var first = same[0];
            return new PayDoubleCount(same.Length, total, first.DocumentNumber, first.Note, first.BusinessDay);
        }

        /// <summary>
        /// Any kind without its own arm, including values added to AccountKind later, maps to the
        /// Other icon.
        /// </summary>
        private static AccountKindIcon KindOf(AccountKind kind) => kind switch
        {
            AccountKind.Cash => AccountKindIcon.Cash,
            AccountKind.Bank => AccountKindIcon.Bank,
            AccountKind.Wallet => AccountKindIcon.Wallet,
            AccountKind.CreditCard => AccountKindIcon.Card,
            _ => AccountKindIcon.Other,
        };
    }

    /// <summary>
    /// Loads the return details for the sale and builds a history receipt from them with
    /// HistoryReturnReceipt. It then reprints that receipt as a document. Awaits resume on the
    /// captured context, so the result comes back on the caller's context.
    /// </summary>
    public async Task<SaleReprintOutcome> ReprintHistorySaleAsync(TalroVia.Application.Security.UserActor actor, Guid uid, CancellationToken token)
    {
        var detail = await ReturnDetails.InvokeAsync(actor, uid, token).ConfigureAwait(true);
        // A null result is treated like a refusal, so an executed lookup that found nothing still
        // reports Refused.
        if (detail.Verdict is not GuardVerdict.Executed || detail.Result is null)
        {
            return new SaleReprintOutcome(SaleReprintKind.Refused, 0, "");
        }

        var handoff = await Reprinting.ReprintDocumentAsync(actor, HistoryReturnReceipt(detail.Result), token).ConfigureAwait(true);
        // A missing printer is checked before the verdict and wins over it, so the caller sees
        // NoPrinter even when the verdict would be a refusal.
        if (handoff.NoPrinter)
        {
            return new SaleReprintOutcome(SaleReprintKind.NoPrinter, 0, "");
        }
        // The queued outcome counts only when the job was actually enqueued; a Reprinted verdict
        // without it reports Failed, and only this case carries the copy number and target name.
        return handoff.Verdict switch
        {
            ReprintVerdict.PermissionDenied => new SaleReprintOutcome(SaleReprintKind.Refused, 0, ""),
            ReprintVerdict.ExcessAuthorisationRequired => new SaleReprintOutcome(SaleReprintKind.NeedsApproval, 0, ""),
            ReprintVerdict.Reprinted when handoff.Enqueued => new SaleReprintOutcome(SaleReprintKind.Sent, handoff.CopyNumber, handoff.TargetName),
            _ => new SaleReprintOutcome(SaleReprintKind.Failed, 0, ""),
        };
    }

    /// <summary>
    /// Reprints by sale id. A null result from the reprint service is reported as Failed. Otherwise
    /// the same mapping applies as for history reprints: NoPrinter first, then refusal or approval
    /// needed, and Sent only when the job was enqueued.
    /// </summary>
    public async Task<SaleReprintOutcome> ReprintSaleAsync(TalroVia.Application.Security.UserActor actor, Guid saleUid, CancellationToken token)
    {
        var result = await Reprinting.ReprintSaleAsync(actor, saleUid, token: token);
        if (result is null)
        {
            return new SaleReprintOutcome(SaleReprintKind.Failed, 0, "");
        }

        if (result.Value.NoPrinter)
        {
            return new SaleReprintOutcome(SaleReprintKind.NoPrinter, 0, "");
        }
        return result.Value.Verdict switch
        {
            ReprintVerdict.PermissionDenied => new SaleReprintOutcome(SaleReprintKind.Refused, 0, ""),
            ReprintVerdict.ExcessAuthorisationRequired => new SaleReprintOutcome(SaleReprintKind.NeedsApproval, 0, ""),
            ReprintVerdict.Reprinted when result.Value.Enqueued => new SaleReprintOutcome(SaleReprintKind.Sent, result.Value.CopyNumber, result.Value.TargetName),
            _ => new SaleReprintOutcome(SaleReprintKind.Failed, 0, ""),
        };
    }

    /// <summary>
    /// Returns an empty list while Permissions has no user id or the term is blank, without calling
    /// the picker. Otherwise it searches every scope with archived products included and at most 20
    /// results. Each pick becomes a picker option of id, name and code.
    /// </summary>
    public async Task<IReadOnlyList<PickerOption>> FindProductOptionsAsync(string term, CancellationToken token)
    {
        if (Permissions.UserUid is null || string.IsNullOrWhiteSpace(term))
        {
            return Array.Empty<PickerOption>();
        }

        var outcome = await ProductPicking.SearchAsync(term, ProductPickScope.Any with { IncludeArchived = true, Limit = 20 }, token).ConfigureAwait(true);
        return outcome.Picks.Select(pick => new PickerOption(pick.Uid, pick.Name, pick.Code)).ToArray();
    }
}
