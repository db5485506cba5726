using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.Features.PriceLists;
using TalroVia.Presentation.Features.Promotions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Fetches a document from a neighbouring till over the branch channel. When no
    /// connection can be made, nothing is fetched.
    /// </summary>
    private sealed partial class PeerDocuments : IDocumentFetch
    {
        public PeerDocuments(BranchChannel channel, NetworkEndpoint endpoint, Guid branch, Func<Guid, bool> revoked)
        {
            this.channel = channel;
            this.endpoint = endpoint;
            this.peerUid = branch;
            this.isCurrent = revoked;
        }

        public async System.Threading.Tasks.Task<DocumentChunk?> FetchAsync(DocumentRequest request, CancellationToken cancellationToken)
        {
            // A null outcome and an outcome without a connection are treated the same way: nothing
            // is fetched. The revoked predicate is passed through to the channel as it stands.
            ChannelOutcome? outcome = await channel.ConnectAsync(endpoint, peerUid, isCurrent, cancellationToken).ConfigureAwait(false);
            PeerConnection? connection = outcome?.Connection;
            if (connection is null)
            {
                return null;
            }

            // The connection is disposed once the single fetch finishes or throws, so each request
            // opens and closes its own connection.
            await using (connection.ConfigureAwait(false))
            {
                return await new PeerDocumentFetch(connection)
                    .FetchAsync(request, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Status chip for branch sync. When the branch networking toggle is off, the chip
    /// does not appear at all — there is no supervised service to watch.
    /// </summary>
    private sealed class SyncStatusChipSource(ApplicationHost host) : IStatusChipSource
    {
        private readonly long startedAtTicks = Environment.TickCount64;
        private DateTimeOffset? waitingSince;
        private bool lastWasReview;

        public string Key => "sync";

        public bool CanActivate => true;

        public StatusChipReading Read()
        {
            SettingScopeContext scope = new(host.BranchUid, host.RegisterUid, null);
            // The chip is hidden whenever the branch networking setting is off for this branch and
            // register. The waiting age is cleared so that turning the setting back on starts a
            // fresh count.
            if (!host.Settings.Effective(SettingsCatalog.BranchNetworkEnabled, scope).Value)
            {
                waitingSince = null;
                return StatusChipReading.Hidden;
            }

            // Neighbouring devices that are authorised pull the indicator out of
            // hiding. "This terminal" does not count: finding yourself on the list
            // proves nothing about anyone else.
            BranchPresence presence = new BranchPresenceReader(
                    new SqliteBranchDirectory(host.writer),
                    host.peerDiscovery,
                    () => host.BranchNetwork,
                    host.clock)
                .Read();
            // Only authorised devices other than this one count. Connected or not does not matter
            // here; reachability is judged later, for the Master only.
            bool anyoneElse = presence.Devices.Any(row =>
                !row.Device.IsThisDevice && row.Device.Authorisation == DeviceAuthorisation.Authorised);
            if (!anyoneElse)
            {
                // Cleared rather than left stale.
                waitingSince = null;
                return StatusChipReading.Hidden;
            }

            ILocaliser language = host.InterfaceLanguages;
            DateTimeOffset at = host.clock.SystemUtc;

            // Problems first: unacknowledged sync incidents make the chip red.
            int between = new SqliteSyncIncidentReview(host.writer).Unacknowledged(100).Count;
            // This flag is stored so ActivateAsync can route the click by what the chip last
            // showed. It is set only when the read reaches this point; a hidden chip leaves the
            // previous value in place.
            lastWasReview = between > 0;
            if (between > 0)
            {
                return new StatusChipReading(
                    true,
                    FluentIcons.Common.Symbol.Alert,
                    language.Plural(
                        StatusChipStringKeys.SyncReview,
                        between,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        { ["count"] = between.ToString(System.Globalization.CultureInfo.CurrentCulture) }),
                    language.Text(StatusChipStringKeys.SyncReviewTip),
                    StatusChipTone.Problem);
            }

            // Coordinator Standing is read once here and the rest of the row is read
            // off that same snapshot, so one chip draft cannot say two different
            // things about whose book this terminal is keeping.
            CoordinatorStanding standing = host.WriteOwnership.Read();
            // Streams are read after the standing snapshot and used together with it for the rest
            // of this read.
            IReadOnlyList<BranchStreamRow> streams = new SqliteBranchStreams(host.writer).Read();

            return standing.ThisTerminalOriginates
                ? ReadMaster(language, streams, presence)
                : ReadClient(language, standing, streams, at);
        }

        public async System.Threading.Tasks.Task ActivateAsync(CancellationToken cancellationToken)
        {
            // A review row is clicked through to the page that reviews it — never a
            // dialog.
            if (lastWasReview)
            {
                host.SetupNavigation.NavigateTo(NavigationDestination.SetupNetwork, "sync", null);
                return;
            }

            ILocaliser language = host.InterfaceLanguages;
            bool driver = host.WriteOwnership.Read().ThisTerminalOriginates;
            try
            {
                SyncNowOutcome outcome = await new HostBranchSyncing(host)
                    .SyncNowAsync(cancellationToken)
                    .ConfigureAwait(true);
                (ResourceKey key, bool good) = Sentence(outcome, driver);
                string message = language.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["operations"] = outcome.Operations.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    ["tills"] = (outcome.Sent > 0 ? outcome.Sent : outcome.UpToDate)
                        .ToString(System.Globalization.CultureInfo.CurrentCulture),
                    ["failed"] = outcome.Failed.ToString(System.Globalization.CultureInfo.CurrentCulture),
                });
                if (good) host.Notifier.Info(message);
                else host.Notifier.Warning(message);
            }
            catch (OperationCanceledException)
            {
                // Cancelled mid-pass — nothing to say and no toast to raise.
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                host.Notifier.Warning(language.Text(SetupNetworkStringKeys.SyncNowError));
            }
        }

        /// <summary>
        /// The Operational Master's reading: whether any client is reachable is the
        /// first question, and "nobody" outranks every other reason it can surface.
        /// </summary>
        private StatusChipReading ReadMaster(
            ILocaliser language,
            IReadOnlyList<BranchStreamRow> streams,
            BranchPresence presence)
        {
            // Only a Client builds up a waiting age, so it is cleared here to stop an old age
            // carrying over if this terminal turns back into a Client.
            waitingSince = null;
            // A Master with authorised peers but none connected shows "no clients", which takes
            // priority over any backlog figure.
            bool anyClientReachable = presence.Devices.Any(row =>
                !row.Device.IsThisDevice
                && row.Device.Authorisation == DeviceAuthorisation.Authorised
                && row.Presence == DevicePresence.OnTheNetwork);
            if (!anyClientReachable)
            {
                return new StatusChipReading(
                    true,
                    FluentIcons.Common.Symbol.Laptop,
                    language.Text(StatusChipStringKeys.SyncNoClients),
                    language.Text(StatusChipStringKeys.SyncNoClientsTip),
                    StatusChipTone.Neutral);
            }

            // "Behind by N" is worth saying rather than hiding under the green
            // "Synchronised": the other tills' backlog is summed and shown as one
            // number.
            long due = streams
                .Where(stream => !stream.IsThisDevice)
                .Sum(stream => stream.BehindBy ?? 0);
            if (due > 0)
            {
                // The sum is a long across all other tills; clamping keeps a very large total from
                // wrapping to a negative number when it is narrowed to int.
                int quietCarryOver = (int)Math.Min(due, int.MaxValue);
                return new StatusChipReading(
                    true,
                    FluentIcons.Common.Symbol.ArrowSync,
                    language.Text(
                        StatusChipStringKeys.SyncReceiving,
                        Count(quietCarryOver)),
                    language.Text(StatusChipStringKeys.SyncReceivingTip),
                    StatusChipTone.Working);
            }

            return Synced(language, null);
        }

        /// <summary>
        /// A Client's reading. The colour follows how long work has been waiting: amber
        /// after a first stretch, red after a second. A Master that has not been heard
        /// from for a while, or never after the start-up grace, is reported as missing.
        /// </summary>
        private StatusChipReading ReadClient(
            ILocaliser language,
            CoordinatorStanding standing,
            IReadOnlyList<BranchStreamRow> streams,
            DateTimeOffset now)
        {
            // "How far behind" is this till's relayed backlog, its outbound queue and
            // the work still to be carried upstream.
            int waiting;
            {
                long due = streams
                    .Where(stream => stream.IsThisDevice)
                    .Sum(stream => stream.RelayBehindBy ?? 0);
                PendingWorkSummary pending = host.PendingWork.Read();
                long queued = pending.Lines
                    .Where(line => line.LabelKey == "settings.pending.kind.sync")
                    .Sum(line => line.Count);
                long relayed = pending.Lines
                    .Where(line => line.LabelKey == "settings.pending.kind.lan_upstream")
                    .Sum(line => line.Count);
                // The relayed backlog and the upstream work overlap, so only the larger of the two
                // counts, plus the outbound queue. For example, due 40, relayed 25 and queued 3
                // gives 43, not 68. The sum is capped at int.MaxValue because the localiser and
                // Plural take an int.
                waiting = (int)Math.Min(
                    Math.Max(due, relayed) + queued,
                    int.MaxValue);
            }

            // CoordinatorLastSeenUtc is held in microseconds since the Unix epoch; dividing by
            // 1000 gives milliseconds, so 1,700,000,000,123,456 µs becomes 1,700,000,000,123 ms.
            // Sub-millisecond precision is dropped, which the two-minute silence check never
            // needs.
            DateTimeOffset? lastMasterHeardAt = standing.CoordinatorLastSeenUtc is { } seenMicroseconds
                ? DateTimeOffset.FromUnixTimeMilliseconds(seenMicroseconds / 1000)
                : null;

            // A Master nobody has heard of is only reported once the start-up grace
            // has passed.
            bool inStartupGrace = Environment.TickCount64 - startedAtTicks < StartupGrace.TotalMilliseconds;
            bool neverHeard = !standing.CoordinatorKnown && !inStartupGrace;
            bool possiblyUnreachable = standing.CoordinatorKnown
                    && lastMasterHeardAt is { } heard
                    && now - heard > MasterSilentAfter;

            if (waiting == 0)
            {
                waitingSince = null;
            }
            else
            {
                // The clock starts on the first read that sees work and is kept while work stays
                // above zero. It resets only when the count drops to zero, so a backlog that
                // shrinks but never empties keeps ageing towards amber and red.
                waitingSince ??= now;
            }

            TimeSpan waited = waitingSince is { } since ? now - since : TimeSpan.Zero;
            // With work waiting, the tone is neutral under 5 minutes, amber from 5 up to 30
            // minutes, and red at 30 minutes or more. For example, work first seen at 10:00 turns
            // amber at 10:05 and red at 10:30.
            StatusChipTone tone = waited >= RedAfter
                ? StatusChipTone.Problem
                : waited >= AmberAfter
                    ? StatusChipTone.Warning
                    : StatusChipTone.Neutral;

            if (neverHeard || possiblyUnreachable)
            {
                // A missing Master is at least amber; red only when work has been
                // waiting long enough for the delay colour to say so.
                StatusChipTone editional = tone == StatusChipTone.Problem ? StatusChipTone.Problem : StatusChipTone.Warning;

                return new StatusChipReading(
                    true,
                    FluentIcons.Common.Symbol.Laptop,
                    language.Text(StatusChipStringKeys.SyncNoMaster),
                    waiting == 0
                        ? language.Text(StatusChipStringKeys.SyncNoMasterTip)
                        : language.Text(StatusChipStringKeys.SyncNoMasterWaitingTip, Count(waiting)),
                    editional);
            }

            if (waiting > 0)
            {
                return new StatusChipReading(
                    true,
                    FluentIcons.Common.Symbol.Clock,
                    language.Plural(StatusChipStringKeys.SyncWaiting, waiting, null),
                    tone == StatusChipTone.Neutral
                        ? language.Text(StatusChipStringKeys.SyncWaitingTip)
                        : language.Text(
                            StatusChipStringKeys.SyncWaitingLongTip,
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["minutes"] = ((int)AmberAfter.TotalMinutes)
                                    .ToString(System.Globalization.CultureInfo.CurrentCulture),
                            }),
                    tone);
            }

            return Synced(language, lastMasterHeardAt);
        }

        /// <summary>"Synchronised" with the actual time when it is known.</summary>
        private static StatusChipReading Synced(ILocaliser language, DateTimeOffset? lastExchange)
        {
            return new StatusChipReading(
                true,
                FluentIcons.Common.Symbol.Checkmark,
                language.Text(StatusChipStringKeys.SyncSynced),
                lastExchange is { } heard
                    ? language.Text(StatusChipStringKeys.SyncSyncedAtTip, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["time"] = heard.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture),
                    })
                    : language.Text(StatusChipStringKeys.SyncSyncedTip),
                StatusChipTone.Good);
        }

        /// <summary>
        /// Manual catch-up wording: closed outcomes, never "synchronisation failed",
        /// never "sent successfully" from one heartbeat.
        /// </summary>
        private static (ResourceKey Key, bool Good) Sentence(SyncNowOutcome outcome, bool driver)
        {
            // With no destination tried, a Master has simply found nobody to serve, which is
            // treated as fine. A Client that cannot reach anyone cannot send its own sales
            // upstream, so that case is treated as a warning.
            if (outcome.Tried == 0)
            {
                return driver
                    ? (SetupNetworkStringKeys.SyncNowNobodyMaster, true)
                    : (SetupNetworkStringKeys.SyncNowNobodyClient, false);
            }

            // Checked before Operations, so a pass in which every destination failed is never
            // reported as having had operations arrive.
            if (outcome.Failed == outcome.Tried)
            {
                // Every destination tried and yet none answered.
                return driver
                    ? (SetupNetworkStringKeys.SyncNowAllFailedMaster, false)
                    : (SetupNetworkStringKeys.SyncNowAllFailedClient, false);
            }

            // Any operations that arrived count as good, even if some destinations failed.
            if (outcome.Operations > 0)
            {
                return (SetupNetworkStringKeys.SyncNowArrived, true);
            }

            if (outcome.Failed > 0)
            {
                // An unreachable device is a fact about that device, not a fact
                // about this branch — wording that implied the branch was quiet
                // would give a clean bill of health nobody had earned.
                return (SetupNetworkStringKeys.SyncNowSomeFailed, false);
            }

            return (SetupNetworkStringKeys.SyncNowUpToDate, true);
        }

        private static Dictionary<string, string> Count(int count) => new(StringComparer.Ordinal)
        {
            ["count"] = count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
        };

        private static readonly TimeSpan AmberAfter = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RedAfter = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan MasterSilentAfter = TimeSpan.FromMinutes(2);
    }

    [EditionFeature(Feature.EntitlementLock)]
    private sealed class HostEntitlementLock(ApplicationHost host) : IEntitlementLock
    {
        public bool RefusesBlockedAction() => host.RefusesBlockedAction();
    }

    [EditionFeature(Feature.Promotions)]
    private sealed partial class PromotionSources(ApplicationHost host) : IPromotionSources
    {
        /// <inheritdoc />
        public IReadOnlyList<PromotionCategory> Categories() =>
        [
            .. host.Categories.List().Select(category =>
                new PromotionCategory(category.Uid, category.ParentUid, category.Name)),
        ];

        /// <inheritdoc />
        public IReadOnlyList<PromotionNamed> Brands() =>
        [
            .. host.Brands.List().Select(brand => new PromotionNamed(brand.Uid, brand.Name)),
        ];

        /// <inheritdoc />
        public IReadOnlyList<PromotionNamed> Suppliers() =>
        [
            .. host.Suppliers.List(SupplierQuery.Active(10_000))
                .Select(supplier => new PromotionNamed(supplier.Uid, supplier.Name)),
        ];

        /// <inheritdoc />
        public IReadOnlyList<PromotionNamed> Locations() =>
        [
            .. host.Locations.ListOf(host.BranchUid)
                .Where(place => !place.IsArchived)
                .Select(place => new PromotionNamed(place.Uid, place.Name)),
        ];
    }

    /// <summary>
    /// The one way from the product master into the shared price-list document:
    /// category and product choices present the catalogue and its hierarchy, never a
    /// typed id; the review lines name the product rather than its identifier.
    /// </summary>
    [EditionFeature(Feature.PriceListPdfExport)]
    private sealed class PriceListSources(ApplicationHost host) : IPriceListSources
    {
        public IReadOnlyList<PriceListCategory> Categories() =>
        [
            .. host.Categories.List().Select(category =>
                new PriceListCategory(category.Uid, category.ParentUid, category.Name)),
        ];

        public IReadOnlyList<PriceListBrand> Brands() =>
        [
            .. host.Brands.List().Select(brand => new PriceListBrand(brand.Uid, brand.Name)),
        ];

        public PriceListProductLabel? FindProduct(Guid productUid)
        {
            Product? product = host.Products.Find(productUid);
            // An unknown product gives null, not an exception, so a review line for a product that
            // has since been removed can still be shown.
            return product is null ? null : new PriceListProductLabel(product.Name, product.Sku);
        }
    }
}
