using Avalonia.Controls;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Network;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition
{
    public sealed partial class ApplicationHost : IDisposable
    {
        /// <summary>Settle this shop's own numbering boxes: its invoice series
        /// and, where the edition signs sales and takes trade-ins, the trade-in
        /// document series. True when the invoice series was applied.</summary>
        private async Task<bool> EnsureClientInvoiceSeriesAsync(Guid branch, Guid register, CancellationToken cancellationToken)
        {
            var invoice = await EnsureClientSeriesAsync(TalroVia.Core.Numbering.NumberedDocumentType.Invoice,
                branch, register, cancellationToken).ConfigureAwait(false);
            // The trade-in series are opened only when the edition has both features; their
            // results do not change the returned value.
            if (EditionFeatures.Has(Feature.SignedSales) && EditionFeatures.Has(Feature.TradeIn))
            {
                foreach (var type in TradeInDocumentTypes)
                {
                    await EnsureClientSeriesAsync(type, branch, register, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            return invoice;
        }

        /// <summary>Open this register's own series for <paramref name="type"/> the way the
        /// shop's shipped series are seeded, prefixed with the register's code (T2-, …) so two
        /// registers never issue the same number. True when the register has the series, already or
        /// now.</summary>
        private async Task<bool> EnsureClientSeriesAsync(TalroVia.Core.Numbering.NumberedDocumentType type, Guid branch,
            Guid register, CancellationToken cancellationToken)
        {
            if (!TalroVia.Application.Numbering.DocumentTypeFeature.IsInBuild(type)) return false;
            if (NumberingSeries.FindByBinding(type, branch, register) is not null) return true;
            var code = Registers.Find(register)?.Code is { Length: > 0 } own ? own : "T" + DeviceOrdinal;
            var series = new TalroVia.Application.Numbering.SaveNumberingSeries(
                SeriesUid: Guid.Empty,
                DocumentType: type,
                BranchUid: branch,
                RegisterUid: register,
                Prefix: type == TalroVia.Core.Numbering.NumberedDocumentType.Invoice ? code + "-" : code + "-" + type + "-",
                Suffix: string.Empty,
                PaddedWidth: TalroVia.Application.Numbering.DocumentSeriesSeeder.ShippedWidth,
                StartingNumber: 1,
                Increment: 1,
                ResetPeriod: TalroVia.Core.Numbering.NumberingResetPeriod.Monthly,
                IsActive: true);
            // Seeding acts as the system, holding only the numbering-settings permission.
            var actor = new TalroVia.Application.Security.UserActor(SystemIdentity.SystemActorUid,
                TalroVia.Application.Security.EffectivePermissionSet.Of([
                    new KeyValuePair<TalroVia.Application.Security.PermissionKey, TalroVia.Application.Security.PermissionLimit>(
                        TalroVia.Application.Security.Permissions.SettingsNumbering,
                        TalroVia.Application.Security.PermissionLimit.Unbounded)]));
            var outcome = await NumberingAdministration.Save.InvokeAsync(actor, series, cancellationToken).ConfigureAwait(false);
            return outcome.Verdict == TalroVia.Application.Security.GuardVerdict.Executed
                && outcome.Result is not null
                && outcome.Result.Verdict == TalroVia.Application.Numbering.NumberingChangeVerdict.Applied;
        }

        /// <summary>This branch's directory, the branch and up to 64 of its
        /// locations, for the identity a master serves. Null when the branch
        /// is unknown here.</summary>
        private MasterBranchDirectory ReadBranchDirectory(Guid branchUid)
        {
            var branch = Branches.Find(branchUid);
            if (branch is null) return null;
            var locations = new List<TalroVia.Application.Settings.Location>();
            // Ordered by uid before taking 64, so the same locations are chosen on every read when
            // there are more than 64.
            locations.AddRange(Locations.ListOf(branchUid).OrderBy(location => location.Uid).Take(64));
            return new MasterBranchDirectory(branch, locations);
        }

        private bool RestartNeededAfterConnect()
        {
            // Blocks on the async read, so this is meant for a path that can wait on it
            // synchronously.
            var master = CurrentBranchUidAsync(CancellationToken.None).GetAwaiter().GetResult();
            // A restart is needed when the device now runs under a branch other than the one it
            // launched with, or when the currency changed; an empty branch uid alone never asks
            // for one.
            return master != Guid.Empty && master != BranchUid || CurrencyChangedSinceLaunch();
        }

        /// <summary>Plain words instead of a half-finished screen for a change
        /// the running process cannot absorb, with one button that closes the
        /// application.</summary>
        private NoticePage ComposeRestartAfterConnectNotice()
        {
            var close = new Button { Content = InterfaceLanguages.Text(CurrencyStringKeys.RestartClose) };
            close.Classes.Add("primary");
            close.Click += (_, _) =>
            {
                // Only a classic desktop lifetime can be shut down here; under any other lifetime
                // the button does nothing.
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
            };
            return new NoticePage
            {
                Tone = NoticeTone.Caution,
                Glyph = FluentIcons.Common.Symbol.Important,
                Heading = InterfaceLanguages.Text(MasterPcStringKeys.RestartHeading),
                Body = InterfaceLanguages.Text(MasterPcStringKeys.RestartBody),
                Content = new StackPanel { Children = { close } },
            };
        }

        /// <summary>Probe a typed address for a master PC.</summary>
        internal Task<ManualAddressResult> ProbeMasterAddressAsync(string text, Guid? expectedBranch, CancellationToken cancellationToken)
        {
            var discovery = peerDiscovery;
            // With no discovery running, a probe answers NothingAnswered straight away instead of
            // failing.
            return discovery is null
                ? Task.FromResult(new ManualAddressResult(ManualAddressVerdict.NothingAnswered, string.Empty, null, null, null))
                : discovery.ProbeAsync(text, expectedBranch, cancellationToken);
        }

        /// <summary>The branch this device now runs under, or null when it has
        /// none yet.</summary>
        internal async Task<Guid?> CurrentBranchOrNullAsync(CancellationToken cancellationToken)
        {
            var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
            // An empty branch uid stands for no branch, so callers get null rather than
            // Guid.Empty.
            return branch == Guid.Empty ? null : branch;
        }

        private void CompleteAsMasterPcClient()
        {
            AccessSetupStore.Complete(Clock.Effective);
            var progress = OnboardingState.Read();
            // Completion is recorded only once; an onboarding already complete keeps its original
            // time.
            if (progress is null || !progress.IsComplete)
            {
                OnboardingState.RecordCompletion(Clock.Effective);
            }
        }

        public IMasterPcConnector MasterPcConnector =>
            masterPcConnector ??= new MasterPcConnector(
                () => new UdpPeerDiscovery(Scheduler, clock, Diagnostics, 47707),
                joinBranch,
                JudgeMasterLicence,
                SettleAsMasterPcClientAsync,
                clock);

        internal IMasterLicenceStore MasterLicences =>
            masterLicences ??= new FileMasterLicenceStore(Location.KeyringFolder);

        /// <summary>
        /// A client is a device whose keyring holds a master's licence; nothing else decides it.
        /// </summary>
        public bool IsMasterPcClient => MasterLicences.Read().Present;

        /// <summary>This shop's own licence as a relay for its clients, with
        /// whether it is in force. Null when no licence was accepted or its
        /// token is empty or too large to send.</summary>
        private Task<MasterLicenceRelay> ReadOwnLicenceRelayAsync(CancellationToken cancellationToken)
        {
            var lifecycle = LicenceState;
            if (lifecycle is null || !lifecycle.Accepted || lifecycle.Token is not { } held)
            {
                return Task.FromResult<MasterLicenceRelay>(null);
            }
            var claims = held.Claims;
            var revocationEpoch = CheckInStore.Read()?.RevocationEpoch ?? 0L;
            // A subscription with no expiry counts as lapsed, the same as one whose expiry has
            // passed.
            var subscriptionLapsed = claims.Kind == LicenceKind.Subscription
                && (claims.SubscriptionExpiry is not { } end || EntitlementTime.Effective >= end);
            // In force only when the gate is unlocked, the subscription has not lapsed and the
            // token's revocation epoch is not behind the one recorded at check-in; with no
            // check-in record that floor is 0.
            var inForce = !LicenceGate.Current.IsLocked
                && !subscriptionLapsed
                && (long)claims.RevocationEpoch >= revocationEpoch;
            // The business this datastore is sealed to, else the one the
            // licence names.
            var businessUid = DatastoreSeal.Read()?.BusinessId ?? claims.BusinessId;
            var bytes = held.TokenBytes.Length;
            // A token of 0 bytes or over 4096 bytes is not relayed at all, so a client never
            // receives an empty or oversized token.
            return Task.FromResult<MasterLicenceRelay>(bytes is > 0 and <= 4096
                ? new MasterLicenceRelay(businessUid, held.TokenBytes, inForce, revocationEpoch)
                : null);
        }

        /// <summary>Judge the relay a master sends before anything is kept,
        /// against the datastore seal and the revocation epoch already known
        /// from a held licence.</summary>
        private MasterLicenceJudgement JudgeMasterLicence(
            MasterLicenceRelay relay, Guid masterDevice, byte[] masterBinding)
        {
            var seal = DatastoreSeal.Read();
            var toKeep = MasterLicences.Read().Held;
            return MasterLicenceCheck.Judge(relay, masterDevice, masterBinding,
                seal?.BusinessId, toKeep?.KnownRevocationEpoch ?? 0L, LicenceKeys,
                EntitlementTime.Effective);
        }

        /// <summary>Seal this device's datastore to the master's business, keep
        /// the master's licence, record the joined branch and bring over the
        /// shop's data.</summary>
        private async Task<bool> SettleAsMasterPcClientAsync(MasterPcSettlement settlement, CancellationToken cancellationToken)
        {
            // A datastore already sealed to another business stops the join before the licence is
            // kept or any data is brought over.
            if (DatastoreSeal.Seal(settlement.Relay.BusinessUid,
                    DatastoreSealSource.MasterPc, Clock.Effective)
                == DatastoreSealVerdict.SealedToAnotherBusiness)
            {
                return false;
            }
            MasterLicences.Save(new HeldMasterLicence(
                settlement.Master.Peer.DeviceUid,
                settlement.Master.Peer.BranchUid,
                settlement.Master.Peer.Name,
                settlement.MasterBinding,
                settlement.Relay,
                settlement.Relay.RevocationEpoch));
            // Called only after the master's licence is saved, so this device is recorded as
            // managed from the moment it holds one.
            IssuedLicence?.RecordManagedWithoutLicence();
            RecordJoinedBranch(settlement.Master);
            // The result of the data transfer is what the connector sees; the seal and the kept
            // licence stay in place even when it returns false.
            return await BringShopDataAsync(settlement.Master, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>The master's identity for a branch: its licence relay,
        /// business profile and branch directory. Null when the branch asked
        /// for is not this device's.</summary>
        private async Task<MasterIdentity> ReadMasterIdentityAsync(Guid branchUid, CancellationToken cancellationToken)
        {
            // A master serves only the branch it runs under; any other branch gets nothing, not
            // even a licence relay.
            if (branchUid != await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false)) return null;
            var relay = await ReadOwnLicenceRelayAsync(cancellationToken).ConfigureAwait(false);
            return new MasterIdentity(branchUid, relay, BusinessProfiles.Read(), ReadBranchDirectory(branchUid));
        }

        /// <summary>Refresh this device's copy of the master's identity from
        /// the first replication target, on a client that holds a master's
        /// licence.</summary>
        private async Task<bool> RefreshMasterIdentityAmongAsync(Guid branch, BranchRole role,
            IReadOnlyList<ReplicationTarget> targets, CancellationToken cancellationToken)
        {
            // Only a non-master client that holds a master's licence refreshes, and only from the
            // first target.
            if (role == TalroVia.Application.Network.BranchRole.Coordinator || targets.Count == 0 || !IsMasterPcClient)
            {
                return false;
            }
            var current = targets[0];
            return await RefreshMasterIdentityFromAsync(current.Address, current.DeviceUid, branch, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Bring the shop's data over from the master just settled with: this branch and
        /// its locations from the master's directory, with a register and invoice series of this
        /// PC's own, then the master's identity, the shared dataset and the staff credentials.</summary>
        private async Task<bool> BringShopDataAsync(MasterPcFound master, CancellationToken cancellationToken)
        {
            var address = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{master.Peer.Address}:{master.Peer.Port}");
            var connection = await ConnectToPeerAsync(address, master.Peer.DeviceUid, cancellationToken).ConfigureAwait(false);
            if (connection is null) return false;
            MasterIdentity? identity;
            await using (connection.ConfigureAwait(false))
            {
                identity = await ReplicationExchange.FetchMasterIdentityAsync(connection, master.Peer.BranchUid, cancellationToken)
                    .ConfigureAwait(false);
            }
            if (identity?.Directory is not { } directory
                || !await ProvisionAsLanClientAsync(directory, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
            return await AdoptMasterHeardDuringProbeAsync(master, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Sweeps skipped after a version report the coordinator acknowledged.</summary>
        private const int VersionReportRefreshSweeps = 10;

        /// <summary>Sweeps skipped after a version report that did not get through.</summary>
        private const int VersionReportRetrySweeps = 2;

        /// <summary>Fetch the master's identity for <paramref name="branch"/> from the PC at
        /// <paramref name="address"/> and apply it. False when the PC cannot be reached or serves
        /// no identity for the branch. The binding held from the join is kept.</summary>
        private async Task<bool> RefreshMasterIdentityFromAsync(string address, Guid deviceUid, Guid branch, CancellationToken cancellationToken)
        {
            var connection = await ConnectToPeerAsync(address, deviceUid, cancellationToken).ConfigureAwait(false);
            if (connection is null) return false;
            await using (connection.ConfigureAwait(false))
            {
                var identity = await ReplicationExchange.FetchMasterIdentityAsync(connection, branch, cancellationToken)
                    .ConfigureAwait(false);
                if (identity is null || identity.BranchUid != branch) return false;
                ApplyMasterIdentity(identity, deviceUid, null);
                return true;
            }
        }

        /// <summary>Report this PC's build to the coordinator at <paramref name="address"/>. True when
        /// the coordinator acknowledged it.</summary>
        private async Task<bool> ReportVersionFromAsync(string address, Guid deviceUid, CancellationToken cancellationToken)
        {
            var connection = await ConnectToPeerAsync(address, deviceUid, cancellationToken).ConfigureAwait(false);
            if (connection is null) return false;
            await using (connection.ConfigureAwait(false))
            {
                return await ReplicationExchange.ReportVersionAsync(connection, SystemIdentity.AppVersion, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private void ApplyMasterIdentity(MasterIdentity identity, Guid deviceUid, byte[] binding)
        {
            if (identity.Profile is { } profile)
            {
                BusinessProfiles.Write(profile);
            }
            var holding = MasterLicences.Read();
            var held = holding.Held;
            HeldMasterLicence resolved;
            if (identity.Licence is { } peerLicence)
            {
                // An absent binding never replaces one this device already
                // holds; a device that holds nothing keeps a licence only when
                // a binding came with it.
                resolved = held is not null
                    ? held.With(peerLicence) with { MasterDeviceUid = deviceUid, MasterBinding = binding ?? held.MasterBinding }
                    : binding is null ? null
                    : new HeldMasterLicence(deviceUid, identity.BranchUid, string.Empty, binding,
                        peerLicence, peerLicence.RevocationEpoch);
            }
            else
            {
                // A master that sends no licence leaves any held licence in place but marked not
                // in force, so the client stops counting on it without losing the binding.
                resolved = held is not null ? held.With(held.Relay with { InForce = false }) : null;
            }
            // When nothing resolved, the store is left as it was; a device holding nothing is not
            // given an empty record.
            if (resolved is not null)
            {
                MasterLicences.Save(resolved);
            }
            // Runs whether or not anything was saved, so licence state is re-read after every
            // identity apply.
            LicenceAccepted();
        }

        /// <summary>Record the build a peer reports. False for a peer of
        /// another branch or one the device registry refuses.</summary>
        private async Task<bool> RecordPeerVersionAsync(PeerIdentity peer, string version, CancellationToken cancellationToken)
        {
            var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
            // A peer reporting for another branch is refused before anything is written.
            if (peer.BranchUid != branch) return false;
            var outcome = await writer.Submit(connection => new DeviceRegistry(connection)
                .RecordPeerVersion(peer.DeviceUid, branch, version), cancellationToken).ConfigureAwait(false);
            return outcome != PeerVersionOutcome.NotAdmitted;
        }

        /// <summary>Report this PC's build to the branch's coordinator, then
        /// skip a number of sweeps. A master has no one to report to.</summary>
        private async Task<bool> ReportVersionAmongAsync(BranchRole role, IReadOnlyList<ReplicationTarget> targets, CancellationToken cancellationToken)
        {
            if (role == TalroVia.Application.Network.BranchRole.Coordinator || targets.Count == 0) return false;
            var coordinator = targets[0];
            // A different coordinator (a take-over) gets the report at once;
            // the backoff belongs to the PC the op already reached.
            if (coordinator.DeviceUid != versionReportCoordinator)
            {
                versionReportCoordinator = coordinator.DeviceUid;
                versionReportSkips = 0;
            }
            // While a backoff is running each sweep only counts it down and reports nothing.
            if (versionReportSkips > 0)
            {
                versionReportSkips--;
                return false;
            }
            var reported = await ReportVersionFromAsync(coordinator.Address, coordinator.DeviceUid, cancellationToken).ConfigureAwait(false);
            // The op just counted as one sweep, so skips are one less than the interval; a refresh
            // interval of 10 sweeps leaves 9 skipped before the next report.
            versionReportSkips = (reported ? VersionReportRefreshSweeps : VersionReportRetrySweeps) - 1;
            return reported;
        }

        /// <summary>Map a resolved clash's subject to the operation its settling
        /// uses.</summary>
        private SettleConflictOperation SettlementOperation(SettlementSubject kind) =>
            kind switch
            {
                SettlementSubject.RecordClash => new SettleRecordClashOperation(conflictSettlement, audit, BranchUid, () => RegisterUid),
                SettlementSubject.Incident => new AcknowledgeIncidentOperation(conflictSettlement, audit, BranchUid, () => RegisterUid),
                SettlementSubject.ProductClash => new KeepLocalProductOperation(conflictSettlement, audit, BranchUid, () => RegisterUid),
                _ => new RenameClashingAccountOperation(conflictSettlement, audit, BranchUid, () => RegisterUid),
            };

        /// <summary>Every register of this branch by its name, for the sync
        /// center's rows.</summary>
        private Dictionary<Guid, string> RegisterNamesOfThisBranch() =>
            Registers.ListOf(BranchUid).ToDictionary(register => register.Uid, register => register.Name);

        /// <summary>What the last assessment found about competing masters for
        /// this branch.</summary>
        internal ISplitBrainReport SplitBrain => splitBrainLedger;

        /// <summary>Weigh the masters heard for this branch, proving each
        /// claimant, and replace what this device knows about competing
        /// masters. True when a finding of the claimed-branches-active kind
        /// is among them.</summary>
        private async Task<bool> AssessAuthoritiesAsync(
            Guid branch, BranchRole role, Guid selfUid, CoordinatorProof proof,
            IReadOnlyList<DiscoveredPeer> heard, CancellationToken cancellationToken)
        {
            var discovery = peerDiscovery;
            // Without discovery or a branch, any earlier findings are cleared rather than left
            // standing.
            if (discovery is null || branch == Guid.Empty)
            {
                splitBrainLedger.Replace([]);
                return false;
            }
            var now = clock.SystemUtc;
            var thisSigns = role == TalroVia.Application.Network.BranchRole.Coordinator;

            // The device the proof already names goes first, when it is heard.
            var claims = new List<MasterClaimResult>();
            // The proof's own device is taken as proven already and is not probed again; it is
            // added only when it was actually heard.
            if (proof.DeviceUid is { } proved)
            {
                var known = heard.FirstOrDefault(peer => peer.Advertisement.DeviceUid == proved);
                if (known is not null)
                {
                    claims.Add(new MasterClaimResult(known, CoordinatorClaimVerdict.Proved));
                }
            }
            // Every other master heard for this branch, each proved on its
            // own, bounded so a pass cannot turn into many sequential probes.
            var others = discovery.MasterPcs(now)
                .Where(found => found.MasterPc.BranchUid == branch && found.Peer.Advertisement.DeviceUid != selfUid)
                .Where(found => proof.DeviceUid is not { } paired || found.Peer.Advertisement.DeviceUid != paired)
                .Select(found => found.Peer)
                .Take(3);
            foreach (var claimant in others)
            {
                // Checked between probes, so a cancelled pass stops before the next probe and
                // before the ledger is replaced.
                cancellationToken.ThrowIfCancellationRequested();
                claims.Add(new MasterClaimResult(claimant, await ClaimCoordinatorAsync(claimant, cancellationToken).ConfigureAwait(false)));
            }

            var findings = SplitBrainAssessment.Assess(discovery.Clashes(now), claims, thisSigns);

            // Findings replace the ledger wholesale, so a master no longer heard drops out on the
            // next pass.
            splitBrainLedger.Replace(findings);
            await RecordSplitBrainAsync(findings, cancellationToken).ConfigureAwait(false);
            return findings.Any(finding => finding.Kind == SplitBrainKind.TwoMasterPcs);
        }
    }
}
