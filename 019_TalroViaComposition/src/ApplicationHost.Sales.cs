using Avalonia.Threading;

namespace TalroVia.Composition;

using System.Collections.Generic;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Network;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Training;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Access.Recovery;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

public sealed partial class ApplicationHost : IDisposable
{
    private async Task RemoveSelectedLineAsync(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        CartLineInput? selected = SelectedLine(cart);
        if (selected is null)
        {
            return;
        }

        // The position is read before removal; afterwards the line is gone and its index cannot be
        // recovered, and undo needs it to reinsert the line in place.
        int position = cart.IndexOf(selected.Id);
        GuardedOutcome<CartOperationResult> outcome = await editors.Removal.InvokeAsync(
            Permissions.BeginActionAs(), new CartLineRemoval(selected.Id));
        // A denied or unconfirmed permission check leaves the cart untouched and records nothing.
        if (outcome.Verdict is not GuardVerdict.Executed)
        {
            return;
        }

        if (outcome.Result.Outcome is CartOperationOutcome.LineRemoved)
        {
            // Only a removal that went through is undoable; a removal can also drop the bill
            // discount, which the cashier is told about.
            screen.RecordUndoable(new RemoveLineUndoEntry(cart, selected, position));
            SayBillDiscountDroppedIfAny(screen, outcome.Result);
            // The removed row held the keyboard; the entry takes it back so Ctrl+Z and the other keys still reach the counter.
            screen.RequestEntryFocus();
        }
        else
        {
            // A bill discount can block a line edit outright; the cashier is told why nothing
            // changed.
            if (outcome.Result.BillDiscountBlockedTheEdit)
            {
                screen.SayBillDiscountBlocksChange();
            }
        }
    }

    private static void SayBillDiscountDroppedIfAny(SalesViewModel screen, CartOperationResult result)
    {
        if (result.BillDiscountDropped is { } dropped)
        {
            screen.SayBillDiscountDropped(dropped.Amount);
        }
    }

