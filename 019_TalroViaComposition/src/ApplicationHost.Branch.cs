using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Reporting;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Sync;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>
    /// Sets the moved device lines of a restored basket aside. A failure
    /// leaves the basket as it was and forgets the moved codes.
    /// </summary>
    private void SetAsideMovedDevices(ref CartStateProjection basket, List<string> movedCodes)
    {
        try
        {
            // The basket is reassigned only when the call returns, so an exception leaves the
            // caller's basket untouched.
            basket = MovedDeviceLines.SetAside(basket, SerialRecords, movedCodes);
        }
        catch (Exception)
        {
            // Clearing the codes keeps the later restore from re-adding devices whose lines were
            // never set aside.
            movedCodes.Clear();
        }
    }

    /// <summary>
    /// Adds each moved device back to the counter and warns whether it was
    /// rebound or removed.
    /// </summary>
    private void RestoreMovedDevices(List<string> movedCodes)
    {
        foreach (var code in movedCodes)
        {
            bool rebound;
            try
            {
                // A failure while re-adding counts as not rebound, so the cashier is still warned
                // that the device was removed.
                rebound = ProductEntry.AddRestoredDevice(code);
            }
            catch (Exception)
            {
                rebound = false;
            }

            // The serial is wrapped for isolation before it is placed into the localised sentence.
            var sentence = InterfaceLanguages.Text(
                rebound ? CounterDeviceStringKeys.VariantMovedRebound : CounterDeviceStringKeys.VariantMovedRemoved,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["serial"] = DocumentNumberText.Isolate(code)
                });
            // Warnings are posted to the UI thread because this may run off it; each code gets its
            // own warning.
            Dispatcher.UIThread.Post(() => Notifier.Warning(sentence));
        }
    }

    /// <summary>
    /// Reviews the lots of a restored basket, collecting the notices to show
    /// and the lines whose lot must be chosen again. A failure drops both.
    /// </summary>
    private void ReviewRestoredLots(ref CartStateProjection basket, List<object> notices, List<CartLineInput> toChoose)
    {
        try
        {
            // Basket and both lists are updated only after the review returns, so a thrown review
            // leaves the basket as it was.
            var review = ProductEntry.ReviewRestoredLots(basket);
            basket = review.Basket;
            notices.AddRange(review.Notices);
            toChoose.AddRange(review.ToChoose);
        }
        catch (Exception)
        {
            // Clearing after a failure drops anything the lists held before the call as well.
            notices.Clear();
            toChoose.Clear();
        }
    }

    /// <summary>
    /// Starts the lot choice for the reviewed lines and warns with each
    /// restored-lot notice.
    /// </summary>
    private void ResumeRestoredLots(List<object> notices, List<CartLineInput> toChoose)
    {
        // With no lines to choose, the lot choice is never started.
        if (toChoose.Count > 0)
        {
            try
            {
                // A failure to start the lot choice is swallowed so the notices below are still
                // shown.
                ProductEntry.StartRestoredLots(toChoose);
            }
            catch (Exception)
            {
            }
        }

        // Only restored-lot notices are shown; other notice types in the list are ignored.
        foreach (var notice in notices.OfType<RestoredLotNotice>())
        {
            var sentence = RestoredLotSentence(notice);
            // The sentence is built here and only the posted warning runs on the UI thread.
            Dispatcher.UIThread.Post(() => Notifier.Warning(sentence));
        }
    }

    /// <summary>
    /// Builds the batch administration over the opened batch store.
    /// </summary>
    private void ComposeBatchAdministration(SqliteBatchStore batches, IIdGenerator ids, BranchRoleSource branchRole, ref GuardedOperation<Batch, bool> lotEditor)
    {
        BatchWriter = batches;
        Batches = new BatchAdministration(batches, batches, StockedProducts, ids, audit, BranchUid, RegisterUid, branchRole);
        lotEditor = Batches.Edit;
    }

    /// <summary>
    /// Attaches replication to the batch store.
    /// </summary>
    private void UseBatchReplication(SqliteBatchStore batches, IIdGenerator ids)
    {
        batches.UseReplication(Operations, oplog, ids, DeviceOrdinal);
    }

    /// <summary>
    /// Builds the device-capture panel.
    /// </summary>
    private void ComposeDeviceCapturePanel(ref IDeviceCapturePanel panel)
    {
        panel = NewDeviceCapturePanel();
    }

    /// <summary>
    /// Builds the known-device lookup only where the business buys from
    /// customers and sells devices; otherwise the lookup stays unset.
    /// </summary>
    private void ComposeKnownDeviceLookup(bool buysFromCustomers, ref IKnownDeviceLookup lookup)
    {
        // Both conditions must hold; otherwise the lookup keeps whatever value the caller passed
        // in.
        if (buysFromCustomers && Application.Settings.BusinessTypes.SellsDevices(CurrentBusinessType()))
        {
            lookup = new KnownDeviceLookup(Serials.CheckCodes, Permissions);
        }
    }

    /// <summary>
    /// Construction of the financial statement reads.
    /// </summary>
    private void ConstructStatements()
    {
        Statements = new StatementOperations(
            new Persistence.Finance.SqliteFinancialStatementQuery(writer), audit,
            BranchUid, RegisterUid, BaseCurrency,
            // The financial year starts on July 1.
            day => new DateOnly(day.Month >= 7 ? day.Year : day.Year - 1, 7, 1));
    }

    /// <summary>
    /// Construction of expense recording.
    /// </summary>
    private void ConstructExpenses()
    {
        RecordExpense = new RecordExpenseOperation(
            Expenses, ExpenseCategories, Accounts, audit, BranchUid, RegisterUid);
    }

    /// <summary>
    /// Names account lines from the staff pay documents.
    /// </summary>
    private void ProvideAccountLineNamer(ref IAccountLineNamer namer)
    {
        namer = new Application.StaffPay.StaffPayLineNamer(() => StaffPayDocuments.Documents);
    }

    /// <summary>
    /// Builds the conflict settlement and the branch join with its pairing
    /// client and localised default master and client names.
    /// </summary>
    private void ConstructBranchJoin(IIdGenerator ids,
        Func<TimeConfidence> confidence, DataLocation location)
    {
        conflictSettlement = new SqliteConflictSettlement(writer, ids, clock, confidence, DeviceOrdinal);
        joinBranch = new BranchJoin(
            writer,
            () => new PairingClient(
                writer,
                clock,
                confidence,
                ids,
                audit,
                Permissions?.UserUid ?? SystemIdentity.SystemActorUid,
                Diagnostics),
            location.KeyringFolder,
            clock,
            Diagnostics,
            () => InterfaceLanguages.Text(Presentation.Localisation.SetupNetworkStringKeys.DefaultMasterName),
            () => InterfaceLanguages.Text(Presentation.Localisation.SetupNetworkStringKeys.DefaultClientName));
    }

    /// <summary>
    /// Builds branch replication and the sync journal.
    /// </summary>
    private void ConstructReplication(IIdGenerator ids)
    {
        replication = new BranchReplication(
            writer,
            new ChunkApplier(
                new SqliteOplogSink(writer, oplog, clock, ids),
                new SqliteBatchPositionRebuild(writer, ids, clock)),
            clock,
            Diagnostics,
            ids,
            new DocumentBackfill(
                new SqliteDocumentSink(writer, clock, ids),
                Application.Sync.ChunkBudget.Default));
        syncJournal = new SyncJournal(Diagnostics, ids, clock);
    }

    /// <summary>
    /// Builds the replication wake, the nudge admission and emitter, the
    /// shared dataset service, the product picture fetch and the shared
    /// reconcile trigger.
    /// </summary>
    private void ConstructBranchSignals(IMonotonicTime monotonic, Func<TimeConfidence> confidence)
    {
        replicationWake = new ReplicationWake();
        nudgeAdmission = new NudgeAdmission(monotonic);
        // With no self-advertisement yet, no nudge is built; with no sender, sending completes at
        // once.
        nudgeEmitter = new BranchNudgeEmitter(
            () => selfAdvertisement is { } ad ? new PeerNudge(ad.BranchUid, ad.DeviceUid, ad.InstallEpoch) : null,
            (nudge, token) => nudgeSender?.NudgeAsync(nudge, token) ?? Task.CompletedTask,
            Scheduler,
            Diagnostics);
        sharedDataset = new SharedDatasetService(
            writer,
            clock,
            confidence,
            DeviceOrdinal,
            BaseCurrency,
            ProductPictures,
            256,
            searchTermsChanged: searchTermsChanged,
            promotionsArrived: PromotionsArrivedFromMaster,
            usersArrived: NotifyPermissionsChanged,
            scheduler: Scheduler,
            picturesArrived: () => productImages?.NotePicturesArrived());
        productPictureFetch = ComposeProductPictureFetch();
        sharedReconcile = new SharedReconcileTrigger(
            ReconcileSharedDatasetAsync,
            clock,
            TimeSpan.FromHours(20),
            refusal => refusal.Reason is Application.Sync.SharedRefusalReason.NaturalKeyClash &&
                       conflictSettlement.IsSettled(Application.Sync.SettlementSubject.ProductClash, refusal.Arriving),
            afterReachedPeer: productPictureFetch.Poke,
            log: Diagnostics);
    }

    /// <summary>
    /// Builds the replication schedule over the replication hooks.
    /// </summary>
    private void ConstructReplicationSchedule()
    {
        replicationSchedule = new BranchReplicationSchedule(
            ReplicationTargetsAsync,
            (target, token) => PullFromPeerAsync(
                target.Address, target.Ordinal, target.Epoch, target.DeviceUid, token),
            syncJournal:syncJournal,
            scheduler:Scheduler,
            diagnostics:Diagnostics,
            applierGate:new ApplierGate(counterActivity),
            integrity:new CatchUpIntegrity([
                new StockCatchUpCheck(StockIntegrity, Diagnostics),
                new KhataCatchUpCheck(KhataIntegrity, Diagnostics),
                new PurchaseMoneyCatchUpCheck(PurchaseMoneyIntegrity, Diagnostics),
                new BooksCatchUpCheck(booksCheck)
            ]),
            notePulled: DeviceOrdinal,
            afterSweep: (applied, token) => costFold.AfterSweepAsync(applied, token),
            reconcileSharedDatasetAsync: sharedReconcile,
            wake: replicationWake,
            // Records every reached peer as seen in one writer transaction.
            onReached: async (peers, token) =>
            {
                // The clock's milliseconds are scaled by 1000 to microseconds, so
                // 1,700,000,000,000 ms is stamped as 1,700,000,000,000,000.
                var stamp = clock.Effective.ToUnixTimeMilliseconds() * 1000L;
                // All peers are recorded inside one submitted unit, so a cancelled token or
                // failing write records none of that sweep's peers.
                await writer.Submit(connection =>
                {
                    var registry = new DeviceRegistry(connection);
                    var learned = 0;
                    foreach (var device in peers)
                    {
                        if (registry.RecordPeerSeen(device, stamp))
                        {
                            learned++;
                        }
                    }

                    // The count of newly learned peers is returned from the transaction, but the
                    // hook awaits the submit and discards it.
                    return learned;
                }, token).ConfigureAwait(false);
            },
            // Only the master announces landed documents.
            afterDocuments: async (_, token) =>
            {
                // Clients do not announce landed documents; only the master emits the nudge.
                if (await BranchRole.CurrentAsync(token).ConfigureAwait(false) == Application.Network.BranchRole.Coordinator)
                {
                    nudgeEmitter.DocumentLanded();
                }
            });
    }

    /// <summary>
    /// Operator-run firewall repair.
    /// </summary>
    private void ConstructFirewallRepair()
    {
        RepairFirewall = new RepairFirewallOperation(
            new FirewallReachabilityQuery(new WindowsFirewallInspector(), () => Environment.ProcessPath),
            new WindowsElevatedFirewallCommands(),
            audit,
            BranchUid,
            RegisterUid);
    }

    /// <summary>
    /// Stops the replication loop and disposes the branch network parts.
    /// </summary>
    private void DisposeBranchNetwork()
    {
        // The field is cleared before cancelling, so code that reads it during or after the cancel
        // sees no pump and cannot cancel or dispose it twice.
        var replicationPump = replicating;
        if (replicationPump is not null)
        {
            replicating = null;
            replicationPump.Cancel();
            replicationPump.Dispose();
        }

        // The schedule, picture fetch, emitter and wake are disposed unconditionally, so this
        // method assumes they were all constructed.
        replicationSchedule.Dispose();
        productPictureFetch.Dispose();
        nudgeEmitter.Dispose();
        replicationWake.Dispose();

        // Discovery and the channel are nulled before their asynchronous dispose is waited on
        // synchronously, so a second call to this method skips them.
        if (peerDiscovery is { } discovery)
        {
            peerDiscovery = null;
            discovery.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        if (branchChannel is { } channel)
        {
            branchChannel = null;
            // The starting task and status go with the channel, so no caller observes a status or
            // pending start for a channel already torn down.
            branchChannelStarting = null;
            BranchChannelStatus = null;
            channel.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Builds device revocation.
    /// </summary>
    private void ConstructRevocation(BranchRoleSource branchRole)
    {
        RevokeDevice = new RevokeDeviceOperation(
            new SqliteDeviceDirectory(writer, clock, Diagnostics),
            audit,
            BranchUid,
            RegisterUid,
            branchRole);
    }

    /// <summary>
    /// Builds the branch authority issuer.
    /// </summary>
    private void ConstructBranchAuthority(IIdGenerator ids, Func<TimeConfidence> confidence)
    {
        branchAuthority = new BranchAuthorityIssuer(
            writer,
            branchAuthorityKeys,
            clock,
            confidence,
            ids,
            DeviceOrdinal,
            Diagnostics);
    }

    /// <summary>
    /// Builds the pairing service with the branch authority keys kept in the
    /// keyring folder.
    /// </summary>
    private void ConstructPairing(IIdGenerator ids, Func<TimeConfidence> confidence, DataLocation location, BranchRoleSource branchRole)
    {
        pairing = new PairingService(
            writer,
            new BranchAuthorityKeyStore(location.KeyringFolder, DeviceKeyring),
            clock,
            confidence,
            ids,
            DeviceOrdinal,
            audit,
            SystemIdentity.SystemActorUid,
            SystemIdentity.AppVersion,
            Diagnostics,
            branchRole,
            new SystemKeyMaterial(),
            ReadOwnLicenceRelayAsync);
    }

    /// <summary>
    /// Ensures an authority for the current branch and publishes it.
    /// </summary>
    private void EnsureBranchAuthority()
    {
        BranchAuthority = EnsureAuthorityForCurrentBranch();
    }

    /// <summary>
    /// Opens the received pepper store in the keyring folder.
    /// </summary>
    private void ComposeReceivedPeppers(string keyringFolder, ref IReceivedPepperStore store)
    {
        receivedPeppers = new FileReceivedPepperStore(keyringFolder);
        store = receivedPeppers;
    }

    /// <summary>
    /// Builds the network setup page for its destination.
    /// </summary>
    private void ComposeNetworkScreen(NavigationDestination destination, ref Control screen)
    {
        // Any other destination leaves the screen unchanged.
        if (destination == NavigationDestination.SetupNetwork)
        {
            ComposeSetupNetworkPage(ref screen);
        }
    }

    /// <summary>
    /// The network setup page: the branch's computers, pairing, the sync state, conflicts and
    /// incidents, over the same branch services the background sync uses.
    /// </summary>
    private void ComposeSetupNetworkPage(ref Control screen)
    {
        var incidents = new SqliteSyncIncidentReview(writer);
        var page = new TalroVia.Presentation.Features.Lan.NetworkSetupPageViewModel(
            InterfaceLanguages,
            SetupNavigation,
            new BranchPresenceReader(new SqliteBranchDirectory(writer), peerDiscovery, BranchNetworkVerdict, clock),
            WriteOwnership,
            ProvenCoordinator,
            new ThisTillIdentity(writer, RefreshBranchAdvertisementAsync),
            new HostPairingOffers(this),
            new HostTillRemoval(this),
            new SqliteBranchStreams(writer),
            PendingWork,
            new FirewallReachabilityQuery(new WindowsFirewallInspector(), () => Environment.ProcessPath),
            new HostFirewallRepair(this),
            RegisterNamesOfThisBranch,
            Settings,
            SettingsAdministration,
            new Application.Settings.SettingScopeContext(BranchUid, RegisterUid, Permissions.UserUid),
            () => Permissions.BeginActionAs(),
            () => clock.Effective,
            new HostBranchSyncing(this),
            new HostSyncLogExport(incidents, Location.LogFolder, clock),
            new SqliteConflictReview(writer),
            sharedReconcile,
            incidents,
            () => ThisComputerNetwork.Describe() ?? string.Empty,
            new HostManualAddressProbe(this),
            SplitBrain,
            SettlementOperation,
            () => SystemIdentity.AppVersion,
            productPictureFetch,
            SharingRefusedAsync);
        screen = new TalroVia.Presentation.Features.Lan.NetworkSetupPageView { DataContext = page };
        _ = page.LoadAsync();
    }

    /// <summary>
    /// Whether the branch channel refused to start, read once the last switch-on's start has run
    /// (a start that failed counts as run).
    /// </summary>
    private async Task<bool> SharingRefusedAsync()
    {
        if (branchNetworkSwitchedOn is { } start)
        {
            await Task.WhenAny(start).ConfigureAwait(false);
        }
        return BranchChannelRefusalReason != BranchChannelRefusal.None;
    }

    /// <summary>
    /// Builds an in-window location editor.
    /// </summary>
    private void ComposeLocationSettings(Func<UserActor> actor, ref Func<Control> build)
    {
        // Each call of the builder creates a fresh view and view model.
        build = () => new LocationSettingsView(new LocationSettingsViewModel(
            InterfaceLanguages, Locations, BusinessConfiguration, actor, BranchUid, Permissions,
            () => StockPositions.ProductsHeldByLocation()));
    }

    /// <summary>
    /// Opens the audit reader and builds batch tracing and consignment search
    /// over it.
    /// </summary>
    private void ConstructBatchTrace(DataLocation location, IMonotonicTime monotonic)
    {
        // Batch traces read audit history through this separate reader, which is disposed on
        // teardown.
        auditReader = DatastoreReader.Open(location.DatastorePath, DatastoreRole.BackgroundReader, monotonic);
        BatchTraces = new SqliteBatchTraceStore(writer, new AuditQueryStore(auditReader), BusinessCalendar);
        FindConsignments = new FindConsignmentsOperation(BatchTraces, audit, BranchUid, RegisterUid);
        TraceBatch = new TraceBatchOperation(BatchTraces, audit, BranchUid, RegisterUid);
    }

    /// <summary>
    /// Safe to call when the trace was never built.
    /// </summary>
    private void DisposeBatchTrace()
    {
        auditReader?.Dispose();
    }

    /// <summary>
    /// Builds the transfer store and writer and every transfer operation.
    /// </summary>
    private void ConstructTransfers(IIdGenerator ids, Func<TimeConfidence> confidence)
    {
        Transfers = new SqliteTransferStore(writer, BaseCurrency);
        TransferWriter = new StockTransferService(
            StockMovementWriter, writer, NumberingSeries, StockedProducts, ProductNames, StockPositions,
            ids, clock, BusinessCalendar(), confidence, BranchUid, DeviceOrdinal, Operations, oplog,
            NegativeStockPolicyNow, SerialRecords);
        DispatchTransfer = new DispatchTransferOperation(
            TransferWriter, Locations, StockedProducts, ids, audit,
            () => InterfaceLanguages.Text(TransferStringKeys.InTransitLocation),
            BranchUid, RegisterUid);
        ReceiveTransfer = new ReceiveTransferOperation(TransferWriter, Transfers, audit, BranchUid, RegisterUid);
        ViewTransfers = new ViewTransfersOperation(Transfers, audit, BranchUid, RegisterUid);
        CreateTransfer = new CreateTransferOperation(TransferWriter, Locations, StockedProducts, audit, BranchUid, RegisterUid);
        AmendTransfer = new AmendTransferOperation(TransferWriter, Transfers, StockedProducts, audit, BranchUid, RegisterUid);
        CancelTransfer = new CancelTransferOperation(TransferWriter, Transfers, audit, BranchUid, RegisterUid);
        ApproveTransfer = new ApproveTransferOperation(TransferWriter, Transfers, audit, BranchUid, RegisterUid);
        DispatchPreparedTransfer = new DispatchPreparedTransferOperation(
            TransferWriter, Transfers, Locations, StockedProducts, BatchRecords, ids, audit,
            () => InterfaceLanguages.Text(TransferStringKeys.InTransitLocation),
            BranchUid, RegisterUid);
        TransferApprovalRuleSet = new SqliteTransferApprovalRuleStore(writer, clock, ids, BaseCurrency);
        TransferSummaries = new ViewTransferSummaryOperation(
            new SqliteTransferReportStore(writer, BaseCurrency), audit, BranchUid, RegisterUid);
    }

    /// <summary>
    /// Builds the stock count store, its count entry router and every stock
    /// count operation.
    /// </summary>
    private void ConstructStockCounts(IIdGenerator ids, Func<TimeConfidence> confidence)
    {
        StockCounts = new SqliteStockCountStore(
            writer, NumberingSeries, ids, clock, confidence, BusinessCalendar(), BaseCurrency, BranchUid, DeviceOrdinal);
        OpenStockCount = new OpenStockCountOperation(
            StockCounts, StockedProducts, StockPositions, ProductNames, BatchPositions, BatchRecords, ids, audit,
            () => BusinessCalendar().DayOf(Clock.Effective),
            () => Clock.Effective,
            BranchUid, RegisterUid);
        ApplyStockCount = new ApplyStockCountOperation(
            StockCounts, AdjustmentWriter, approverChecks, StockLedger, StockedProducts, audit, BaseCurrency, BranchUid, RegisterUid,
            new StockCountApplyWriter(
                AdjustmentWriter,
                new InTransactionAudit(ids, new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion))));
        FinishCounting = new FinishCountingOperation(StockCounts, audit, BranchUid, RegisterUid);
        Recount = new RecountOperation(StockCounts, audit, BranchUid, RegisterUid);
        MarkCountReviewed = new MarkCountReviewedOperation(StockCounts, audit, BranchUid, RegisterUid);
        CancelStockCount = new CancelStockCountOperation(StockCounts, audit, BranchUid, RegisterUid);
        // Entries are attributed to the signed-in user, none without one.
        CountEntry = new CountEntryRouter(
            BarcodeLookup, Products, StockCounts, StockedProducts,
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
            GtinFormLookup);
        SectionCount = new SectionCountOperation(StockCounts, audit, BranchUid, RegisterUid);
        AssignCounter = new AssignCounterOperation(StockCounts, audit, BranchUid, RegisterUid);
        ExportCountSheet = new ExportCountSheetOperation(StockCounts, audit, BranchUid, RegisterUid);
        ImportCountSheet = new ImportCountSheetOperation(StockCounts, CountEntry, StockedProducts, audit, BranchUid, RegisterUid);
    }

    /// <summary>
    /// Builds the customer credit ledger service with its default money
    /// accounts and business days, and attaches its other lines.
    /// </summary>
    private void ConstructKhata(IIdGenerator ids)
    {
        Khata = new KhataService(
            CustomerLedger, Customers, ids, clock, audit, BranchUid, RegisterUid, BaseCurrency,
            code => new MoneyAccountResolver(Accounts, BranchUid).DefaultFor(code)?.Uid,
            instant => BusinessCalendar().DayOf(instant));
        // Other ledger lines are attached after construction, reading from the writer.
        Khata.UseOtherLines(new SqliteCustomerOtherLines(writer, BaseCurrency));
    }
}
