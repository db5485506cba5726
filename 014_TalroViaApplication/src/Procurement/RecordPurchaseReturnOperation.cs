using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>The clerk's request to record a purchase return against a supplier's bill — the
/// operation's input: the lines, the non-optional reason, an optional note and an optional client
/// key. The request names no price and no cost.</summary>
public sealed record RecordPurchaseReturn(
    Guid BillUid,
    IReadOnlyList<PurchaseReturnLine> Lines,
    string Reason,
    string? Note,
    Guid? ClientKey = null)
{
    /// <summary>The per-request audit continuation — one <see cref="AuditAction.PurchaseReturned"/> per
    /// returned serialised unit, one <see cref="AuditAction.PurchaseReturned"/> per document —
    /// evaluated off the committed outcome by the writer itself when its transaction also writes the
    /// audit rows. <c>null</c> otherwise.</summary>
    public Func<PurchaseReturnOutcome, IReadOnlyList<AuditEvent>>? AuditWithin { get; init; }
}
/// <summary>The operation behind "return goods to the supplier": the
/// <see cref="Permissions.PurchaseReturnGoods"/> gate, the non-optional reason, and the
/// <see cref="Permissions.InventorySerialManage"/> companion demanded when the return names any
/// unit — over the narrow <see cref="IPurchaseReturnWriter"/>.</summary>
public sealed class RecordPurchaseReturnOperation
	: GuardedOperation<RecordPurchaseReturn, PurchaseReturnOutcome>
{
	private readonly IPurchaseReturnWriter returns;
	private readonly IAuditWriter audit;
	private readonly Currency currency;
	private readonly Guid branchUid;
	private readonly Guid? registerUid;

	/// <summary>Initializes the purchase-return operation over the write port, the audit chain, the
	/// shop currency, and the exact session scope of the elevation read.</summary>
	public RecordPurchaseReturnOperation(
		IPurchaseReturnWriter returns, IAuditWriter audit, Currency currency,
		Guid branchUid, Guid? registerUid)
		: base(audit, branchUid, registerUid)
	{
		// The currency is kept because refusals are built with it before the writer is ever
		// called.
		ArgumentNullException.ThrowIfNull(returns);
		ArgumentNullException.ThrowIfNull(audit);
		this.returns = returns;
		this.audit = audit;
		this.currency = currency;
		this.branchUid = branchUid;
		this.registerUid = registerUid;
	}

	/// <inheritdoc/>
	protected override PermissionKey RequiredPermission => Permissions.PurchaseReturnGoods;

	/// <inheritdoc/>
	protected override OriginationClass Originates => OriginationClass.None;

	/// <inheritdoc/>
	protected override bool BlockedWhileLocked => true;

	/// <inheritdoc/>
	protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

	/// <inheritdoc/>
	protected override async Task<PurchaseReturnOutcome> ExecuteAsync(
		UserActor actor, RecordPurchaseReturn request, CancellationToken cancellationToken)
	{
		// The request is checked here as well as in the base, because its Reason and Lines are
		// read before the writer sees them.
		ArgumentNullException.ThrowIfNull(actor);
		ArgumentNullException.ThrowIfNull(request);
		// The reason is trimmed before the check, so a reason of only whitespace is refused before
		// any permission or writer work, and the audited reason is the trimmed text.
		if (request.Reason.Trim().Length == 0)
			return PurchaseReturnOutcome.Refused(PurchaseReturnVerdict.ReasonRequired, currency);
		// the serialised-managed companion: a return naming any unit also needs the
		// serial-management permission, read from the session.
		IReadOnlyList<PurchaseReturnLine>? lines = request.Lines;
		// Lines that name no serial units need only the base permission; a missing or empty line
		// list never demands the serial-management right here.
		if (lines is { Count: > 0 }
			&& lines.Any(static line => line.SerialUids is { Count: > 0 })
			&& !actor.Permissions.Has(Permissions.InventorySerialManage))
			return PurchaseReturnOutcome.Refused(PurchaseReturnVerdict.DevicesNotPermitted, currency);
		// The in-transaction path is chosen only when the writer both implements the capability
		// interface and reports it active; otherwise this operation writes the audit rows after
		// the commit.
		bool writerAudits = returns is IWritesAuditWithinTransaction writerAudit
			&& writerAudit.AuditsWithinTransaction;
		PurchaseReturnOutcome written = await returns
			.ReturnAsync(
				actor.UserUid,
				writerAudits
					? request with
					{
						// the writer's transaction also writes the audit rows — the outcome exists
						// inside it, so the writer evaluates the continuation.
						AuditWithin = outcome => SuccessAudits(actor, request, outcome),
					}
					: request,
				cancellationToken)
			.ConfigureAwait(false);
		// A refused outcome goes back unchanged, so a refusal from the writer leaves no success
		// audit rows.
		if (!written.Applied)
			return written;
		// the per-device and document events, already inside the writer's transaction when it wrote
		// them — re-writing them would duplicate the timeline.
		if (!writerAudits && !written.Replayed)
			foreach (AuditEvent entry in SuccessAudits(actor, request, written))
				await audit.WriteAsync(entry, cancellationToken).ConfigureAwait(false);
		// A replayed outcome is returned as applied without writing its audit entries again, since
		// they were recorded when it first committed.
		return written;
	}

	/// <summary>The committed audit entries — <see cref="AuditAction.PurchaseReturned"/> for each device
	/// whose stock left the shop, then the document's <see cref="AuditAction.PurchaseReturned"/> —
	/// named off the committed outcome: its number, its lines, its reason, its receivable line.</summary>
	private List<AuditEvent> SuccessAudits(
		UserActor actor, RecordPurchaseReturn request, PurchaseReturnOutcome outcome)
	{
		List<AuditEvent> entries = [];
		// Each device row carries the document number as its reason, tying every unit's timeline
		// entry to the return document; an outcome with no devices still yields the document
		// entry.
		foreach (DeviceIntaked device in outcome.Devices ?? [])
			entries.Add(new AuditEvent
			{
				Action = AuditAction.PurchaseReturned,
				EntityType = AuditEntityType.Product,
				EntityUid = device.SerialUid,
				ActorUid = actor.UserUid,
				BeforeValue = device.Before is { } before ? AuditValue.FromText(before) : AuditValue.Absent,
				AfterValue = AuditValue.FromText(device.After),
				Reason = outcome.DocumentNumber,
				BranchUid = branchUid,
				RegisterUid = registerUid,
				OnlineState = AuditOnlineState.Unknown,
			});
		// The document entry is always added last, after every device entry, so the timeline lists
		// units before their document.
		entries.Add(new AuditEvent
		{
			Action = AuditAction.PurchaseReturned,
			EntityType = AuditEntityType.Bill,
			EntityUid = outcome.ReturnUid,
			ActorUid = actor.UserUid,
			BranchUid = branchUid,
			RegisterUid = registerUid,
			BeforeValue = AuditValue.FromIdentifier(request.BillUid),
			AfterValue = AuditValue.FromText(FormattableString.Invariant(
				$"{outcome.DocumentNumber} lines={request.Lines.Count} total={outcome.Total.ScaledUnits} reason={request.Reason.Trim()} receivable={outcome.SupplierNowOwesShop}")),
		});
		return entries;
	}
}