    /// <summary>
    ///     Wires the counter's inactivity feed: hands the screen the host's monotonic clock,
    ///     then evaluates <see cref="SalesViewModel.EvaluateAutoLock(long, bool)"/> on a
    ///     periodic tick on the dispatcher. A previous wiring's tick is stopped first, so
    ///     ticks do not stack one per shop opened.
    /// </summary>
    private void StartInactivityWatch(SalesViewModel screen)
    {
        screen.WatchForInactivity(() => Clock.Monotonic);
        inactivityWatch?.DisposeAsync().AsTask();
        inactivityWatch = Scheduler.SchedulePeriodic(
            InactivityTick,
            _ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Five minutes, the idle lock's default; zero would turn the lock off. Only the
                    // counter notes activity, so time spent on another page counts as activity.
                    if (shell is { IsSalesActive: false }) screen.NoteActivity();
                    if (screen.EvaluateAutoLock(5L, Lock.IsLocked) == InactivityVerdict.Lock)
                    {
                        LockTerminalAsync();
                    }
                });
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// Locks the terminal — the welcome <see cref="SignInViewModel"/> shown as a lock over the
    /// shop, which stays mounted behind it.
    /// </summary>
    public async Task LockTerminalAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Permissions.UserUid is not { } signedIn || Lock.IsLocked)
        {
            return; // already locked or nobody signed in — nothing to lock
        }

        // Standing approval grants do not survive a lock.
        approvalGrants.DropAll();
        // The lock screen is shown before the lock is recorded, so the shop is covered even while
        // the lock is being written.
        ComposeShell().ShowLock(ComposeLockScreen(signedIn));
        await Lock.LockAsync(signedIn);
    }

    private SignInViewModel ComposeLockScreen(Guid lockingUser)
    {
        // Signing back in as the person who locked needs no handover; anyone else first has the
        // outgoing basket held, and a refused hold declines their sign-in.
        SignInViewModel locker = NewSignInScreen(lockingUser, (incoming, _) => incoming == lockingUser ? Task.FromResult(true) : HoldOutgoingBasketAsync(),
            administrator => ForgotPasswordAtLockAsync(administrator), null, out string terminalName, out string registerName);
        locker.SignedIn += (_, signedIn) => SignedInAtLock(signedIn, terminalName, registerName);
        return locker;
    }

    private void SignedInAtLock(SignedInEventArgs signedIn, string terminalName, string registerName)
    {
        ShellViewModel shell = ComposeShell();
        // Only the user who locked may unlock; the unlock audit runs on without awaiting, and its
        // fault is observed below rather than dropped.
        if (signedIn.UserUid == Lock.LockedByUid)
        {
            Task<UnlockVerdict> unlocked = Lock.UnlockAsync(signedIn.UserUid);
            shell.HideLock();
            // The till behind the lock is redrawn, and like after any surface over it closes it takes the keyboard
            // back to its entry, so the next scan or key after the unlock reaches it.
            salesScreen?.RefreshFromCart();
            JudgeLicenceAtSignIn();
            if (showScreen is { } showPage)
            {
                bool refused = false;
                // The flag starts false for each unlock, so a lockout decided now is judged afresh
                // and not carried over from an earlier sign-in.
                RefuseSessionWhenLockedOut(showPage, ref refused);
            }

            ObserveLockAudit(unlocked);
        }
        else
        {
            // Someone else signed in at the lock: the session switches to them.
            ClearPages();
            // The lock is released for a switch rather than unlocked, so no unlock is recorded for
            // the locking user when someone else takes over.
            Lock.ReleaseForSwitch();
            shell.HideLock();
            if (showScreen is { } fresh)
            {
                ApplySignedInSession(signedIn.UserUid, signedIn.NeedsPin, terminalName, registerName, fresh);
            }
        }
    }

    /// <summary>
    /// The handover part every leaving session takes first: whatever the outgoing person built
    /// is held. Declines only when that hold is refused — the basket then stays as it was.
    /// </summary>
    private async Task<bool> HoldOutgoingBasketAsync()
    {
        // With no counter screen, no cart, or an empty cart there is nothing to hold, so the
        // handover goes ahead.
        if (salesScreen is not { } screen || salesCart is not { } cart || cart.IsEmpty)
        {
            return true;
        }

        // The hold can leave lines behind when it is refused; only an emptied cart proves the
        // basket was set aside.
        await ParkCartAsync(cart, screen, string.Empty, systemInitiated: true);
        if (cart.IsEmpty)
        {
            // An emptied cart must not keep a half-taken payment open for the next person.
            screen.AbandonPaymentForHandOver();
        }

        return cart.IsEmpty;
    }

    private async Task ForgotPasswordAtLockAsync(Guid administratorUid)
    {
        if (!await EndSessionAsync())
        {
            // The cashier kept their sale — the lock screen refuses the hand-over.
            ComposeShell().LockScreen?.RefuseHandOver();
            return;
        }

        if (showScreen is not { } show)
        {
            return;
        }

        OpenPasswordRecovery(show, administratorUid, PasswordRecoveryNotice.TerminalWidePassword);
    }

    /// <summary>
    /// Ends the signed-in person's own session and lands on the sign-in welcome screen.
    /// Declines — returning <c>false</c> — when the open basket could not be held.
    /// </summary>
    public async Task<bool> SignOutAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Permissions.UserUid is not { } signedIn)
        {
            return false; // nobody signed in — the action is only lit with someone to sign out
        }

        if (!await EndSessionAsync())
        {
            Notifier.Danger(InterfaceLanguages.Text(SessionStringKeys.SignOutRefusedHold));
            return false; // finish or cancel the in-flight sale first
        }

        if (showScreen is { } showPage)
        {
            showPage(ComposeSignInOrLockedOut(showPage, preselect: null));
        }

        return true;
    }

    /// <summary>Holds the outgoing basket, then signs the session out and clears the shell; <c>false</c> when the hold was refused.</summary>
    private async Task<bool> EndSessionAsync()
    {
        // Nothing is torn down until the basket is safely held, so a refused hold leaves the
        // session and its sale exactly as they were.
        if (!await HoldOutgoingBasketAsync())
        {
            return false;
        }

        ClearPages();
        await Authentication.SignOutAsync();
        Permissions.SignOut();
        interfaceLanguage.SignOut();
        approvalGrants.DropAll();
        ClearPages();
        UpdateFlow.RefreshPermissions();
        StopUpdateFlow();
        // Ending a session from the lock screen must also clear the lock, or the next sign-in
        // would land behind it.
        if (Lock.IsLocked)
        {
            Lock.ReleaseForSwitch();
        }

        ShellViewModel shell = ComposeShell();
        shell.HideLock();
        shell.ApplyPermissions(Permissions);
        shell.ClearSession();
        return true;
    }

    /// <summary>
    /// A faulted lock or unlock audit is a fault to report, not one to hide: its exception is
    /// raised again on the dispatcher instead of being discarded.
    /// </summary>
    private static void ObserveLockAudit(Task work)
    {
        // Only a faulted audit reaches the continuation, since cancelled and completed runs are
        // filtered out, so the null-forgiving read of the exception holds; returning false for
        // every inner exception makes Handle rethrow them as an aggregate on the dispatcher.
        work.ContinueWith(
            task => Dispatcher.UIThread.Post(() => task.Exception!.Handle(static _ => false)),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static CartLineInput? SelectedLine(SalesCart cart)
    {
        IReadOnlyList<CartLineInput> lines = cart.ResolvedLines();
        int index = cart.SelectedLineIndex;
        // A selection index outside the resolved lines, including -1 for no selection, yields no
        // line rather than throwing.
        return index >= 0 && index < lines.Count ? lines[index] : null;
    }

    private Task ReprintLastAsync(SalesViewModel screen)
    {
        SaleSummary? last = SaleHistory.Last();
        FinalisedDocumentReceipt? receipt = last is not null && SaleHistory.Receipt(last.Uid) is { } found ? WithReturnedGoods(found) : null;

        // With no last sale, or a sale whose receipt is missing, the screen is told there is
        // nothing to reprint.
        if (last is null || receipt is null)
        {
            screen.ShowReprintOutcome(outcome: null);
            return Task.CompletedTask;
        }

        // The reprint reuses the completion screen with an issued verdict built from the stored
        // receipt; a change of zero in the receipt's currency means a reprint never shows change
        // due, and -1 stands in the field a real finalisation fills.
        var issued = new SaleFinalisationResult(SaleFinalisationVerdict.Completed, receipt.DocumentUid, receipt.BusinessNumber,
            receipt.BusinessDay, -1, Money.Zero(receipt.Totals.Total.Currency)) { IssuedAt = receipt.IssuedAt.GetValueOrDefault() };
        screen.OpenReprintCompletion(
            new SaleCompletionResult(issued, receipt, null, CartCleared: false),
            new ReprintCompletionDocuments(
                completionDocuments, Reprinting,
                () => Permissions.BeginActionAs()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The last sale's receipt with its exchange's goods part, when one was taken against it
    /// after it closed; otherwise the receipt as it stands.
    /// </summary>
    private FinalisedDocumentReceipt WithReturnedGoods(FinalisedDocumentReceipt receipt)
    {
        // A receipt that already carries its returned goods is left alone, so the exchange part is
        // never attached twice.
        if (receipt.Returned is null && ReturnDocuments.ExchangedInto(receipt.DocumentUid) is { } exchange)
        {
            return receipt with { Returned = ReturnedGoods.Of(exchange, ReturnDocuments.SettlementOf(exchange.Uid)) };
        }

        return receipt;
    }

    /// <summary>
    /// The counter's one read of a voucher scan into a tender; a scan that is not verified is
    /// refused with a zero amount in the base currency.
    /// </summary>
    private VoucherScanOutcome ScanTenderVoucher(string scanned)
    {
        VoucherScanOutcome? outcome = null;
        ReadTenderVoucher(scanned, ref outcome);
        // When the read leaves the outcome unset, the scan is treated as unverified rather than as
        // a zero-value tender that succeeded.
        return outcome ?? VoucherScanOutcome.Refused(InterfaceLanguages.Text(StoreCreditStringKeys.VoucherScanNotVerified), Money.Zero(BaseCurrency));
    }

    private async Task RemoveInvoiceDiscountAsync(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        (Money lineTotal, Money invoiceDiscount) = cart.DiscountSplit();
        // Removing the bill discount once tenders are keyed would change the amount already being
        // paid against, so it is refused until they are cancelled.
        if (invoiceDiscount.IsZero || screen.Payment is { HasTenders: true })
        {
            return; // the bill has no off-item savings, or cash is keyed — cancel those first
        }

        // The prior discount is captured before the edit so the undo entry can put it back
        // exactly.
        ManualDiscount before = cart.InvoiceDiscount;
        GuardedOutcome<CartOperationResult> outcome = await editors.InvoiceDiscount.InvokeAsync(
            Permissions.BeginActionAs(), new InvoiceDiscountRequest(ManualDiscount.None, 0));
        // A denied guard, or an edit that changed nothing, records no undo step.
        if (outcome.Verdict is not GuardVerdict.Executed || outcome.Result.Outcome is not CartOperationOutcome.Applied)
        {
            return;
        }

        screen.RecordUndoable(new ApplyInvoiceDiscountUndoEntry(cart, before, ManualDiscount.None));
        if (screen.Payment is { } payment)
        {
            // The payment view is reopened on the same method so its amounts reflect the new
            // total.
            await OpenPaymentAsync(screen, cart, editors, payment.SelectedMethodUid);
        }
    }

    private ICartCustomerEntry CounterCustomerEntry(SalesCart cart)
    {
        ICartCustomerEntry entry = cart;
        UseCustomerGroupsAtCounter(cart, ref entry);
        return entry;
    }

    private SaleDraft DraftOf(SalesCart cart, PaymentComposition payment, Guid userUid)
    {
        var draft = new SaleDraft
        {
            Lines = cart.DraftLines(),
            Payment = payment,
            CartTotals = cart.Totals,
            LocationUid = SellableLocationUid(),
            BranchUid = BranchUid,
            RegisterUid = RegisterUid ?? Guid.Empty,
            RoundOff = cart.RoundOffRule,
            Salesperson = SalespersonCreditOf(cart),
            CashierName = DisplayNameOf(userUid),
            CustomerUid = cart.CustomerUid,
            CustomerName = cart.CustomerDisplayName,
            CustomerGroup = cart.CustomerGroup,
            CustomerCreditPeriodDays = cart.CustomerUid == Guid.Empty
                ? 0
                : Customers.Find(cart.CustomerUid)?.Credit.PeriodDays ?? 0,
            SessionUid = OpenSessionUid(),
            StoreCreditMethodUid = StoreCreditRefundMethod()?.Uid ?? Guid.Empty,
        };
        return draft;
    }

    /// <summary>
    /// The till session a fresh sale lands in — the register's current open session,
    /// <see cref="Guid.Empty"/> when the terminal has no register or no open session.
    /// </summary>
    public Guid OpenSessionUid()
    {
        if (RegisterUid is not { } register)
        {
            return Guid.Empty;
        }

        return RegisterSessions.OpenFor(register)?.Uid ?? Guid.Empty;
    }

    private async Task OpenDrawerAsync(SalesViewModel screen, string reason)
    {
        GuardedOutcome<bool> gate = await NoSaleDrawer.InvokeAsync(
            Permissions.BeginActionAs(), new NoSaleDrawerRequest(reason));
        if (gate.Verdict is not GuardVerdict.Executed)
        {
            return;
        }

        screen.ReportDrawerOutcome(gate.Result);
    }


    private BusinessType CurrentBusinessType() => BusinessTypes.Parse(BusinessProfiles.Read()?.Sector);

    /// <summary>
    /// Seeds the system actor's adjustment series and, inside a Training Session, converges
    /// the series prefix.
    /// </summary>
    private async Task<int> SeedAdjustmentSeriesAsync()
    {
        await adjustmentSeries.SeedAsync(SystemIdentity.SystemActorUid).ConfigureAwait(false);
        // Outside a Training Session the series prefix is left as it is and nothing is reported
        // converged.
        return IsTrainingSession ? await TrainingMode.ConvergeSeriesPrefixAsync(writer).ConfigureAwait(false) : 0;
    }

    private async Task<UnitSeedResult> SeedBusinessTypeContentAsync(CancellationToken cancellationToken = default)
    {
        // The branch role decides how much is seeded: a Client shop takes everything shipped,
        // other shops only what their business type needs.
        bool client = await BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false) is TalroVia.Application.Network.BranchRole.Client;
        UnitSeedResult units = SeedBusinessTypeUnits(client);
        SeedScaleBarcodeTemplates(client);
        return units;
    }

    /// <summary>A Client shop catalogues every shipped unit. Otherwise the chosen type's pack, plus the shipped derived units already catalogued whose base is missing.</summary>
    private UnitSeedResult SeedBusinessTypeUnits(bool client)
    {
        IReadOnlyList<UnitDefinition> wanted = client ? ShippedUnits.All : BusinessTypeUnits.For(CurrentBusinessType());
        // Derived units already catalogued whose base unit is missing are seeded again so each has
        // its base to convert through.
        IReadOnlyList<UnitDefinition> definitions =
        [
            .. wanted,
            .. ShippedUnits.All.Where(unit => !unit.IsBase && Units.Find(unit.Code) is not null && Units.Find(unit.BaseCode) is null),
        ];
        return new UnitSeeder(Units).Seed(definitions);
    }

    /// <summary>A Client shop seeds every bundled barcode family. Otherwise only a scale business type seeds its money layout, in the shop's currency.</summary>
    private int SeedScaleBarcodeTemplates(bool client)
    {
        if (!client && !BusinessTypes.SeedsWeighedLabels(CurrentBusinessType()))
        {
            return 0;
        }

        // Only the currency part of the shop's money scale is used for the money layout.
        return new ScaleBarcodeTemplateSeeder(BarcodeTemplates).Seed(ShopMoneyScale.CurrencyOf(Settings).Item2);
    }

    /// <summary>
    ///     The location a fresh sale deducts stock from — the branch's location with the
    ///     lowest uid, a deterministic default.
    /// </summary>
    private Guid SellableLocationUid() => Locations.ListOf(BranchUid).OrderBy(location => location.Uid).First().Uid;

    /// <summary>
    /// The branch's active damaged or quarantine location; a damaged location is created on
    /// first need.
    /// </summary>
    private Guid QuarantineLocationUid()
    {
        foreach (Location location in Locations.ListOf(BranchUid))
        {
            // Archived or inactive locations are passed over, so a retired damaged location never
            // takes quarantined stock.
            if (location.IsActive && !location.IsArchived && location.Kind is (int)TalroVia.Domain.Inventory.LocationKind.Damaged or (int)TalroVia.Domain.Inventory.LocationKind.Quarantine)
            {
                return location.Uid;
            }
        }

        // Created only when no usable damaged or quarantine location exists; it is never sellable
        // from, so quarantined stock cannot be sold.
        Location damaged = new()
        {
            Uid = Ids.NewId(),
            BranchUid = BranchUid,
            Name = InterfaceLanguages.Text(SettingsStringKeys.LocationKindDamaged),
            Code = "DAMAGED",
            Kind = (int)TalroVia.Domain.Inventory.LocationKind.Damaged,
            IsSellableFrom = false,
            IsActive = true,
        };
        Locations.Add(damaged);
        return damaged.Uid;
    }

    /// <summary>
    ///     As <see cref="SellableLocationUid"/>, but <c>null</c> when the branch has no location.
    /// </summary>
    private Guid? SellableLocationOrNone() => Locations.ListOf(BranchUid).OrderBy(location => location.Uid).FirstOrDefault()?.Uid;

    /// <summary>
    ///     Reads an open cart off the local store for a fresh counter screen, so the cart
    ///     survives a restart. Restored lines are for the cashier to review.
    /// </summary>
    private List<string> RestoreCart(SalesCart cart)
    {
        var restored = new List<string>();
        // Notices and choices from an earlier restore are cleared so a fresh screen shows only
        // what this restore found.
        restoredLotNotices.Clear();
        restoredLotChoices.Clear();

        // A previous screen's cart is detached before this one is restored.
        cartDurability?.Detach();
        try
        {
            // The restore runs synchronously so the cart is filled before the screen first shows
            // it.
            CartStateProjection? saved = CartState
                .ReadAsync(SqliteCartStateStore.NoRegister).GetAwaiter().GetResult();
            // A saved basket with no lines restores nothing and leaves the cart empty.
            if (saved is { Lines.Count: > 0 })
            {
                CartStateProjection restoring = saved;
                // Lines tied to devices moved elsewhere are set aside and named in the returned
                // list for the cashier to review.
                SetAsideMovedDevices(ref restoring, restored);
                restoring = ProductEntry.WithPictures(restoring);
                ReviewRestoredLots(ref restoring, restoredLotNotices, restoredLotChoices);
                cart.RestoreFrom(restoring);
            }
        }
        catch (Exception exception)
        {
            RecordCartFault(exception);
            // Counter usable without the saved basket — an empty cart; the notice keeps the
            // failure visible instead of silently losing the cashier's pre-restart work.
        }

        // Durability is created once and attached to each fresh counter's cart.
        cartDurability ??= new CartDurabilityService(CartState, RecordCartFault);
        // Attaching after the restore means the first save already holds the restored lines, not
        // an empty cart.
        cartDurability.Attach(cart, () =>
        {
            if (correctionInProgress is not null)
            {
                // While a sale correction is in progress the saved basket is kept empty.
                return cart.Projection(SqliteCartStateStore.NoRegister, BranchUid) with { Lines = [] };
            }

            return cart.Projection(SqliteCartStateStore.NoRegister, BranchUid);
        });
        return restored;
    }

    /// <summary>A durability fault is reported for diagnostics and surfaced once on the counter screen.</summary>
    private void RecordCartFault(Exception exception)
    {
        Faults.Report(exception, "ApplicationHost.RecordCartFault");
        // The last failure is kept so the screen can surface it even when it opens after the fault
        // was raised.
        LastCartDurabilityFailure = exception;
        salesScreen?.ReportCartDurabilityFailure();
    }
}
