/*
 * Small holder classes capture an ApplicationHost together with local state such as a cart,
 * screen, settings scope or callback, so that their methods can be handed out as delegates and
 * event handlers that forward to host services. The host services cover sharing unpaid-bill
 * documents, entering the app after setup, restoring a cart, a delayed lite-edition notice,
 * finishing a telephone trial, sign-in helpers and sales-screen wiring. Two IAsyncStateMachine
 * structs carry async work. One applies a branch credential set on client branches, audits each
 * changed credential and returns how many changed. The other declares the state a line-discount
 * flow keeps across its awaits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Monetary;
using TalroVia.Core.Security;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Network;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Access.Finishing;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private sealed partial class hq
    {
        /// <summary>
        /// Any document except the thermal slip is composed as a receipt picture at the width of
        /// the current picture profile and shared as an image titled with the bill's business
        /// number. The thermal slip goes through ShareAsync with the bill and band instead.
        /// </summary>
        internal Task<CompletionDocumentResult> daq(UnpaidBillDocument document, string number, string message)
        {
            if (document != UnpaidBillDocument.ThermalSlip)
            {
                HostCompletionDocuments e = dao.completionDocuments;
                SpoolingSaleReceipts @as = receipts;
                FinalisedDocumentReceipt at = bill;
                string by = bill.CashierDisplayName;
                // A null cashier name becomes empty, so slip composition always receives a
                // non-null name.
                if (by == null) {
                    by = string.Empty;
                }
                // The bill's own issue time is preferred. A bill with no IssuedAt shows the host
                // clock's effective time at the moment of sharing.
                DateTimeOffset? issuedAt = bill.IssuedAt;
                return e.ShareReceiptPictureAsync(@as.ComposeUnpaidBillSlip(at, by, issuedAt ?? dao.Clock.Effective, new PaperWidth?(dao.completionDocuments.ReceiptPictureProfile().Width)), "Receipt " + bill.BusinessNumber, number, message);
            }
            // The thermal path hands the bill itself to the document service rather than a
            // pre-composed picture.
            return dao.completionDocuments.ShareAsync(bill, true, number, message, band);
        }
    }


    private sealed class hr
    {
        public ApplicationHost dar;

        public Action<Control> show;

        public AccessPageHostViewModel composed;
        /// <summary>
        /// This method and dat differ only in the destination passed to EnterAfterSetup: Products
        /// here, Stock there. Both reuse the captured show callback.
        /// </summary>
        internal void das(Guid? administrator)
        {
            dar.EnterAfterSetup(administrator, NavigationDestination.Products, show);
        }

        internal void dat(Guid? administrator)
        {
            dar.EnterAfterSetup(administrator, NavigationDestination.Stock, show);
        }

        internal void dau(SetupChecklistRow row, Guid? administrator)
        {
            dar.OpenChecklistRow(row, administrator, show);
        }

        /// <summary>
        /// Returns whatever Record reports for the row, unchanged.
        /// </summary>
        internal bool dav(SetupChecklistRow row)
        {
            return dar.SetupChecklistNow.Record(row);
        }

        internal AccessPageHostViewModel daw()
        {
            return composed;
        }
    }


    private sealed class hs
    {
        public ApplicationHost dax;

        public SalesCart cart;

        public System.Collections.Generic.List<string> movedCodes;

        public System.Collections.Generic.List<object> lotNotices;

        public System.Collections.Generic.List<CartLineInput> lotChoices;
        /// <summary>
        /// The three lists are passed by reference, so the code that built this instance holds the
        /// same list objects RestoreOnto receives.
        /// </summary>
        internal bool daz(CartStateProjection basket)
        {
            return dax.RestoreOnto(cart, basket, movedCodes, lotNotices, lotChoices);
        }
    }


    private sealed class hw
    {
        public ApplicationHost dbh;

        public LiteEditionNotice notice;
        /// <summary>
        /// Waits the fixed FirstAfterStart interval on the host scheduler before trying the notice,
        /// and dbj tries with no delay. ConfigureAwait(false) lets the continuation run off the
        /// calling context.
        /// </summary>
        internal async Task dbi(CancellationToken token)
        {
            await dbh.Scheduler.Delay(LiteEditionNotice.FirstAfterStart, token).ConfigureAwait(false);
            await notice.TryAsync(token).ConfigureAwait(false);
        }

        internal Task dbj(CancellationToken token)
        {
            return notice.TryAsync(token);
        }
    }


    private sealed class hx
    {
        public TelephoneGrant granted;

        public AccessFinishedShop finished;

        public TelephoneSetupRequest request;

        public ApplicationHost dbk;
        /// <summary>
        /// Returns false unless both AccessFinishing and the finishing service exist and the
        /// cloud-restore finish comes back Confirmed. Only then are the trial and shop stored for
        /// dbm, the administrator handed off and telephone registration started.
        /// </summary>
        internal async Task<bool> dbl(TelephoneGrant trial, CancellationToken token)
        {
            if (dbk.AccessFinishing is null)
            {
                return false;
            }

            AccessFinishingService accessFinishingService = dbk.accessFinishingService;
            if (accessFinishingService is null)
            {
                return false;
            }

            // ConfigureAwait(true) resumes on the captured context, so the host state changes
            // below happen there rather than on a pool thread.
            AccessFinishingOutcome outcome = await accessFinishingService.FinishPendingAsync(DatastoreSealSource.CloudRestore, null, token).ConfigureAwait(true);
            if (outcome.Result != AccessFinishingResult.Confirmed)
            {
                return false;
            }

            granted = trial;
            finished = outcome.Shop;
            // A confirmed outcome without a shop leaves the handoff null.
            dbk.firstAdministratorHandOff = outcome.Shop?.AdministratorUid;
            dbk.StartTelephoneRegistration();
            return true;
        }

        /// <summary>
        /// Builds the finished-shop result from what dbl stored, always with Active cloud standing.
        /// If dbl never succeeded, the business id and end date are null and the administrator is
        /// Guid.Empty.
        /// </summary>
        internal void dbm(object c, EventArgs e)
        {
            request.Finished(new AccessFinishedShop(finished?.BusinessId, null, new CloudLicenceStanding(CloudStanding.Active, granted?.Ends, null, null), finished?.AdministratorUid ?? Guid.Empty, true, null));
        }
    }


    private sealed class ij
    {
        public ApplicationHost dcp;

        public SignInViewModel chosen;

        public Action<Guid> forgotPassword;
        internal DateTimeOffset dcq()
        {
            return dcp.Clock.Effective;
        }

        /// <summary>
        /// Does nothing when there is no sign-in view model or no user is selected. Otherwise it
        /// forwards the selected user's uid.
        /// </summary>
        internal void dcr()
        {
            SignInUserRow signInUserRow = chosen?.SelectedUser;
            if (!(signInUserRow is null))
            {
                forgotPassword(signInUserRow.Uid);
            }
        }
    }


    private sealed class ik
    {
        public ApplicationHost dcs;

        public SettingScopeContext scope;

        public SalesCart cart;

        public Guid cartToken;

        public SalesViewModel screen;

        public CartLineEditors lineEditors;
        /// <summary>
        /// The scope is passed by ref because Effective takes it by ref, so any change the call
        /// makes lands in this field for later lookups.
        /// </summary>
        internal NegativeStockPolicy dct()
        {
            return NegativeStock.Parse(dcs.Settings.Effective<string>(SettingsCatalog.NegativeStockPolicySetting, ref scope).Value);
        }

        internal CustomerGroupDiscount dcu()
        {
            return cart.CustomerGroup;
        }

        internal IReadOnlyList<string> dcv()
        {
            return ExpiryOverrideReasons.Parse(dcs.Settings.Effective<string>(SettingsCatalog.ExpiryOverrideReasons, ref scope).Value);
        }

        /// <summary>
        /// An unknown unit code yields null. A found definition becomes a selling unit carrying its
        /// class, abbreviation and name.
        /// </summary>
        internal SellingUnit? dcw(string code)
        {
            TalroVia.Domain.Catalog.UnitDefinition unitDefinition = dcs.Units.Find(code);
            if (unitDefinition is null)
            {
                return null;
            }

            return new SellingUnit(unitDefinition.Class, unitDefinition.Abbreviation)
            {
                Name = unitDefinition.Name
            };
        }

        /// <summary>
        /// With no signed-in user uid this returns null instead of beginning an action.
        /// </summary>
        internal UserActor? dcx()
        {
            if (!dcs.Permissions.UserUid.HasValue)
            {
                return null;
            }

            return dcs.Permissions.BeginActionAs();
        }

        internal FindFilterValues dcy()
        {
            return dcs.searchCatalogueHost.FindFilters.Values;
        }

        internal Task<BranchRole> dcz(CancellationToken token)
        {
            return dcs.BranchRole.CurrentAsync(token);
        }

        /// <summary>
        /// Approval grants for this cart token are dropped once the cart is finalised or has no
        /// lines left. A change that leaves lines on an open cart keeps them.
        /// </summary>
        internal void dda(object? c, EventArgs e)
        {
            if (cart.IsFinalised || cart.Lines.Count == 0)
            {
                dcs.approvalGrants.DropCart(cartToken);
            }
        }

        internal void ddb(object? c, SalesCommandRequestedEventArgs request)
        {
            dcs.Route(screen, cart, lineEditors, request);
        }

        internal bool ddc(NavigationDestination destination)
        {
            return dcs.ComposeShell().CanNavigateTo(destination);
        }

        internal bool ddd(Guid serialUid)
        {
            return dcs.RouteToStockPage(StockIntent.Serial(serialUid));
        }

        internal bool dde(Guid productUid)
        {
            return dcs.RouteToProductsPage(ProductsIntent.DistributeStock(productUid));
        }

        internal bool ddf(Guid productUid)
        {
            return dcs.RouteToProductsPage(ProductsIntent.Product(productUid));
        }

        internal void ddg(object? c, SalesToastMessage message)
        {
            dcs.ForwardSalesStatus(message);
        }

        /// <summary>
        /// ddi updates the sales screen, so it runs inline when already on the UI thread and is
        /// otherwise posted there.
        /// </summary>
        internal void ddh(object? sender, EventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                ddi();
                return;
            }

            Dispatcher.UIThread.Post(new Action(ddi));
        }

        /// <summary>
        /// The last drain fault and the newest recent failure are checked independently, so both
        /// can be shown in one call. With three recent notices, count is 3 and list[2] is shown. A
        /// null or empty list shows nothing.
        /// </summary>
        internal void ddi()
        {
            PrintQueueFault PrintQueueFault;
            PrintFailureNotice printFailureNotice;
            PrintQueueFault? lastDrainFailure = dcs.PrintFailures.LastDrainFailure;
            if (lastDrainFailure.HasValue)
            {
                PrintQueueFault = lastDrainFailure.GetValueOrDefault();
                screen.ShowPrintQueueFault(PrintQueueFault.Reason);
            }

            IReadOnlyList<PrintFailureNotice> list = dcs.PrintFailures.Recent();
            if (list != null)
            {
                int count = list.Count;
                if (count >= 1)
                {
                    printFailureNotice = list[count - 1];
                    screen.ShowPrintFailure(printFailureNotice.BusinessNumber, printFailureNotice.Reason);
                }
            }
        }
    }


    /// <summary>
    /// Runs the branch-credential apply as an async state machine: resolve the branch role, then,
    /// on a client branch only, keep received peppers and submit the credentials. The returned
    /// count comes from RecordApplied.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct iq : IAsyncStateMachine
    {
        /// <summary>
        /// State: 0 means suspended on the role lookup, 1 means suspended on the credential submit,
        /// -2 means finished. Any other value starts from the beginning.
        /// </summary>
        public int del;

        public AsyncTaskMethodBuilder<int> dem;

        public BranchCredentialSet set;

        public ApplicationHost den;

        public CancellationToken cancellationToken;

        private fl closure;

        private ConfiguredTaskAwaitable<BranchRole>.ConfiguredTaskAwaiter pendingRole;

        private ConfiguredTaskAwaitable<IReadOnlyList<(Guid Uid, CredentialMethod)>>.ConfiguredTaskAwaiter pendingChanges;
        void IAsyncStateMachine.MoveNext()
        {
            int state = del;
            ApplicationHost e = den;
            int result;
            try
            {
                if (state == 1)
                {
                    ConfiguredTaskAwaitable<IReadOnlyList<(Guid Uid, CredentialMethod)>>.ConfiguredTaskAwaiter resumed = pendingChanges;
                    pendingChanges = default;
                    del = -1;
                    result = RecordApplied(e, resumed.GetResult());
                }
                else
                {
                    ConfiguredTaskAwaitable<BranchRole>.ConfiguredTaskAwaiter configuredTaskAwaiter;
                    if (state == 0)
                    {
                        configuredTaskAwaiter = pendingRole;
                        pendingRole = default;
                        del = -1;
                    }
                    else
                    {
                        // On first entry the captured set and host are stored, then the disposed
                        // and null checks run before any await. Their exceptions reach the
                        // returned task through the catch below.
                        closure = new fl();
                        closure.set = set;
                        closure.csv = e;
                        ObjectDisposedException.ThrowIf(e.disposed, e);
                        ArgumentNullException.ThrowIfNull(closure.set, "set");
                        configuredTaskAwaiter = e.BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false).GetAwaiter();
                        if (!configuredTaskAwaiter.IsCompleted)
                        {
                            del = 0;
                            pendingRole = configuredTaskAwaiter;
                            dem.AwaitUnsafeOnCompleted(ref configuredTaskAwaiter, ref this);
                            return;
                        }
                    }

                    // Any role other than Client completes with 0 without touching peppers or the
                    // writer.
                    if (configuredTaskAwaiter.GetResult() != TalroVia.Application.Network.BranchRole.Client)
                    {
                        result = 0;
                    }
                    else
                    {
                        closure.own = e.CredentialPeppers.Own;
                        FileReceivedPepperStore fileReceivedPepperStore = e.receivedPeppers;
                        if (fileReceivedPepperStore != null)
                        {
                            // Skipped when the host has no received-pepper store. Only peppers
                            // passing the captured predicate are kept.
                            fileReceivedPepperStore.Keep([.. closure.set.Peppers.Where(closure.csw)]);
                        }

                        // Suspends with state 1 when the submit is still pending. The awaiter is
                        // saved so the resumed branch can read its result.
                        ConfiguredTaskAwaitable<IReadOnlyList<(Guid Uid, CredentialMethod)>>.ConfiguredTaskAwaiter configuredTaskAwaiter2 = e.writer.Submit(closure.csx, cancellationToken).ConfigureAwait(false).GetAwaiter();
                        if (!configuredTaskAwaiter2.IsCompleted)
                        {
                            del = 1;
                            pendingChanges = configuredTaskAwaiter2;
                            dem.AwaitUnsafeOnCompleted(ref configuredTaskAwaiter2, ref this);
                            return;
                        }

                        result = RecordApplied(e, configuredTaskAwaiter2.GetResult());
                    }
                }
            }
            catch (Exception exception)
            {
                // Both failure and success end in state -2 and release the captured data before
                // completing the builder.
                del = -2;
                closure = null;
                dem.SetException(exception);
                return;
            }

            del = -2;
            closure = null;
            dem.SetResult(result);
        }

        /// <summary>
        /// Enqueues one Created audit event per changed credential, attributed to the system actor
        /// with absent before and after values and marked offline. For example, a set carrying 5
        /// credentials of which 2 changed yields two events, one log line with changed=2 and
        /// carried=5, and a result of 2. Nothing is logged when none changed.
        /// </summary>
        private int RecordApplied(ApplicationHost e, IReadOnlyList<(Guid Uid, CredentialMethod)> changed)
        {
            foreach ((Guid Uid, CredentialMethod) entry in changed)
            {
                e.Audit.Enqueue(new AuditEvent
                {
                    Action = AuditAction.Created,
                    EntityType = AuditEntityType.Credential,
                    EntityUid = entry.Uid,
                    ActorUid = SystemIdentity.SystemActorUid,
                    BeforeValue = AuditValue.Absent,
                    AfterValue = AuditValue.Absent,
                    Reason = CredentialReplicatedReason,
                    BranchUid = closure.set.BranchUid,
                    RegisterUid = e.RegisterUid,
                    OnlineState = AuditOnlineState.Offline
                });
            }

            if (changed.Count > 0)
            {
                e.Diagnostics.Write(LogLevel.Info, BranchCredentialLogArea, "branch_credentials_applied", [
                    LogField.Number("changed", changed.Count),
                    LogField.Number("carried", closure.set.Credentials.Count)
                ]);
            }

            return changed.Count;
        }

        /// <summary>
        /// Forwards to the builder, which keeps the boxed machine it resumes.
        /// </summary>
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            dem.SetStateMachine(stateMachine);
        }
    }


    [StructLayout(LayoutKind.Auto)]
    private partial struct iv : IAsyncStateMachine
    {
        /// <summary>
        /// Current resume state of the line-discount machine, read and updated in the same way as
        /// iq's state field.
        /// </summary>
        public int dgf;

        public AsyncTaskMethodBuilder dgg;

        public ApplicationHost dgh;

        public SalesViewModel screen;

        public SalesCart cart;

        public CartLineEditors editors;

        public CartLineInput line;

        public string typed;

        private ae dgi;

        /// <summary>
        /// Two manual discounts, an amount and the acting user are held across awaits so they
        /// survive suspension.
        /// </summary>
        private ManualDiscount dgj;

        private Money dgk;

        private ManualDiscount dgl;

        private UserActor dgm;

        /// <summary>
        /// Two line-discount requests, each paired with an optional Guid, are kept so either can be
        /// used after the machine resumes.
        /// </summary>
        private LineDiscountRequest dgn;

        private Guid? dgo;

        private LineDiscountRequest dgp;

        private Guid? dgq;

        /// <summary>
        /// The nullable and the plain below-minimum notice are kept separately so the value stays
        /// available once its presence has been checked.
        /// </summary>
        private BelowMinimumNotice? dgr;

        private BelowMinimumNotice dgs;

        /// <summary>
        /// One awaiter per awaited result type: a guarded cart outcome, that outcome paired with an
        /// optional Guid, and a below-minimum decision.
        /// </summary>
        private TaskAwaiter<GuardedOutcome<CartOperationResult>> dgt;

        private TaskAwaiter<(GuardedOutcome<CartOperationResult>, Guid?)> dgu;

        private TaskAwaiter<BelowMinimumDecision> dgv;
    }
}
