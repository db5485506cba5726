using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Adapters.Cloud;
using TalroVia.Application.Backup;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Backup.FactoryReset;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    // Clean start when the business type changes: the outgoing type's seeded starter content is removed
    // under the system identity and the ways to pay it offered are switched off. Nothing is removed while
    // the shop's own records stand in the way, and the caller never fails: a refusal or an error comes
    // back as a message.
    private async Task<string> CleanOutgoingBusinessTypeSeedsAsync(
        BusinessType outgoing, BusinessType incoming, CancellationToken cancellationToken)
    {
        // A type with no code still needs a readable name in the messages below, so it shows as
        // "unspecified".
        var outgoingId = BusinessTypes.CodeOf(outgoing).Length > 0 ? BusinessTypes.CodeOf(outgoing) : "unspecified";
        var incomingId = BusinessTypes.CodeOf(incoming);
        try
        {
            var cleanup = new SqlitePristineShopCleanup(
                writer, new MaintenanceGuardScope(writer, clock, Ids, clockConfidence),
                DeviceOrdinal, BranchUid, SystemIdentity.AppVersion);
            // The refusal check runs before anything is planned or removed. A refusal means the
            // shop's own records stand in the way, and the starter content is left whole.
            var refusal = await cleanup.WhyNotAsync(cancellationToken).ConfigureAwait(false);
            if (refusal is not null)
            {
                // The message names the launch switches that give a clean shop for the incoming
                // type when this in-place clean start cannot.
                return FormattableString.Invariant($"Clean start skipped: {refusal}. The '{outgoingId}' starter content stays; run the ")
                    + FormattableString.Invariant($"launch script with -Reset -Confirm for a clean '{incomingId}' shop.");
            }

            // The label design preset codes are gathered apart from the plan and then set on a
            // copy of it with `with`. The planned request itself is not changed.
            var presetCodes = new List<string>();
            OutgoingLabelDesignPresetCodes(outgoing, incoming, presetCodes);
            // The plan is cut to what this edition has, through EditionFeatures.Has, so no feature
            // the edition lacks is touched.
            var request = BusinessTypeSeedRemoval.Plan(outgoing, incoming, EditionFeatures.Has) with
            {
                LabelDesignPresetCodes = presetCodes
            };
            // The reason text and the system actor go with the removal, so the change is
            // attributed to the developer switch and not to a signed-in user.
            var removed = await cleanup.RemoveAsync(
                    request,
                    FormattableString.Invariant(
                        $"developer launch switch: clean start, '{outgoingId}' to '{incomingId}'"),
                    SystemIdentity.SystemActorUid, cancellationToken)
                .ConfigureAwait(false);
            // RemoveAsync can still refuse after WhyNotAsync passed. In that case nothing else
            // follows.
            if (!removed.Removed)
            {
                return FormattableString.Invariant(
                    $"Clean start skipped: {removed.Refusal}. The '{outgoingId}' starter content stays.");
            }

            // Ways to pay are switched off only after the seeded rows were actually removed. A
            // refused or failed removal leaves the payment setup as it was.
            var paymentApplier = new BusinessTypePaymentApplier(
                PaymentMethods, ConfigurePaymentMethod, SaveRefundPolicy, RefundPolicySource);
            var paymentsOut = await paymentApplier
                .RevertAsync(PaymentPresetActor(), outgoing, incoming, cancellationToken).ConfigureAwait(false);

            // An empty count map still reads as a sentence. Otherwise each entry becomes "key
            // count", joined by commas.
            var done = removed.Counts.Count == 0
                ? "nothing of the type's seeded rows"
                : string.Join(", ", removed.Counts.Select(entry =>
                    FormattableString.Invariant($"{entry.Key} {entry.Value}")));
            return FormattableString.Invariant($"Clean start from '{outgoingId}': removed {done}; ways to pay switched off ")
                + FormattableString.Invariant($"{paymentsOut.MethodsEnabled}{(paymentsOut.StoreCreditEnabled ? ", store credit" : string.Empty)}")
                + FormattableString.Invariant($"{(paymentsOut.Refused ? " (one refused)" : string.Empty)}.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it as a cancellation. Every other error
            // is turned into a message, and this method does not throw for them.
            throw;
        }
        catch (Exception exception)
        {
            // Only the exception's type name and message reach the caller. The text says the shop
            // was left as it was.
            return FormattableString.Invariant(
                $"Clean start failed and was left as it was: {exception.GetType().Name}: {exception.Message}");
        }
    }

    // Developer seeding: a named sample catalogue.
    private void RunDevSampleCatalogue(string name, CancellationToken cancellationToken, ref Task<DevSeedOutcome> run)
    {
        run = SeedDevCatalogueAsync(name, cancellationToken);
    }

    // Developer publish of earlier variant splits.
    private void RunDevPublishEarlierVariantSplits(string value, CancellationToken cancellationToken, ref Task<DevSeedOutcome> run)
    {
        run = PublishEarlierVariantSplitsCoreAsync(value, cancellationToken);
    }

    public Task<DevSeedOutcome> PublishDevEarlierVariantSplitsAsync(string value, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(value);
        Task<DevSeedOutcome>? run = null;
        RunDevPublishEarlierVariantSplits(value, cancellationToken, ref run);
        // `run` stays null when this edition has nothing for the step to do. The null is reported
        // as NotInThisEdition and is not an error.
        return run ?? Task.FromResult(new DevSeedOutcome(DevSeedVerdict.NotInThisEdition,
            "This edition has no variants, so it has no variant splits to publish."));
    }

    public async Task<DevSeedOutcome> ApplyDevCountryAsync(string country, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(country);

        // The country presets are built in. A value that is no listed country code or name is a refusal,
        // not a guess.
        var presets = CountryPresets.Shipped;
        // Surrounding spaces are trimmed. A code is looked up first, then a name, and the name
        // match ignores case.
        var wanted = country.Trim();
        var preset = presets.Find(wanted)
                     ?? presets.All.FirstOrDefault(each => string.Equals(
                         each.Name, wanted, StringComparison.OrdinalIgnoreCase));
        // A preset found by code or name is still refused unless it is one of the listed presets.
        if (preset is null || !presets.IsListed(preset))
        {
            return new DevSeedOutcome(DevSeedVerdict.UnknownValue, FormattableString.Invariant($"'{country}' is not a listed country; the codes are ")
                + FormattableString.Invariant($"{string.Join(", ", presets.Listed.Select(each => each.Code))}."));
        }

        var profile = BusinessProfiles.Read();
        // A shop counts as onboarded when either the trading name or the legal name is non-blank.
        // A missing profile and a profile with two blank names are treated alike.
        if (profile is null || (string.IsNullOrWhiteSpace(profile.TradingName) && string.IsNullOrWhiteSpace(profile.LegalName)))
        {
            return new DevSeedOutcome(DevSeedVerdict.NotOnboarded,
                "No shop is onboarded in this data folder, so there is no country to change.");
        }

        var planner = new BusinessCountryPlanner(presets, Settings, BusinessHistory);
        var plan = planner.Plan(preset.Code);
        // The planner can still decline a preset that passed the listing check. This is reported
        // as an unknown value too.
        if (plan is null)
        {
            return new DevSeedOutcome(DevSeedVerdict.UnknownValue, FormattableString.Invariant(
                $"{preset.Name} is not a listed country."));
        }

        // Choosing the current country writes nothing.
        if (plan.SameCountry)
        {
            return new DevSeedOutcome(DevSeedVerdict.AlreadyApplied, FormattableString.Invariant(
                $"The shop is already in {preset.Name} ({preset.Code}); nothing was written."));
        }

        // The system identity is granted the settings, tax, receipt and hardware keys the change needs.
        var actor = DevSeedActor(
            TalroVia.Application.Security.Permissions.SettingsManage,
            TalroVia.Application.Security.Permissions.SettingsTax,
            PermissionKey.For("settings.receipt"),
            TalroVia.Application.Security.Permissions.SettingsHardware);
        // The currency change is acknowledged up front because no one is there to confirm it. The
        // currency comes from the plan, which can keep the old one once the shop has traded.
        var guarded = await ChangeBusinessCountry.InvokeAsync(actor,
            new BusinessCountryChange(preset.Code, plan.ResultingCurrency, ConsequenceAccepted: true),
            cancellationToken).ConfigureAwait(false);
        // The guard verdict is checked before Result is read.
        if (guarded.Verdict != GuardVerdict.Executed)
        {
            return new DevSeedOutcome(DevSeedVerdict.Refused, FormattableString.Invariant(
                $"The country was refused to the system identity ({guarded.Verdict})."));
        }

        // Result is present here only because the guard verdict was Completed.
        var outcome = guarded.Result!;
        return outcome.Verdict == BusinessCountryVerdict.Applied
            ? new DevSeedOutcome(DevSeedVerdict.Applied, FormattableString.Invariant($"Country set to {preset.Name} ({preset.Code}); the shop trades in {plan.ResultingCurrency}")
                + FormattableString.Invariant($"{(plan.CurrencyKept ? " (kept: it has traded)" : string.Empty)}."))
            : new DevSeedOutcome(DevSeedVerdict.Refused, FormattableString.Invariant(
                $"The country was not applied ({outcome.Verdict})."));
    }

    public async Task<DevSeedOutcome> ApplyDevBusinessTypeAsync(string code, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(code);

        // The edition check comes before parsing, so an edition without business types answers the
        // same for any code.
        if (!EditionFeatures.Has(Feature.BusinessType))
        {
            return new DevSeedOutcome(DevSeedVerdict.NotInThisEdition,
                "This edition has no business type (Setup > Business profile has no type tab).");
        }

        var type = BusinessTypes.Parse(code);
        // Unspecified is what an unknown code parses to, so it is refused and never applied.
        if (type is BusinessType.Unspecified)
        {
            return new DevSeedOutcome(DevSeedVerdict.UnknownValue, FormattableString.Invariant($"'{code}' is not a business type code; the codes are ")
                + FormattableString.Invariant($"{string.Join(", ", BusinessTypes.Choosable.Select(BusinessTypes.CodeOf))}."));
        }

        var profile = BusinessProfiles.Read();
        if (profile is null || (string.IsNullOrWhiteSpace(profile.TradingName) && string.IsNullOrWhiteSpace(profile.LegalName)))
        {
            return new DevSeedOutcome(DevSeedVerdict.NotOnboarded,
                "No shop is onboarded in this data folder, so there is no business profile to apply a type to.");
        }

        // The system identity is granted the settings, product-edit and receipt keys the type needs.
        var actor = DevSeedActor(
            TalroVia.Application.Security.Permissions.SettingsManage,
            TalroVia.Application.Security.Permissions.ProductEdit,
            PermissionKey.For("settings.receipt"));

        var presetApplier = new BusinessTypePresetApplier(Settings, SettingsAdministration, BranchUid);
        var vocabulary = businessTypeVocabulary;
        var catalogue = NewBusinessTypeCatalogueApplier();

        // Moving off a type removes its starter content first (see CleanOutgoingBusinessTypeSeedsAsync);
        // choosing the type the shop already has re-applies it instead.
        var outgoing = BusinessTypes.Parse(profile.Sector);
        // The outgoing type's content is cleaned before the new type is saved. The clean-start
        // message is kept for the result even when the cleanup refused or failed, and the type
        // change goes on regardless. Choosing the type already stored skips the cleanup.
        var cleanStart = outgoing == type
            ? string.Empty
            : await CleanOutgoingBusinessTypeSeedsAsync(outgoing, type, cancellationToken).ConfigureAwait(false);

        string detail;
        DevSeedVerdict verdict;
        if (outgoing != type)
        {
            // The type is changed through the same settings view model the Setup screen uses.
            var shop = new ShopSettingsViewModel(
                InterfaceLanguages, BusinessProfiles, Branches, BusinessConfiguration, presetApplier,
                vocabulary, () => actor, BranchUid, catalogueApplier: catalogue);
            var typeSaved = await shop.ChangeBusinessTypeAsync(type, cancellationToken).ConfigureAwait(false);
            if (!typeSaved)
            {
                // An empty status is replaced with a generic refusal so the message never ends
                // blank.
                return new DevSeedOutcome(DevSeedVerdict.Refused,
                    FormattableString.Invariant($"The business type was not written: {(shop.Status.Length > 0 ? shop.Status : "the operation refused it")}"));
            }

            verdict = DevSeedVerdict.Applied;
            detail = FormattableString.Invariant(
                $"Business type set to '{BusinessTypes.CodeOf(type)}'. {shop.Status} {cleanStart}").TrimEnd();
        }
        else
        {
            // Re-applying the stored type runs the three appliers directly, each under the same
            // actor.
            var preset = await presetApplier.ApplyAsync(actor, type, cancellationToken).ConfigureAwait(false);
            var added = await vocabulary.ApplyAsync(actor, type, cancellationToken).ConfigureAwait(false);
            var catalogued = await catalogue.ApplyAsync(actor, type, cancellationToken).ConfigureAwait(false);
            // "Anything written" counts settings, attributes, attribute values, categories and
            // brands. If all are zero, the result is AlreadyApplied.
            var anyWrite = preset.Written > 0 || added.Seeded.Count > 0 || added.ValuesSeeded > 0
                || catalogued.CategoriesAdded.Count > 0 || catalogued.BrandsAdded.Count > 0;
            // A refusal from any one of the three appliers decides the verdict, even when the
            // others wrote.
            verdict = (!preset.Permitted || !added.Permitted || !catalogued.Permitted) ? DevSeedVerdict.Refused
                : anyWrite ? DevSeedVerdict.Applied : DevSeedVerdict.AlreadyApplied;
            detail = FormattableString.Invariant($"Business type '{BusinessTypes.CodeOf(type)}' was already stored; settings written {preset.Written}, attributes added {added.Seeded.Count}, ")
                + FormattableString.Invariant($"values added {added.ValuesSeeded}, categories added {catalogued.CategoriesAdded.Count}, brands added {catalogued.BrandsAdded.Count}.");
        }

        // The device's own shelf label designs for the type.
        SeedGarmentLabelDesigns();

        // The type's starter content and its ways to pay.
        await SeedBusinessTypeContentAsync(cancellationToken).ConfigureAwait(false);
        await ApplyBusinessTypePaymentsAsync(cancellationToken).ConfigureAwait(false);

        return new DevSeedOutcome(verdict, detail);
    }

    // Developer seeding of a named sample catalogue; editions without the products import say so.
    public Task<DevSeedOutcome> SeedDevSampleCatalogueAsync(string name, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(name);
        Task<DevSeedOutcome>? run = null;
        RunDevSampleCatalogue(name, cancellationToken, ref run);
        return run ?? Task.FromResult(new DevSeedOutcome(DevSeedVerdict.NotInThisEdition,
            "This edition has no products import, so it has no sample catalogues."));
    }

    // A developer-only system actor carrying exactly the keys a seeding step needs and nothing else.
    private static UserActor DevSeedActor(params PermissionKey[] keys) => new(
        SystemIdentity.SystemActorUid,
        EffectivePermissionSet.Of(keys.Select(key => new KeyValuePair<PermissionKey, PermissionLimit>(key, PermissionLimit.Unbounded))),
        null);

    // Attach whole-document bulk edit to the goods received list.
    private void AttachGoodsReceivedBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.GoodsReceived);

    // The same whole-document seam for Procurement's PurchaseOrder list.
    private void AttachPurchaseOrderBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.PurchaseOrder);

    // The same whole-document seam for Procurement's PurchaseBill list.
    private void AttachPurchaseBillBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.PurchaseBill);

    // The same whole-document seam for Procurement's PurchaseReturn list.
    private void AttachPurchaseReturnBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.PurchaseReturn);

    // The same whole-document seam for Inventory's StockCount list.
    private void AttachStockCountBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.StockCount);

    // The same whole-document seam for Inventory's StockAdjustment list.
    private void AttachStockAdjustmentBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.StockAdjustment);

    // The same whole-document seam for Inventory's StockTransfer list.
    private void AttachTransferBulkEdit(DocumentBulkEditLink link) =>
        AttachDocumentBulkEdit(link, BulkEditDocumentKind.Transfer);

    // The factory reset store, composed once a data folder is open.
    public IFactoryResetStore? FactoryResetStore { get; internal set; }

    public static string PerUserFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelmeZo", "TalroVia");

    // The client the reachability probe falls back to when no shared cloud client is set; made once.
    private System.Net.Http.HttpClient? factoryResetHttpClient;

    private void ComposeFactoryResetStore(DataLocation location, DatastoreWriter datastore)
    {
        var cloudUrl = TalroVia.Adapters.Cloud.CloudEndpoint
            .Resolve(SystemIdentity.CloudApiBaseUrl, CloudEndpointOverride.Read());
        // A shared cloud client is used when one is set. Otherwise one client with the reachability
        // timeout is made on first use, kept, and disposed with the host.
        var httpClient = cloudHttpClient
            ?? (factoryResetHttpClient ??= new System.Net.Http.HttpClient { Timeout = ServerReachability.DefaultTimeout });
        var probe = new ServerReachability(httpClient, cloudUrl);

        FactoryResetStore = new TalroVia.Persistence.Backup.FactoryReset.FactoryResetStore(
            location, datastore, Scheduler,
            new DeviceKeyPairStore(location.KeyringFolder, DeviceKeyring), BranchRole,
            probe.IsReachableAsync,
            () => clock.SystemUtc,
            () => InterfaceLanguages.Language.Value,
            PerUserFolder(),
            () => (AnotherInstanceProbe ?? FactoryResetPreflight.AnotherInstanceRunning)());
    }

    // The another-instance probe the factory reset preflight consults; null = the shipped probe.
    public Func<bool>? AnotherInstanceProbe { get; set; }

    private void ReadTrialDaysLeftForReset(ref int? daysLeft)
    {
        // Days left on the trial: at least one while it runs, zero once expired, none otherwise.
        var standing = LicenceGate.Current;
        daysLeft = standing.Kind switch
        {
            LicenceStandingKind.TrialRunning => standing.TrialEnds is { } ends
                ? Math.Max(1, (int)Math.Ceiling((ends - EntitlementTime.Effective).TotalDays))
                : 1,
            LicenceStandingKind.TrialEnded => 0,
            _ => null
        };
    }

    // The survey half of a factory reset, composed on first use over the deferred store.
    public SurveyFactoryResetOperation SurveyFactoryReset =>
        surveyFactoryReset ??= new SurveyFactoryResetOperation(
            new DeferredFactoryResetStore(this), Audit, BranchUid, () => RegisterUid);

    // The factory reset itself, with the approver check, composed on first use over the deferred store.
    public FactoryResetOperation FactoryReset =>
        factoryReset ??= new FactoryResetOperation(
            new DeferredFactoryResetStore(this), approverVerification, DisplayNameOf, Audit, BranchUid,
            () => RegisterUid);

    // The Start-over panel. Null while nobody is signed in or the account lacks the permission.
    private StartOverPanelViewModel? ComposeStartOverPanel(bool compact = false)
    {
        // Both a signed-in user and the factory reset permission are required. Without either, no
        // panel is built.
        if (Permissions.UserUid is null
            || !Permissions.Has(TalroVia.Application.Security.Permissions.DataFactoryReset))
        {
            return null;
        }

        return new StartOverPanelViewModel(
            InterfaceLanguages, FormatterNow(),
            SurveyFactoryReset, FactoryReset,
            () => Permissions.UserUid is null ? null : Permissions.BeginActionAs(),
            () => App.RequestRestart(),
            ReadTrialDaysLeft, compact);
    }

    private int? ReadTrialDaysLeft()
    {
        int? daysLeft = null;
        // Wraps the ref-style reader as the Func the panel takes.
        ReadTrialDaysLeftForReset(ref daysLeft);
        return daysLeft;
    }

    public FundsGuidanceViewModel FundsGuidance =>
        fundsGuidance ??= ComposeFundsGuidance();

    private FundsGuidanceViewModel ComposeFundsGuidance() => new(
        InterfaceLanguages, FormatterNow())
    {
        PolicyNow = BelowZeroPolicyNow,
        PutMoneyInto = accountUid => AccountFunding.PutMoneyInAsync(accountUid),
        PutMoneyBlockedReason = () => Permissions.Has(TalroVia.Application.Security.Permissions.FinanceAccountManage)
            ? null
            : InterfaceLanguages.Text(MoneyFundingStringKeys.RefusedPermission)
    };

    // The Google sign-in; null when the build carries no OAuth client credential.
    public IGoogleSignIn? AccessGoogleSignIn { get; private set; }

    // The pending sign-in link the Google sign-in opened, so a later page can reach it.
    public IPendingSignInLink? AccessPendingSignInLink { get; private set; }

    private IGoogleSignIn? ComposeGoogleSignIn(IClock clock)
    {
        var source = new StampedGoogleClientSecretProvider();
        // Without a configured client secret no sign-in is composed, and both sign-in properties
        // stay null.
        if (!source.IsConfigured)
        {
            return null;
        }

        // A dedicated HTTP client for the sign-in.
        var googleClient = googleHttp = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        // A recording seam around the shell browser, so the pending link can be reached later.
        var recording = new SignInLinkRecordingBrowser(new ShellSystemBrowser());
        // The recording browser is published before the sign-in is built, so the pending link and
        // the sign-in always share it.
        AccessPendingSignInLink = recording;
        return AccessGoogleSignIn = new GoogleSignIn(
            googleClient, source, new SystemKeyMaterial(), clock, recording,
            null, true, SystemIdentity.GoogleClientId);
    }

    // ------------------------------------------------------------------
    // Background integrity checks
    // ------------------------------------------------------------------

    public IReadOnlyList<IntegrityFinding> BackgroundIntegrityFindings =>
        Volatile.Read(ref backgroundIntegrityFindings);

    private void StartIntegrityChecks()
    {
        // Only the first call starts the checks. Later calls return at once, even from other
        // threads.
        if (Interlocked.Exchange(ref integrityChecksStarted, 1) != 0)
        {
            return;
        }

        // The source is kept so StopIntegrityChecks can cancel the scheduled run.
        var cancel = new CancellationTokenSource();
        integrityChecksCancel = cancel;
        Scheduler.Run(RunIntegrityChecksWhenIdleAsync, cancel.Token);
    }

    private void StopIntegrityChecks()
    {
        // The exchange hands the source to exactly one caller, so it is cancelled and disposed
        // once. A second call, or a call before start, does nothing.
        var cancel = Interlocked.Exchange(ref integrityChecksCancel, null);
        if (cancel is null)
        {
            return;
        }

        cancel.Cancel();
        cancel.Dispose();
    }

    private bool SaleIsOnScreenForIntegrity()
    {
        // The cart is read once into a local, so the null check and the IsEmpty test apply to the
        // same instance.
        var cart = salesCart;
        return cart is not null && !cart.IsEmpty;
    }
}
