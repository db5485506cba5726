/*
 * Checks the acting user's permission for a high-water-mark correction and appends one audit chain
 * entry either way: a refusal that records the permission text, or a grant that records the new
 * mark. Authorise resolves the actor, tests the permission, then calls Record, which makes an
 * identifier, submits the append through the datastore writer and blocks until it finishes. The
 * grant hands that same identifier back to the caller.
 */
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Security;

/// <summary>
/// Authorises a high-water-mark recovery against the acting user's permissions.
///
/// <para>The governing permission travels in the request. A denial is audited
/// and returns <see cref="ClockCorrectionAuthorisation.Denied"/>.</para>
///
/// <para>A grant is audited too, and the value it returns is the identifier of
/// that audit row.</para>
/// </summary>
public sealed class ClockCorrectionAuthoriser : IClockCorrectionAuthoriser
{
	private readonly DatastoreWriter writer;
	private readonly IActorSource actors;
	private readonly IIdGenerator ids;
	private readonly Guid branchUid;
	private readonly AuditTerminal terminal;

	public ClockCorrectionAuthoriser(
		DatastoreWriter writer,
		IActorSource actors,
		IIdGenerator ids,
		Guid branchUid,
		AuditTerminal terminal)
	{
		ArgumentNullException.ThrowIfNull(writer);
		ArgumentNullException.ThrowIfNull(actors);
		ArgumentNullException.ThrowIfNull(ids);
		ArgumentNullException.ThrowIfNull(terminal);
		this.writer = writer;
		this.actors = actors;
		this.ids = ids;
		this.branchUid = branchUid;
		this.terminal = terminal;
	}

	public ClockCorrectionAuthorisation Authorise(HighWaterMarkCorrectionRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		UserActor actor = actors.BeginActionAs();
		PermissionKey permission = PermissionKey.For(request.Permission);
		if (!actor.Permissions.Has(permission)) {
			// The refusal's after value is the permission name, while its before value is still
			// the request's earlier mark.
			Record(AuditAction.OperationRefused, actor, request, AuditValue.FromText(request.Permission));
			return ClockCorrectionAuthorisation.Denied;
		}

		Guid uid = Record(AuditAction.HighWaterMarkCorrected, actor, request, AuditValue.FromText(Instant(request.MarkAfter)));
		return ClockCorrectionAuthorisation.Granted(uid);
	}

	private Guid Record(AuditAction action, UserActor actor, HighWaterMarkCorrectionRequest request, AuditValue after)
	{
		// The identifier is made before the write so the same value becomes the row's Uid and the
		// grant's result.
		Guid uid = ids.NewId();
		DocumentTimestamps evidence = request.Evidence;
		// The submitted task is waited on synchronously, so an exception from the write leaves
		// Authorise without returning any grant. Wall-clock fields go through Microseconds, which
		// is whole milliseconds only, while MonoTicks takes the monotonic elapsed time's full
		// microsecond count.
		writer
			.Submit(
				connection => AuditChain.Append(
					connection,
					new AuditEntry
					{
						Uid = Storage(uid),
						Category = (int)AuditActions.CategoryOf(action),
						Action = (int)action,
						EntityType = (int)AuditEntityType.Device,
						EntityUid = null,
						ActorUid = Storage(actor.UserUid),
						ApproverUid = null,
						BeforeValue = AuditValue.FromText(Instant(request.MarkBefore)).ToStorage(),
						AfterValue = after.ToStorage(),
						Reason = request.Reason,
						BranchUid = Storage(branchUid),
						RegisterUid = null,
						AppVersion = terminal.AppVersion,
						OnlineState = (int)AuditOnlineState.Offline,
						DeviceOrdinal = request.DeviceOrdinal,
						OccurredAtUtc = Microseconds(evidence.OccurredAtUtc),
						SysClockUtc = Microseconds(evidence.SystemClockUtc),
						BootSessionId = SessionBytes(evidence.Monotonic.Session),
						MonoTicks = (long)evidence.Monotonic.Elapsed.TotalMicroseconds,
						TimeConfidence = (int)evidence.Confidence,
					}))
			.GetAwaiter()
			.GetResult();
		return uid;
	}

	/// <summary>
	/// Stored as the instant itself, so the audit trail can say <em>where</em>
	/// a repair moved the mark.
	/// </summary>
	private static string Instant(HighWaterMark mark)
	{
		if (!mark.IsEstablished) {
			// A mark that was never established is stored as this text instead of an instant.
			return "none";
		}
		// The round-trip format under the invariant culture gives the same text on every locale.
		return mark.Instant.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
	}

	private static byte[] Storage(Guid id)
	{
		// Sixteen bytes, the width of a Guid.
		var bytes = new byte[16];
		Uuid7Storage.WriteBytes(id, bytes);
		return bytes;
	}

	private static byte[] SessionBytes(BootSessionId session)
	{
		var bytes = new byte[16];
		session.WriteBytes(bytes);
		return bytes;
	}

	private static long Microseconds(DateTimeOffset at)
	{
		// Sub-millisecond parts are dropped first: 2,500.7 ms past the epoch is stored as
		// 2,500,000.
		return at.ToUnixTimeMilliseconds() * 1000L;
	}
}
