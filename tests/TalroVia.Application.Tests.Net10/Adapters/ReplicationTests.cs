/*
 * Exercises LAN replication against real SQLite data folders opened through LaunchSequence. The
 * first test writes and edits a batch on till a, serves a's oplog over a mutual-TLS channel whose
 * two certificates come from a throwaway branch authority, and applies the returned chunk on till
 * b. The other tests check, one store at a time, that peer claims keep the furthest sequence and
 * that upstream settlement reaches a row queued behind a full pass of other rows. The last checks
 * that the identity clash watch reports a duplicate installation. All launches share one static
 * TestClock and one id generator.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Application.Tests.Persistence;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Sync;

namespace TalroVia.Application.Tests.Adapters;

public sealed class ReplicationTests
{
    /// <summary>
    /// Serves as both the wall clock and the monotonic clock for the launches, the oplog writers
    /// and the id generator alike.
    /// </summary>
    private static readonly TestClock Clock = new();
    private static readonly Uuid7Generator Ids = new(Clock, Clock);

    private static Task<LaunchResult> LaunchAsync(string folder) => new LaunchSequence(new LaunchOptions
    {
        LocationGuard = DataLocationGuard.ForThisMachine(),
        ConfiguredDataFolder = folder,
        Migrations = P0Migrations.All(),
        Clock = Clock,
        Monotonic = Clock,
        Ids = Ids,
        AnchorEffectiveTime = _ => { },
        PlausibilityFloor = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero),
        DeviceMaterial = _ => DeviceMaterial.None,
        AppVersion = "1.0.0",
        SystemActorUid = Guid.Parse("00000000-0000-7000-8000-000000000001"),
        SystemBranchUid = Guid.Parse("00000000-0000-7000-8000-000000000002"),
    }).RunAsync();

    /// <summary>
    /// A launch that reports no install epoch is written as epoch 1.
    /// </summary>
    private static OplogWriter OplogOf(LaunchResult launch) =>
        new(launch.DeviceOrdinal, launch.DeviceInstallEpoch ?? 1, new HybridLogicalClock(Clock), Ids);

    /// <summary>
    /// Issues a leaf certificate whose subject carries the device as CN and the branch as OU, each
    /// as 32 hex digits, signed by authority with an 8-byte serial taken from a new Guid. Its
    /// validity starts five minutes back. request.Create returns it without the private key, so
    /// CopyWithPrivateKey joins the key on, which a TLS peer needs to prove itself.
    /// </summary>
    private static X509Certificate2 Issue(X509Certificate2 authority, Guid device, Guid branch)
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest request = new($"CN={device:N}, OU={branch:N}", key, HashAlgorithmName.SHA256);
        using X509Certificate2 issued = request.Create(authority, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1), Guid.NewGuid().ToByteArray()[..8]);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Only the replication handler is exercised, so any claim signing call would fail the test
    /// with NotSupportedException.
    /// </summary>
    private sealed class NoClaims : ICoordinatorClaimSigner
    {
        public byte[] Sign(ReadOnlySpan<byte> payload) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_batch_edit_written_on_one_till_reaches_the_other_tills_oplog_over_mutual_tls()
    {
        string root = Path.Combine(Path.GetTempPath(), "talrovia-lan-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult a = await LaunchAsync(Path.Combine(root, "a"));
            using LaunchResult b = await LaunchAsync(Path.Combine(root, "b"));
            Assert.True(a.Started && b.Started);

            SqliteBatchStore batches = new(a.Writer!, Clock, Currency.Pkr);
            batches.UseReplication(new OperationJournal(new WriterOperationStore(a.Writer!), Ids), OplogOf(a), Ids, a.DeviceOrdinal);
            Batch batch = new(Guid.NewGuid(), Guid.NewGuid(), "LOT-7", null, new DateOnly(2027, 1, 31), null, null, null, null, BatchState.Active);
            batches.Add(batch);
            batches.Update(batch with { ExpiresOn = new DateOnly(2027, 3, 31) });
            // Both edits land in one stream, a's own; its position is what b must end up holding.
            StreamPosition written = Assert.Single(await a.Writer!.Submit(c => new SqliteOplogSource(c).Streams()));

            using ECDsa authorityKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            CertificateRequest authorityRequest = new("CN=Branch authority", authorityKey, HashAlgorithmName.SHA256);
            // Marked as a certificate authority allowed to sign certificates, so the leaves Issue
            // makes chain to it on both sides.
            authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            authorityRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            using X509Certificate2 authority = authorityRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(2));
            Guid branch = Guid.NewGuid();
            // Both peers belong to the same branch and trust the same authority, each with its own
            // newly issued device certificate.
            PeerChannelOptions serving = new(branch, Issue(authority, Guid.NewGuid(), branch), authority, _ => false);
            PeerChannelOptions asking = new(branch, Issue(authority, Guid.NewGuid(), branch), authority, _ => false);

            // Port 0 lets the system pick; the port is read back from LocalEndpoint before
            // connecting.
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            // Accepting runs on its own task because the TLS handshake needs both sides going at
            // once; ConnectAsync below is the other side.
            Task<BranchExchangeOutcome> served = Task.Run(async () =>
            {
                ChannelOutcome accepted = await MtlsChannel.AcceptAsync(await listener.AcceptTcpClientAsync(), serving, Clock, NullLog.Instance);
                await using PeerConnection connection = accepted.Connection!;
                // Of the handlers, only the replication one is real: it plans a chunk from a's
                // oplog for the requested stream, after the requested point.
                return await BranchExchange.ServeAsync(connection,
                    (_, _, _) => throw new NotSupportedException(),
                    (request, token) => a.Writer!.Submit(c => new ChunkPlanner(new SqliteOplogSource(c), ChunkBudget.Default)
                        .Plan(request.DeviceOrdinal, request.InstallEpoch, request.After), token),
                    (_, _, _) => throw new NotSupportedException(),
                    (_, _) => throw new NotSupportedException(),
                    new NoClaims(), new ReplicationServingRole(BranchRole.Coordinator, a.DeviceOrdinal));
            });

            ChannelOutcome opened = await MtlsChannel.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, asking, Clock, NullLog.Instance);
            Assert.Equal(ChannelVerdict.Open, opened.Verdict);
            await using PeerConnection channel = opened.Connection!;
            ReplicationReply reply = await ReplicationExchange.RequestAsync(channel, new ReplicationRequest(written.DeviceOrdinal, written.InstallEpoch, 0));
            // The server task is awaited only after the reply arrives, and it must report the
            // request as served.
            Assert.Equal(ReplicationServeVerdict.Served, (await served).Replication);
            listener.Stop();

            // The chunk is applied to b through b's own oplog writer, with batch positions rebuilt
            // in b's database.
            ChunkApplier applier = new(new SqliteOplogSink(b.Writer!, OplogOf(b), Clock, Ids), new SqliteBatchPositionRebuild(b.Writer!, Ids, Clock));
            ChunkApplyResult applied = await applier.ApplyAsync(reply.Chunk!, CancellationToken.None);
            Assert.Equal((1, ChunkRejection.None), (applied.Applied, applied.Rejection));
            // b's streams now include the very position read from a.
            Assert.Contains(written, await b.Writer!.Submit(c => new SqliteOplogSource(c).Streams()));
        }
        finally
        {
            // The launches were disposed at the end of the try block, before this deletes their
            // folders.
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task A_later_claim_with_a_lower_seq_and_a_new_outbox_depth_keeps_the_furthest_seq_claimed()
    {
        string root = Path.Combine(Path.GetTempPath(), "talrovia-claim-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult a = await LaunchAsync(root);
            StreamIdentity stream = new(4, 1);
            // Only the first claim carries 40 and only the later one carries 7, so the single
            // claim kept takes its seq from the earlier claim and its outbox depth from the later
            // one.
            PeerClaim held = await a.Writer!.Submit(c =>
            {
                SqlitePeerClaimStore claims = new(c);
                claims.Record(new PeerClaim(stream, 5, 40, 3, 1));
                claims.Record(new PeerClaim(stream, 5, 25, 7, 2));
                return Assert.Single(claims.About(stream));
            });

            Assert.Equal((40L, (long?)7), (held.ClaimedLatestSeq, held.OutboxDepth));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task An_acknowledged_upstream_row_behind_a_full_pass_of_other_pending_rows_is_discharged()
    {
        string root = Path.Combine(Path.GetTempPath(), "talrovia-settle-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult a = await LaunchAsync(root);
            UpstreamDischargeOutcome settled = await a.Writer!.Submit(c =>
            {
                DeviceRecord self = new DeviceRegistry(c).ReadSelf()!;
                OutboxRepository outbox = new(c);
                // PassSize backup rows fill one whole pass ahead of the LAN upstream row queued
                // next for the same device.
                for (int i = 0; i < SqliteUpstreamSettlement.PassSize; i++)
                    outbox.Enqueue(Ids.NewId(), OutboxKind.Backup, [1], self.Ordinal, 1);
                outbox.Enqueue(Ids.NewId(), OutboxKind.LanUpstream, LanUpstreamItem.Encode(new LanUpstreamItem(
                    new TalroVia.Core.Sync.OplogCoordinate(self.Ordinal, self.InstallEpoch, 1), TalroVia.Core.Sync.OplogEntityKind.Sale, Guid.NewGuid())), self.Ordinal, 1);
                // Settlement still discharges the upstream row and leaves none outstanding.
                return new SqliteUpstreamSettlement(c).Settle(BranchRole.Coordinator, null, 0, 1);
            });

            Assert.Equal((1, 0), (settled.Discharged, settled.Outstanding));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void A_duplicate_answering_from_a_new_address_is_reported_once_the_old_addresses_went_quiet()
    {
        Guid branch = Guid.NewGuid();
        Guid self = Guid.NewGuid();
        PeerAdvertisement twin = new(branch, Guid.NewGuid(), 2, 1, 47708, "Till 2");
        IdentityClashWatch watch = new(TimeSpan.FromSeconds(30), maximumSightingsPerDevice: 2);
        DateTimeOffset start = new(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);
        watch.Note(twin, "192.168.1.20", start, self, branch, addressIsThisComputer: false);
        watch.Note(twin, "192.168.1.21", start, self, branch, addressIsThisComputer: false);

        // An hour later the same identity answers from two places at once: a second installation.
        DateTimeOffset later = start.AddHours(1);
        watch.Note(twin, "192.168.1.30", later, self, branch, addressIsThisComputer: false);
        watch.Note(twin with { InstallEpoch = 2 }, "192.168.1.31", later, self, branch, addressIsThisComputer: false);

        // The hour-old sightings at .20 and .21 lie far outside the watch's 30-second span, and
        // exactly one clash is reported, holding two sightings.
        IdentityClash clash = Assert.Single(watch.Clashes(later));
        Assert.Equal(2, clash.Sightings.Count);
    }
}
