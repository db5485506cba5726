/*
 * Drives the program's background work against real data folders under the temp directory. Two
 * launched hosts pair over loopback and trade a product and a sale; a signed update feed is read
 * under a development override; and the scheduler, search catalogue, approval router, backup
 * restore, history purge and popularity reader are checked on their own. Launches go through the
 * same LaunchSequence and ApplicationHost.Bind the program uses, and Prepare runs before any host
 * service is touched. UI steps run under Avalonia's headless dispatcher, whose queued jobs
 * WaitAsync pumps between polls. Tests that make a folder delete it in a finally block, disposing
 * any host before its launch.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog;
using TalroVia.Application.Network;
using TalroVia.Application.Numbering;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Updates;
using TalroVia.Composition;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Features.Lan;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Tests;

/// <summary>The background jobs: the LAN switch and pairing between two computers, and the update check's development lever.</summary>
public sealed class BackgroundJobsTests
{
    /// <summary>The program's launch, with the device key the program itself makes, so the computer can pair.</summary>
    private static async Task<(string Folder, LaunchResult Launch, ApplicationHost Host)> LaunchWithDeviceKeyAsync()
    {
        // Each call gets its own folder from a fresh GUID in "N" form, 32 hex digits with no
        // dashes, so the two launches in the LAN test keep separate databases and keyrings.
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-lan-" + Guid.NewGuid().ToString("N"));
        // This one monotonic source goes to the clock, the launch options, Bind and the
        // BackgroundScheduler, so the launch and the running host take their timings from the same
        // readings.
        SystemMonotonicTime monotonic = new();
        SystemClock clock = new(monotonic, SystemIdentity.PlausibilityFloor);
        // The id generator is built on this clock and a system random source, and the launch and
        // the host are given the same instance.
        Uuid7Generator ids = new(clock, new SystemRandom());
        // The DeviceMaterial callback receives the resolved data location, so the key pair store
        // sits in that launch's own keyring folder; it loads the public key there or creates one,
        // and pairs it with a soft fingerprint computed from the machine's facts.
        LaunchResult launch = await new LaunchSequence(new LaunchOptions
        {
            LocationGuard = DataLocationGuard.ForThisMachine(),
            ConfiguredDataFolder = folder,
            Migrations = P0Migrations.All(),
            Clock = clock,
            Monotonic = monotonic,
            Ids = ids,
            AnchorEffectiveTime = clock.Anchor,
            PlausibilityFloor = SystemIdentity.PlausibilityFloor,
            DeviceMaterial = location => new DeviceMaterial(
                new DeviceKeyPairStore(location.KeyringFolder, new DpapiDeviceKeyring(location.KeyringFolder)).LoadOrCreatePublicKey(),
                SoftFingerprint.Compute(new EnvironmentMachineFacts())),
            AppVersion = SystemIdentity.AppVersion,
            SystemActorUid = SystemIdentity.SystemActorUid,
            SystemBranchUid = SystemIdentity.UnconfiguredBranchUid,
        }).RunAsync();
        // A launch that did not start leaves nothing to bind, so the test stops here instead of
        // failing later inside the host.
        Assert.True(launch.Started);
        // Bind wires the host to the launch's clock, monotonic time and ids, with a fresh
        // BackgroundScheduler, an alert sink and a null log; Prepare is then called before the
        // caller uses any service.
        ApplicationHost host = ApplicationHost.Bind(clock, monotonic, ids, new BackgroundScheduler(monotonic), launch, new LaunchAlertSink(), log: NullLog.Instance);
        host.Prepare();
        // The caller owns all three and must dispose the host, then the launch, and only then
        // delete the folder they use.
        return (folder, launch, host);
    }

    /// <summary>
    /// Polls done up to 200 times with 100 ms between tries, so it gives up after about 20 seconds
    /// plus the time the checks take. It returns false instead of throwing, which lets the caller's
    /// Assert attach its own message.
    /// </summary>
    private static async Task<bool> WaitAsync(Func<Task<bool>> done)
    {
        for (int i = 0; i < 200; i++)
        {
            // Running the UI thread's queued jobs before each check lets continuations posted to
            // the headless dispatcher finish; without it, a check that waits on a page update
            // could sit out the whole 20 seconds.
            Dispatcher.UIThread.RunJobs();
            // done is awaited, so a check can do asynchronous work of its own on each try, such as
            // a sync pass or a pairing offer.
            if (await done()) return true;
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Two full launches in separate folders act as master and till on this one machine and talk
    /// over the loopback address.
    /// </summary>
    [AvaloniaFact]
    public async Task The_LAN_switch_is_saved_with_its_confirmation_a_second_computer_joins_and_a_product_and_a_sale_cross()
    {
        var (masterFolder, masterLaunch, master) = await LaunchWithDeviceKeyAsync();
        var (tillFolder, tillLaunch, till) = await LaunchWithDeviceKeyAsync();
        try
        {
            // Signs in the owner, adds a register named Till on that host's branch, and returns
            // the owner's uid, which the till side later uses as the cashier for its sale.
            Guid SignInOwnerAtItsTill(ApplicationHost host)
            {
                Guid owner = StartTests.SignInOwner(host);
                host.Registers.Add(new TalroVia.Application.Settings.Register { Uid = Guid.NewGuid(), BranchUid = host.BranchUid, Name = "Till" });
                return owner;
            }

            SignInOwnerAtItsTill(master);
            using TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            master.BranchChannelPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // ComposeStartupScreen hands each control it shows to shown.Add, and navigation keeps
            // adding to the list, so shown[^1] is the page currently on screen.
            List<Control> shown = [];
            master.ComposeStartupScreen(shown.Add);
            var shell = master.ComposeShell();
            shell.ApplyPermissions(master.Permissions);
            shell.NavigateTo(NavigationDestination.SetupNetwork);
            // A real window at 1280 by 800 hosts the page so its logical tree and bindings are
            // built; the view model is then found by walking the page's logical descendants for a
            // NetworkSetupPageViewModel data context.
            Window window = new() { Width = 1280, Height = 800, Content = shown[^1] };
            window.Show();
            window.UpdateLayout();
            NetworkSetupPageViewModel page = shown[^1].GetSelfAndLogicalDescendants()
                .OfType<Control>().Select(control => control.DataContext).OfType<NetworkSetupPageViewModel>().First();
            // The page reads its computers when it opens: this computer heads it as the master.
            await StartTests.Until(() => page.Master is { IsThisComputer: true });

            // The switch asks first (the setting is Notable); declining puts it back and saves nothing.
            page.WorkWithOthers = true;
            // Turning the switch on opens a confirmation dialog instead of saving at once.
            Assert.True(page.IsSwitchOpen);
            page.SwitchDialog!.CancelCommand.Execute(null);
            // Cancelling puts WorkWithOthers back to false.
            Assert.False(page.WorkWithOthers);
            page.WorkWithOthers = true;
            // Confirming saves the setting in the background, so the next step polls the effective
            // value instead of reading it once.
            page.SwitchDialog!.ConfirmCommand.Execute(null);
            // The scope names the master's branch and register; Effective takes it by ref, which
            // is why it is held in a local. page.Notice is the failure message, so a timeout shows
            // what the page reported.
            var scope = new SettingScopeContext(master.BranchUid, master.RegisterUid, null);
            Assert.True(await WaitAsync(() => Task.FromResult(master.Settings.Effective(SettingsCatalog.BranchNetworkEnabled, ref scope).Value)), page.Notice);

            // The founded shop's branch is the one its records carry: the channel listens and a pairing is offered.
            PairingOffer? offer = null;
            // The && short-circuits, so no pairing offer is asked for until the branch channel
            // reports a status; the assignment inside the lambda keeps the offer that ended the
            // wait for the join below.
            Assert.True(await WaitAsync(async () => master.BranchChannelStatus is not null && (offer = await master.OfferPairingAsync()) is not null));
            // A host with no stored branch would give Guid.Empty here and fail the next check; the
            // founded shop's branch is expected to be the unconfigured branch uid.
            Guid branch = await master.BranchIdentity.CurrentAsync() ?? Guid.Empty;
            Assert.Equal(SystemIdentity.UnconfiguredBranchUid, branch);

            // The till joins with the master's device uid, the branch, the ordinal 1 and the name
            // Master, the loopback address, the channel port found above, and the code from the
            // master's offer.
            BranchJoinOutcome joined = await till.JoinBranchAsync(
                new UnpairedPeer(masterLaunch.DeviceUid!.Value, branch, 1, "Master", "127.0.0.1", master.BranchChannelPort), offer!.Code);
            Assert.Equal(BranchJoinVerdict.Joined, joined.Verdict);
            // The peer record for the master carries ordinal 1, and the ordinal the till is given
            // must come after it.
            Assert.True(joined.Ordinal > 1);
            // After joining, the till reports the master's branch as its own.
            Assert.Equal(branch, await till.BranchIdentity.CurrentAsync());

            // The till switches its network on (its channel on the port the system gives, as the program runs it):
            // the sweeps find each other, the master's product reaches the till and the till's sale reaches the master.
            Guid cashier = SignInOwnerAtItsTill(till), shelf = Guid.NewGuid();
            // The till's switch is set through the settings service instead of its page, at
            // register scope for the till's register, with the last argument (ConsequenceAccepted)
            // true, and the change must come back Applied.
            Assert.Equal(SettingChangeVerdict.Applied, (await till.SettingsAdministration.ChangeAsync(till.Permissions.BeginActionAs(), new SettingChange(
                SettingsCatalog.BranchNetworkEnabled.Id, SettingScope.Register, till.RegisterUid!.Value, SettingValue.FromFlag(true), true))).Result.Verdict);
            // The product is created on the master only; the till can see it only by syncing.
            Guid product = (await master.Catalog.Create.InvokeAsync(master.Permissions.BeginActionAs(), new NewProduct
                { Name = "Basmati Rice 5kg", Price = Money.FromDecimal(100m, master.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            // Each try runs a sync pass from the till and succeeds once a pass reports something
            // up to date and the product is in the till's stocked products.
            Assert.True(await WaitAsync(async () => (await till.SyncNowAsync()).UpToDate > 0 && till.StockedProducts.Find(product) is not null));

            // The sale needs a location and a numbering series on the till. The SaleInvoice series
            // has prefix T2-, width 6 and no reset, so its first number is T2- followed by 1
            // padded to six digits: T2-000001.
            till.Locations.Add(new TalroVia.Application.Settings.Location { Uid = shelf, BranchUid = till.BranchUid, Name = "Shop floor" });
            till.NumberingSeries.Add(new NumberingSeriesDefinition { Uid = Guid.NewGuid(), DocumentType = NumberedDocumentType.SaleInvoice,
                BranchUid = till.BranchUid, BranchCode = "T2", Prefix = "T2-", PaddedWidth = 6, ResetPeriod = NumberingResetPeriod.Never });
            // One piece at 100 in the base currency, measured in the base unit the till now holds
            // for the synced product.
            CartLineInput line = new() { Id = 1L, ProductUid = product, ProductName = "Basmati Rice 5kg", UnitPrice = Money.FromDecimal(100m, till.BaseCurrency),
                Quantity = Quantity.FromDecimal(1m, till.StockedProducts.Find(product)!.Value.BaseUnit) };
            // The calculated cart supplies both the totals the payment opens with and the per-line
            // result the sale draft needs, with round-off off and the other options left at their
            // defaults.
            CartCalculation cart = CartCalculator.Recalculate([line], till.BaseCurrency, default, RoundOffPolicy.None, default, default);
            var payment = (await till.PaymentOpen.InvokeAsync(till.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            // Tendering exactly the total leaves no balance due and no change to give.
            payment.Tender(payment.Totals.Total);
            // The draft ties the confirmed payment, the cart totals and the single line to the
            // shelf location and the till's branch and register, and the owner signed in at the
            // till finalises it as cashier.
            SaleFinalisationResult sale = await till.SaleFinalisation.FinaliseAsync(new SaleDraft
            {
                Lines = [new SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = shelf, BranchUid = till.BranchUid, RegisterUid = till.RegisterUid.Value,
            }, cashier);
            Assert.Equal(SaleFinalisationVerdict.Completed, sale.Verdict);
            // The master syncs until the sale arrives; the business number it shows is the one the
            // till's series gave, which shows the till's numbering travels with the sale.
            Assert.True(await WaitAsync(async () => (await master.SyncNowAsync()).UpToDate > 0 && master.SaleHistory.Find(sale.DocumentUid) is not null));
            Assert.Equal("T2-000001", master.SaleHistory.Receipt(sale.DocumentUid).BusinessNumber);
            window.Close();
        }
        finally
        {
            // Hosts go before their launches, and both go before the folders they use are deleted.
            master.Dispose();
            till.Dispose();
            masterLaunch.Dispose();
            tillLaunch.Dispose();
            Directory.Delete(masterFolder, recursive: true);
            Directory.Delete(tillFolder, recursive: true);
        }
    }

    /// <summary>
    /// No host is launched here: the feed, its signature and the staging folder all live in one
    /// temp folder.
    /// </summary>
    [Fact]
    public async Task The_update_lever_points_a_development_build_at_a_signed_appcast_and_a_production_build_ignores_it()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-feed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // A fresh Ed25519 key pair for each run; its private half signs the feed, and its
            // public half, base64 encoded, is given through the key variable.
            Ed25519PrivateKeyParameters key = new(new SecureRandom());
            string appcast = Path.Combine(folder, "appcast.xml");
            // The feed carries one item, version 1.3.0.
            string xml = """
                <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
                  <channel><item><enclosure url="https://dl.vendor.example/basic/stable/TalroVia-1.3.0-setup.exe" length="10"
                      sparkle:version="1.3.0" sparkle:signature="c2lnbmF0dXJl" /></item></channel>
                </rss>
                """;
            // The signature covers the UTF-8 bytes of exactly the xml text written below, so any
            // later edit to the file no longer matches it.
            Ed25519Signer signer = new();
            signer.Init(true, key);
            byte[] payload = Encoding.UTF8.GetBytes(xml);
            signer.BlockUpdate(payload, 0, payload.Length);
            await File.WriteAllTextAsync(appcast, xml);
            // The detached signature is written beside the appcast as base64 text, in a file named
            // with NetSparkleUpdateCheck.SignatureFileExtension appended.
            await File.WriteAllTextAsync(appcast + NetSparkleUpdateCheck.SignatureFileExtension, Convert.ToBase64String(signer.GenerateSignature()));
            // The dictionary's GetValueOrDefault is passed as the variable lookup, so any name not
            // set here reads as null.
            Dictionary<string, string> environment = new()
            {
                ["BRARIVAN_UPDATE_APPCAST_URL"] = appcast,
                ["BRARIVAN_UPDATE_PUBLIC_KEY"] = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()),
            };

            // With the same variables set, a Production build gets no override.
            Assert.Null(UpdateFeedOverride.Read("Production", environment.GetValueOrDefault));
            // A Development build gets both the appcast path and the key set from the same
            // variables.
            var feed = UpdateFeedOverride.Read("Development", environment.GetValueOrDefault)!.Value;
            // The check runs as installed version 1.2.0 on the Basic channel, staging into a
            // subfolder, so the feed's 1.3.0 counts as newer.
            NetSparkleUpdateCheck check = new(feed.Keys, "1.2.0", Path.Combine(folder, "staging"), new UpdateChannel(ProductEdition.Basic),
                appcastUrl: feed.AppcastUrl);
            UpdateCheckReport report = await check.CheckAsync();
            Assert.Equal(UpdateCheckVerdict.UpdateAvailable, report.Verdict);
            Assert.Equal("1.3.0", report.Offer!.Version);

            // The file is rewritten with another version while the signature file still holds the
            // old signature, so verification fails and the check reports Untrusted instead of
            // offering 9.9.0.
            await File.WriteAllTextAsync(appcast, xml.Replace("1.3.0", "9.9.0"));
            Assert.Equal(UpdateCheckVerdict.Untrusted, (await check.CheckAsync()).Verdict);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_periodic_job_outlasting_the_scheduler_s_disposal_ends_without_taking_the_program_down()
    {
        using ManualResetEventSlim running = new(), release = new();
        // running tells the test the job body has started; release keeps the body blocked until
        // after the scheduler is disposed.
        BackgroundScheduler scheduler = new(new SystemMonotonicTime());
        // await using disposes the job handle when the test ends, after the scheduler itself has
        // been disposed.
        await using IAsyncDisposable job = scheduler.SchedulePeriodic(TimeSpan.FromMilliseconds(10), _ =>
        {
            running.Set();
            // Blocks inside the scheduled job so that disposal finds it still running.
            release.Wait();
            return Task.CompletedTask;
        });
        // Waits up to 10 seconds for the first run to start; if Dispose ran before it, the overlap
        // this test needs would not happen.
        Assert.True(running.Wait(TimeSpan.FromSeconds(10)));
        // Disposal waits two seconds for the job, then returns; the job ends after, and the pump with it.
        scheduler.Dispose();
        // The job is let go only after Dispose has returned, so it finishes with the scheduler
        // already gone.
        release.Set();
        // Half a second for the job and the pump to wind down; nothing is asserted, and the test
        // passes if nothing thrown from them ends the process in that time.
        await Task.Delay(500);
    }

    /// <summary>
    /// A search source with no name terms, no product states and no popularity, so the catalogue
    /// builds from empty input.
    /// </summary>
    private sealed class NoProducts : TalroVia.Application.Catalog.Search.ISearchCatalogueSource
    {
        public IReadOnlyList<TalroVia.Application.Catalog.Search.SearchTermRow> ReadNameTerms() => [];
        public IReadOnlyList<TalroVia.Application.Catalog.Search.ProductSearchState> ReadProductStates() => [];
        public IReadOnlyDictionary<Guid, int> ReadPopularity(int days) => new Dictionary<Guid, int>();
    }

    [Fact]
    public void A_search_term_edit_after_start_leaves_the_catalogue_behind_until_the_rebuild_lands()
    {
        // The test keeps the SearchTermsChanged it hands the host so it can raise the change
        // itself.
        TalroVia.Application.Catalog.Search.SearchTermsChanged changed = new();
        using TalroVia.Application.Catalog.Search.SearchCatalogueHost catalogue = new(new NoProducts(), changed, TimeProvider.System, NullLog.Instance);
        catalogue.Start();
        // Raised after Start, the change marks the catalogue behind at once, before any rebuild
        // has finished.
        changed.Raise();
        Assert.True(catalogue.IsBehind);
        // SpinUntil polls for up to 10 seconds until the rebuild has landed: the catalogue is no
        // longer behind and has a current build.
        Assert.True(SpinWait.SpinUntil(() => !catalogue.IsBehind && catalogue.Current is not null, TimeSpan.FromSeconds(10)));
    }

    /// <summary>Runs <paramref name="work"/> over a prepared host on a fresh folder, and clears the folder after.</summary>
    private static async Task OnFreshHostAsync(Func<ApplicationHost, string, Task> work)
    {
        // StartTests.LaunchAsync gives back the folder, the launch and the host; Prepare is called
        // here so every test passed in gets a ready host.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            // work receives the host and its folder; some tests use the folder to open the
            // database file or look for files in it.
            await work(host, folder);
        }
        finally
        {
            // The host is disposed before the launch, and both before the folder is deleted.
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public Task A_shared_pass_with_a_teammate_that_cannot_be_reached_is_declined()
        => OnFreshHostAsync(async (host, folder) =>
        {
            // The advertised peer is given this host's branch, or Guid.Empty if the host reports
            // none.
            Guid branch = await host.BranchIdentity.CurrentAsync() ?? Guid.Empty;
            // The peer has a new device uid and a loopback address on port 9 that nothing in this
            // test serves, and it is marked as entered by manual address.
            DiscoveredPeer gone = new(new PeerAdvertisement(branch, Guid.NewGuid(), 2, 1, 9, "Till"), "127.0.0.1:9", PeerSource.ManualAddress);
            // A join-time reconcile of the shared data over the one peer that cannot be reached
            // must come back refused with CoordinatorDeclined.
            var outcome = await host.ReconcileSharedDatasetAmongAsync([gone], TalroVia.Sync.SharedReconcileReason.Join);
            Assert.Equal(TalroVia.Sync.ReplicationRefusalReason.CoordinatorDeclined, outcome.Refusal);
        });

    [AvaloniaFact]
    public Task An_approval_prompt_closes_when_its_caller_gives_up_and_never_opens_for_one_that_already_has()
        => OnFreshHostAsync(async (host, folder) =>
        {
            // The router is given the host's interface languages and this page as the surface
            // whose gate it opens.
            PageApprovals page = new();
            ApprovalPromptRouter router = new(() => host.InterfaceLanguages, () => page);
            // A register-close request that asks for the RegisterClose permission, with 0 as its
            // amount, for the register named Till.
            ApprovalRequest request = new(ApprovableOperation.RegisterClose, TalroVia.Application.Security.Permissions.RegisterClose,
                TalroVia.Application.Security.Permissions.RegisterClose, 0, null, null, "Till");
            using CancellationTokenSource leaving = new();
            // Not awaited yet: the gate must be open while the caller is still waiting for an
            // answer.
            Task<ApprovalCredential?> asked = router.RequestAsync(request, leaving.Token);
            Assert.True(page.Gate.IsOpen);
            // The caller gives up: the pending request resolves to null and the prompt closes.
            leaving.Cancel();
            Assert.Null(await asked);
            Assert.False(page.Gate.IsOpen);
            // With the token already cancelled, a new request returns null and a confirmation
            // returns false, and the gate stays shut through both.
            Assert.Null(await router.RequestAsync(request, leaving.Token));
            Assert.False(await router.ConfirmAsync(request, leaving.Token));
            Assert.False(page.Gate.IsOpen);
        });

    [AvaloniaFact]
    public Task A_backup_is_restored_through_the_Start_button_and_its_typed_confirmation()
        => OnFreshHostAsync(async (host, folder) =>
        {
            // The shop is seeded before the backup page opens.
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupBackup);
            // The window's content is set to the page just shown so it is laid out and its buttons
            // exist in the visual tree.
            window.Content = shown[^1];
            window.UpdateLayout();
            BackupSettingsViewModel backup = shown[^1].GetSelfAndLogicalDescendants().OfType<Control>()
                .Select(control => control.DataContext).OfType<BackupSettingsViewModel>().First();
            // A backup must be taken for the page's list of choices to hold one to restore.
            Assert.NotNull(await backup.TakeAsync());
            backup.SelectedChoice = backup.Choices[0];
            // CanRestore becomes true only after the choice is taken in, so it is polled.
            await StartTests.Until(() => backup.CanRestore);

            // Start asks first: the wizard stays on its first step, its buttons in place, until the word is typed.
            shown[^1].GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PrimaryActionButton")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Clicking Start opens the restore wizard on its confirmation with its action buttons
            // still shown, instead of restoring straight away.
            Assert.True(backup.IsRestoreOpen && backup.ShowWizardActions);
            // The confirmation is given the typed word RESTORE before it is confirmed.
            backup.Confirm!.TypedWord = "RESTORE";
            backup.Confirm.ConfirmCommand.Execute(null);
            // The second lambda supplies RestoreStatus as the message if the wait times out.
            await StartTests.Until(() => backup.IsDone, () => backup.RestoreStatus);
            // The restore is left pending: the check is for a restore.pending marker in the data
            // folder.
            Assert.True(File.Exists(Path.Combine(folder, "restore.pending")));
            window.Close();
        });

    [AvaloniaFact]
    public Task A_history_clean_up_before_the_cost_job_posts_the_old_sale_s_cost_first_and_the_books_agree()
        => OnFreshHostAsync(async (host, folder) =>
        {
            await StartTests.SeedShopAsync(host);
            // The branch's first location is the floor where the opening stock and the sale are
            // held.
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid;
            // Selling at 1,500 with a cost price of 1,200 gives the sale a cost of goods for the
            // books to carry.
            Guid rice = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Basmati Rice 5kg",
                Price = Money.FromDecimal(1500m, host.BaseCurrency), CostPrice = Money.FromDecimal(1200m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            Unit piece = host.StockedProducts.Find(rice)!.Value.BaseUnit;
            // Three pieces of opening stock give the one-piece sale stock to draw from.
            await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor,
                TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty, [new TalroVia.Domain.Inventory.AdjustmentLineRequest(rice, Quantity.FromDecimal(3m, piece))]));
            CartLineInput line = new() { Id = 1L, ProductUid = rice, ProductName = "Basmati Rice 5kg", UnitPrice = Money.FromDecimal(1500m, host.BaseCurrency), Quantity = Quantity.FromDecimal(1m, piece) };
            CartCalculation cart = CartCalculator.Recalculate([line], host.BaseCurrency, default, RoundOffPolicy.None, default, default);
            var payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            // One piece, paid in full, must finalise as Completed before its dates are moved back.
            Assert.Equal(SaleFinalisationVerdict.Completed, (await host.SaleFinalisation.FinaliseAsync(new SaleDraft
            {
                Lines = [new SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = floor, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value)).Verdict);

            // The stock and the sale are moved three days back, as if sold then and the cost job had not run since.
            SQLitePCL.raw.sqlite3_open(Path.Combine(folder, "talrovia.db"), out SQLitePCL.sqlite3 db);
            // The database is opened directly through SQLitePCL to move history behind the host's
            // back. In each of the four tables the business day moves back 3 and occurred_at_utc
            // moves back 259,200,000,000, which is 3 × 86,400 seconds counted in microseconds, so
            // both columns shift by the same three days; sqlite3_exec returns 0 on success.
            foreach (string table in new[] { "stock_ledger", "sale", "adjustment_document", "financial_ledger" })
                Assert.Equal(0, SQLitePCL.raw.sqlite3_exec(db, $"UPDATE {table} SET business_day = business_day - 3, occurred_at_utc = occurred_at_utc - 259200000000;"));
            // The raw handle is closed before the host works on the database again.
            db.Dispose();
            // A manual backup is taken before the purge runs.
            await host.TakeBackup.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Backup.BackupRequest(TalroVia.Application.Backup.BackupTrigger.Manual));
            // The purge removes history before yesterday, which now takes in the backdated sale,
            // and is given the typed word DELETE and a password as its confirmation.
            var purge = await host.PurgeHistory.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Backup.PurgeHistoryRequest(
                DateOnly.FromDateTime(DateTime.Now).AddDays(-1), "DELETE", "correct-horse-9".AsMemory()));
            // On failure the message shows the verdict and its detail.
            Assert.True(purge.Result.Purged, purge.Result.Verdict + " " + purge.Result.Detail);
            // The books check runs on demand; a null result fails the pattern, and otherwise the
            // message lists the totals above zero, the ones that did not agree.
            var books = host.BooksCheck.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand);
            Assert.True(books is { IsClean: true, InventoryCompared: true }, string.Join(", ", books?.Totals.Where(each => each.Value > 0).Select(each => each.Key) ?? []));
        });

    [AvaloniaFact]
    public Task A_development_build_checking_for_updates_says_it_is_not_a_release_build()
        => OnFreshHostAsync(async (host, folder) =>
        {
            StartTests.SignInOwner(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.Help);
            // The Help page is the shown control itself, and its data context must be a
            // HelpViewModel.
            HelpViewModel help = Assert.IsType<HelpViewModel>(shown[^1].DataContext);
            await help.Update.CheckAsync();
            // The hero title is compared with the localised text for UpdateNotARelease, read
            // through the host's languages, so the test holds in whichever language is set.
            Assert.Equal(host.InterfaceLanguages.Text(HelpStringKeys.UpdateNotARelease), help.Update.HeroTitle);
            window.Close();
        });

    [AvaloniaFact]
    public Task Escape_in_a_dialog_the_shell_shows_asks_that_dialog_to_close()
        => OnFreshHostAsync(async (host, folder) =>
        {
            StartTests.SignInOwner(host);
            // A real ShellWindow over the composed shell, because ShowModal and key handling
            // belong to the window.
            ShellWindow window = new(host.ComposeShell());
            window.Show();
            Button inside = new() { Content = "Check now" };
            ModalSurface surface = new() { Header = "Activate", Content = inside };
            bool dismissed = false;
            // The flag records a DismissRequested routed event reaching the surface.
            surface.AddHandler(ModalHost.DismissRequestedEvent, (_, _) => dismissed = true);
            window.ShowModal(surface);
            window.UpdateLayout();
            // Focus sits on a control inside the dialog, so the Escape press starts from within
            // it.
            inside.Focus();
            // The headless KeyPress sends Escape with no modifiers to the focused element.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.True(dismissed);
            window.Close();
        });

    [AvaloniaFact]
    public Task Search_popularity_counts_a_sold_product_beside_an_item_sold_off_the_list()
        => OnFreshHostAsync(async (host, folder) =>
        {
            await StartTests.SeedShopAsync(host);
            Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
                { Name = "Green Tea", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Type = ProductType.NonStocked })).Result.ProductUid;
            Unit piece = host.StockedProducts.Find(product)!.Value.BaseUnit;
            // The second line has Guid.Empty as its product: an item sold off the list at 50, next
            // to the listed product at 100.
            CartLineInput[] lines =
            [
                new() { Id = 1L, ProductUid = product, ProductName = "Green Tea", UnitPrice = Money.FromDecimal(100m, host.BaseCurrency), Quantity = Quantity.FromDecimal(1m, piece) },
                new() { Id = 2L, ProductUid = Guid.Empty, ProductName = "Tea cup", UnitPrice = Money.FromDecimal(50m, host.BaseCurrency), Quantity = Quantity.FromDecimal(1m, piece) },
            ];
            CartCalculation cart = CartCalculator.Recalculate(lines, host.BaseCurrency, default, RoundOffPolicy.None, default, default);
            var payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            Guid shelf = Guid.NewGuid();
            // A new location is added on the host's branch for the sale.
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = shelf, BranchUid = host.BranchUid, Name = "Shop floor" });
            SaleFinalisationResult sale = await host.SaleFinalisation.FinaliseAsync(new SaleDraft
            {
                Lines = [new SaleDraftLine(lines[0], cart.Lines[0], false), new SaleDraftLine(lines[1], cart.Lines[1], false)],
                Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = shelf, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            Assert.Equal(SaleFinalisationVerdict.Completed, sale.Verdict);
            // The host is disposed before a DatastoreWriter of the test's own opens the same
            // database file.
            host.Dispose();

            // The catalogue's own source over the stored sales: the product counts once, the off-list line is left out.
            using DatastoreWriter writer = DatastoreWriter.Start(Path.Combine(folder, "talrovia.db"));
            // The source is given tomorrow as its current date and asked for the last 90 days, so
            // today's sale falls inside the window.
            var popularity = new SqliteSearchCatalogueSource(writer, () => DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1)).ReadPopularity(90);
            // Exactly one entry: the listed product with a count of 1, the off-list line left out.
            Assert.Equal(KeyValuePair.Create(product, 1), Assert.Single(popularity));
        });
}
