/*
 * Replicates branch data between devices on the local network: it reconciles the shared dataset
 * with the coordinator, answers peers' chunk, stream-set and document requests, pulls from peers,
 * keeps the device revocation list, and joins or provisions this device as a LAN client. Database
 * work on this side goes through writer.Submit or writer.Read, so one connection serves each
 * request. The branch network fields (replicating, branchChannel, peerDiscovery) are read by the
 * pull and fetch paths and cleared by StopBranchNetworkAsync. Holes found while planning oplog
 * chunks become sync incidents through Disclose, which records each hole once.
 */
using System.Globalization;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.Localisation;
using TalroVia.Application.Sync;
using TalroVia.Sync;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
	/// <summary>
	/// Convenience overload that puts no restriction on entity kinds (null) and passes no
	/// after-page callback.
	/// </summary>
	public Task<SharedReconcileOutcome> ReconcileSharedDatasetAmongAsync(
		IReadOnlyList<DiscoveredPeer> heard,
		SharedReconcileReason reason,
		CancellationToken cancellationToken = default)
		=> ReconcileSharedDatasetAmongAsync(heard, reason, null, cancellationToken);

	public async Task<SharedReconcileOutcome> ReconcileSharedDatasetAmongAsync(
		IReadOnlyList<DiscoveredPeer> heard,
		SharedReconcileReason reason,
		IReadOnlyCollection<SharedEntityKind>? only,
		CancellationToken cancellationToken,
		Func<CancellationToken, Task>? afterRowPage = null)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		ArgumentNullException.ThrowIfNull(heard);
		var targets = await ReplicationTargetsAmongAsync(heard, cancellationToken).ConfigureAwait(false);
		// With no replication target nobody is contacted: the outcome has zero counts, no refusals
		// and Reached set to false.
		if (targets.Count == 0)
		{
			return new SharedReconcileOutcome(reason, 0, 0, 0,
				Array.Empty<SharedRefusal>(), ReplicationRefusalReason.None) { Reached = false };
		}
		// The first target is treated as the coordinator, and the whole reconcile runs against it
		// alone.
		var coordinator = targets[0];
		// The peer dataset gets a connect factory rather than an open connection, so the
		// connection is opened with the caller's token and is bound to the coordinator's address
		// and device uid.
		var peer = new PeerSharedDataset(token => ConnectToPeerAsync(coordinator.Address, coordinator.DeviceUid, token));
		var reconciler = new SharedDatasetReconciler(sharedDataset, peer, afterRowPage);
		return await reconciler.ReconcileAsync(reason, only, cancellationToken).ConfigureAwait(false);
	}

	private Task<ReplicationChunk> PlanChunkAsync(ReplicationRequest request, CancellationToken cancellationToken)
		=> writer.Submit(connection => PlanChunk(connection, request), cancellationToken);

	private Task<StreamSetChunk> PlanStreamSetAsync(
		PeerIdentity asker,
		StreamSetRequest request,
		CancellationToken cancellationToken)
		=> writer.Submit(connection =>
		{
			// When no stream identity is settled from the request, the planner falls back to
			// StreamIdentity(0, 0).
			var self = SettleFromRequest(connection, asker, request);
			var planner = new StreamSetPlanner(
				new SqliteOplogSource(connection),
				new SqlitePeerClaimStore(connection),
				self ?? new StreamIdentity(0, 0),
				ChunkBudget.Default);
			var plan = planner.Plan(request);

			foreach (var answer in plan.Streams)
			{
				var chunk = answer.Chunk;
				// A chunk that stopped at a hole is disclosed. The request is rebuilt with After 0
				// because Disclose reads only the ordinal, the epoch and the hole's own sequence.
				if (chunk.Hole is not null)
				{
					Disclose(connection,
						new ReplicationRequest(chunk.DeviceOrdinal, chunk.InstallEpoch, 0),
						chunk.Hole);
				}
			}
			// Streams that did not fit in the default chunk budget go unanswered in this reply;
			// the warning logs how many were left out and how many were served.
			if (plan.Unserved > 0)
			{
				Diagnostics.Write(
					LogLevel.Warning,
					"sync.replication",
					"streams left unserved",
					[
						LogField.Number("unserved", plan.Unserved),
						LogField.Number("served", plan.Streams.Count),
					]);
			}
			return plan.Answer;
		}, cancellationToken);

	/// <summary>
	/// Documents are read on the writer's connection and returned under the request's own device
	/// ordinal and install epoch.
	/// </summary>
	private Task<DocumentChunk> ReadDocumentsAsync(
		DocumentRequest request,
		CancellationToken cancellationToken)
		=> writer.Submit(connection => new DocumentChunk(
			request.DeviceOrdinal,
			request.InstallEpoch,
			new SqliteDocumentSource(connection).Read(request)), cancellationToken);

	/// <summary>
	/// Plans one chunk of the asker's stream after request.After, within the default budget. A hole
	/// is disclosed, yet the chunk that stops at it is still returned.
	/// </summary>
	private ReplicationChunk PlanChunk(DatastoreConnection connection, ReplicationRequest request)
	{
		var planner = new ChunkPlanner(
			new SqliteOplogSource(connection), ChunkBudget.Default);
		var chunk = planner.Plan(request.DeviceOrdinal, request.InstallEpoch, request.After);

		if (chunk.Hole is { } hole)
		{
			Disclose(connection, request, hole);
		}
		return chunk;
	}

	/// <summary>
	/// One pull of one replication target over the branch channel, with that peer's documents to
	/// fetch behind it. A peer that cannot be reached, or answers as another device, is Unreachable.
	/// </summary>
	private async Task<ReplicationPullOutcome> PullFromPeerAsync(
		string address, int ordinal, long epoch, Guid deviceUid, CancellationToken cancellationToken)
	{
		// An empty device uid becomes null, so the connection is not tied to an expected device.
		var connection = await ConnectToPeerAsync(address, deviceUid == Guid.Empty ? null : deviceUid, cancellationToken)
			.ConfigureAwait(false);
		if (connection is null)
		{
			return new ReplicationPullOutcome(ReplicationPullVerdict.Unreachable, 0, 0, [], default, ChunkRejection.None);
		}

		// The connection is disposed when the pull completes or throws.
		await using (connection.ConfigureAwait(false))
		{
			// Documents can be fetched only when the branch channel is running and the address
			// parses into an endpoint; otherwise the pull goes ahead with no document fetch.
			// IsDeviceRevoked is handed over as the revocation check.
			IDocumentFetch? documents = branchChannel is { } channel
				&& NetworkAddress.TryParse(address, out NetworkEndpoint? parsed) && parsed is { } endpoint
					? new PeerDocuments(channel, endpoint, await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false), IsDeviceRevoked)
					: null;
			return await replication.PullAsync(connection, ordinal, epoch, documents, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>The diagnostics area of the branch credentials a LAN client carries.</summary>
	private const string BranchCredentialLogArea = "sync.branch_credentials";

	private void Disclose(DatastoreConnection connection, ReplicationRequest request, OplogHole hole)
	{
		var log = new SqliteSyncIncidentLog(connection, Ids);
		// An incident is recorded only once per reason, device ordinal and entity uid, so repeated
		// requests that hit the same hole add no new incident or warning.
		if (log.AlreadyRecorded(SyncIncidentReason.CoordinateWithoutDocument, request.DeviceOrdinal, hole.EntityUid))
		{
			return;
		}

		var reporter = new IncidentReporter(log);
		var incident = reporter.CoordinateWithoutDocument(
			new OplogCoordinate(request.DeviceOrdinal, request.InstallEpoch, hole.Seq),
			hole.EntityUid,
			clock.Effective.ToUnixTimeMilliseconds() * 1000);

		Diagnostics.Write(
			LogLevel.Warning,
			"sync.replication",
			"stream_truncated_at_hole",
			[
				LogField.Number("stream", request.DeviceOrdinal),
				LogField.Number("epoch", request.InstallEpoch),
				LogField.Number("seq", hole.Seq),
				LogField.Identifier("document", hole.EntityUid),
				LogField.Identifier("incident", incident),
			]);
	}

	/// <summary>
	/// Returns true only when the branch has a current authority record, the local authority key
	/// loads, and the policy confirms that this key signed the authority certificate. The key and
	/// the certificate are both disposed on return.
	/// </summary>
	private async Task<bool> IssuesForBranchAsync(Guid branchUid, CancellationToken cancellationToken)
	{
		var authority = await writer.Submit(
			c => new BranchAuthorityStore(c).ReadCurrent(branchUid),
			cancellationToken).ConfigureAwait(false);
		if (authority is null)
		{
			return false;
		}
		using var key = branchAuthorityKeys.Load();
		if (key is null)
		{
			return false;
		}
		using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader
			.LoadCertificate(authority.Certificate);
		return BranchAuthorityPolicy.KeySignedAuthority(key, certificate);
	}

	public async Task<TillHoldings> AssessTillAsync(Guid deviceUid, CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(disposed, this);

		var devices = await ReadBranchDevicesAsync(cancellationToken).ConfigureAwait(false);
		var till = devices.FirstOrDefault(row => row.DeviceUid == deviceUid);
		// An unknown device uid yields TillHoldings.Nothing without reading any stream heads.
		if (till is null)
		{
			return TillHoldings.Nothing;
		}

		var streamHeads = await ReadBranchStreamsAsync(cancellationToken).ConfigureAwait(false);
		var streams = streamHeads;
		// Holdings are read for the till's ordinal across every branch stream head.
		return await writer.Submit(
			connection => TillHoldingsQuery.Read(connection, streams, till.Ordinal, 0), cancellationToken)
			.ConfigureAwait(false);
	}

	public Task<int> ApplyRevocationsAsync(
		Guid branchUid,
		IReadOnlyList<RevokedDevice> revoked,
		CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		ArgumentNullException.ThrowIfNull(revoked);
		// Returns the int produced by BranchRevocationList.Apply, which
		// RefreshRevocationsAmongAsync passes back to its caller.
		return writer.Submit(
			connection => BranchRevocationList.Apply(connection, branchUid, revoked, clock, clockConfidence, DeviceOrdinal),
			cancellationToken);
	}

	/// <summary>
	/// Blocks the calling thread until the writer has run the read.
	/// </summary>
	private IReadOnlyList<RevokedDevice> ReadRevocations(Guid branchUid) => writer.Submit(
		connection => BranchRevocationList.Read(connection, branchUid)).GetAwaiter().GetResult();

	private async Task<int> RefreshRevocationsAmongAsync(
		Guid branch,
		BranchRole role,
		IReadOnlyList<ReplicationTarget> targets,
		CancellationToken cancellationToken)
	{
		// Return codes: 0 on the coordinator, which pulls no list; -1 when there is no target, the
		// peer cannot be reached, or it returns no list; otherwise the value from
		// ApplyRevocationsAsync.
		if (role == TalroVia.Application.Network.BranchRole.Coordinator || targets.Count == 0)
		{
			return role == TalroVia.Application.Network.BranchRole.Coordinator ? 0 : -1;
		}

		var target = targets[0];
		// A peer that cannot be reached, or that answers as another device, is reported like no target.
		if (await ConnectToPeerAsync(target.Address, target.DeviceUid, cancellationToken)
				.ConfigureAwait(false) is not { } connection)
		{
			return -1;
		}

		try
		{
			var revoked = await ReplicationExchange.FetchRevocationsAsync(connection, branch, cancellationToken)
				.ConfigureAwait(false);
			if (revoked is null)
			{
				return -1;
			}
			return await ApplyRevocationsAsync(branch, revoked, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			// The connection is disposed even when the fetch or the apply throws.
			await connection.DisposeAsync().ConfigureAwait(false);
		}
	}

	public bool IsDeviceRevoked(Guid deviceUid)
	{
		// Both facts are read in one writer submission, so they come from the same connection. The
		// call blocks until it completes.
		var facts = writer.Submit(connection =>
		(
			Revoked: BranchRevocationList.IsRevoked(connection, deviceUid),
			Certificate: new DeviceCertificateStore(connection).Read(deviceUid)
		)).GetAwaiter().GetResult();

		if (facts.Revoked)
		{
			return true;
		}

		// An entry on the branch revocation list decides first. Otherwise the device certificate's
		// own flag decides, and a device with no stored certificate falls back to
		// issuesForThisBranch.
		return facts.Certificate is { } certificate ? certificate.IsRevoked : issuesForThisBranch;
	}

	internal IClaimRegistry ClaimRegistry { get; }

	internal Guid? ProvenCoordinatorUid => provenCoordinator;

	internal async Task<PeerConnection?> ConnectToCoordinatorAsync(CancellationToken cancellationToken)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		var heard = await ListenForBranchAsync(false, cancellationToken).ConfigureAwait(false);
		var targets = await ReplicationTargetsAmongAsync(heard, cancellationToken).ConfigureAwait(false);
		if (targets.Count == 0)
		{
			return null;
		}

		var coordinator = targets[0];
		// Only an InvalidOperationException from connecting is turned into null; any other
		// exception reaches the caller.
		try
		{
			return await ConnectToPeerAsync(coordinator.Address, coordinator.DeviceUid, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	public IReadOnlyList<DiscoveredPeer> BranchPeers()
		=> peerDiscovery?.Peers(clock.SystemUtc) ?? Array.Empty<DiscoveredPeer>();

	/// <summary>
	/// Re-advertising means tearing the branch network down and starting it again; when discovery
	/// is off, nothing happens.
	/// </summary>
	public async Task RefreshBranchAdvertisementAsync()
	{
		if (peerDiscovery is null)
		{
			return;
		}
		await StopBranchNetworkAsync().ConfigureAwait(false);
		await StartBranchNetworkAsync(default).ConfigureAwait(false);
	}

	public async Task StopBranchNetworkAsync()
	{
		// Teardown order: the replication loop is cancelled and disposed, then the picture fetch
		// is cancelled, then the branch channel is disposed, and discovery goes last. Each field
		// is cleared before its disposal is awaited, so a call made during that await finds
		// nothing left to stop.
		var loop = replicating;
		if (loop is not null)
		{
			replicating = null;
			await loop.CancelAsync().ConfigureAwait(false);
			loop.Dispose();
		}

		productPictureFetch.Cancel();

		var channel = branchChannel;
		if (channel is not null)
		{
			branchChannel = null;
			branchChannelStarting = null;
			BranchChannelStatus = null;
			await channel.DisposeAsync().ConfigureAwait(false);
		}

		var discovery = peerDiscovery;
		if (discovery is null)
		{
			return;
		}
		peerDiscovery = null;
		BranchNetwork = null;
		await discovery.DisposeAsync().ConfigureAwait(false);
	}

	private void OnBranchNetworkSettingChanged(object? sender, SettingChangedEventArgs args)
	{
		// Changes to any other setting, or changes arriving after disposal, are ignored.
		if (disposed || !string.Equals(args.Definition.Id, SettingsCatalog.BranchNetworkEnabled.Id, StringComparison.Ordinal))
		{
			return;
		}

		var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
		if (!Settings.Effective(SettingsCatalog.BranchNetworkEnabled, ref scope).Value)
		{
			// The stop is not awaited.
			_ = StopBranchNetworkAsync();
			return;
		}
		// The start is kept so the Network page can wait for it and tell a refused channel apart.
		branchNetworkSwitchedOn = StartBranchNetworkAsync(default);
	}

	public ProductPictureFetcher ProductPictureFetch => productPictureFetch;

	/// <summary>
	/// Once set, FetchProductPicturesAsync asks this delegate for peers instead of listening for
	/// the branch.
	/// </summary>
	public void UseProductPictureFetchPeers(Func<CancellationToken, Task<IReadOnlyList<DiscoveredPeer>>> peers)
	{
		ArgumentNullException.ThrowIfNull(peers);
		pictureFetchPeers = peers;
	}

	private ProductPictureFetcher ComposeProductPictureFetch(TimeSpan? pace = null)
		=> new ProductPictureFetcher(
			async token => await BranchRole.CurrentAsync(token).ConfigureAwait(false)
				!= TalroVia.Application.Network.BranchRole.Coordinator,
			() =>
			{
				var (referenced, present) = writer.Read(
					connection => SqliteProductImageSharedHandler.CountReferenced(connection, ProductPictures));
				return new ProductPictureCount(referenced, present);
			},
			(afterPage, token) => FetchProductPicturesAsync(afterPage, token),
			clock,
			Scheduler,
			Diagnostics,
			pace);

	private async Task<SharedReconcileOutcome> FetchProductPicturesAsync(
		Func<CancellationToken, Task> afterPage,
		CancellationToken cancellationToken)
	{
		var fetchPeers = pictureFetchPeers;
		var heard = fetchPeers is not null
			? await fetchPeers(cancellationToken).ConfigureAwait(false)
			: await ListenForBranchAsync(true, cancellationToken).ConfigureAwait(false);
		// The reconcile is limited to product images, and afterPage is passed through so the
		// fetcher can act between row pages.
		return await ReconcileSharedDatasetAmongAsync(
			heard,
			SharedReconcileReason.ProductPictures,
			[SharedEntityKind.ProductImage],
			cancellationToken,
			afterPage).ConfigureAwait(false);
	}

	private async Task<bool> ProvisionAsLanClientAsync(MasterBranchDirectory directory, CancellationToken cancellationToken)
	{
		// Only a device in the Client role is provisioned; any other role returns false and
		// changes nothing.
		if (await BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false)
			!= TalroVia.Application.Network.BranchRole.Client)
		{
			return false;
		}

		var branch = directory.Branch;
		// Branch and locations from the directory are added when missing and updated only when
		// they differ from the stored record.
		var knownBranch = Branches.Find(branch.Uid);
		if (knownBranch is null)
		{
			Branches.Add(branch);
		}
		else if (knownBranch != branch)
		{
			Branches.Update(branch);
		}

		foreach (var location in directory.Locations)
		{
			var knownLocation = Locations.Find(location.Uid);
			if (knownLocation is null)
			{
				Locations.Add(location);
			}
			else if (knownLocation != location)
			{
				Locations.Update(location);
			}
		}

		if (Registers.ListOf(branch.Uid).Count == 0)
		{
			// The register number comes from this device's stored ordinal, falling back to
			// DeviceOrdinal: ordinal 3 gives the code "T3" and a localised name filled in with 3.
			var ordinal = (await ReadSelfDeviceAsync(cancellationToken).ConfigureAwait(false))?.Ordinal ?? DeviceOrdinal;
			var number = ordinal.ToString(CultureInfo.InvariantCulture);
			// The default sell-from location is the lowest-uid location that is sellable, active
			// and not archived; when there is none, it stays null.
			var sellFrom = directory.Locations
				.Where(candidate => candidate.IsSellableFrom && candidate.IsActive && !candidate.IsArchived)
				.OrderBy(candidate => candidate.Uid)
				.FirstOrDefault();
			Registers.Add(new Register
			{
				Uid = Ids.NewId(),
				BranchUid = branch.Uid,
				Name = InterfaceLanguages.Text(
					MasterPcStringKeys.ClientRegisterName,
					new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = number }),
				Code = "T" + number,
				DefaultSellFromUid = sellFrom?.Uid,
			});
		}

		// The register is claimed and finance seeded before the register is checked, so both run
		// even when no register can be claimed.
		RegisterClaimed = ClaimOwnRegister(branch.Uid);
		FinanceSeeder.Seed(branch.Uid);
		if (RegisterClaimed.RegisterUid is not { } registerUid)
		{
			Diagnostics.Write(LogLevel.Warning, BranchCredentialLogArea, "lan_client_no_register", []);
			return false;
		}
		return await EnsureClientInvoiceSeriesAsync(branch.Uid, registerUid, cancellationToken).ConfigureAwait(false);
	}

	private void RecordJoinedBranch(MasterPcFound master)
	{
		// Nothing is recorded for an empty branch uid or for a branch that is already stored.
		if (master.Peer.BranchUid == Guid.Empty || Branches.Find(master.Peer.BranchUid) is not null)
		{
			return;
		}

		// The name falls back from the shop name to the peer's name, then to the localised default
		// shop name.
		var name = !string.IsNullOrWhiteSpace(master.ShopName)
			? master.ShopName
			: !string.IsNullOrWhiteSpace(master.Peer.Name)
				? master.Peer.Name
				: InterfaceLanguages.Text(FirstRunStringKeys.ShopDefaultName);
		Branches.Add(new Branch { Uid = master.Peer.BranchUid, Name = name });
	}
}
