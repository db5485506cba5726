using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Creates or amends the print design a label is printed from, and names the one that
/// prints by default. There is no remove, because deleting a design someone has labelled
/// goods with strands those labels - a design he no longer chooses is archived instead, and
/// stays resolvable for the reprints already made.
///
/// Every check is before the write, because the write replaces the whole design at once -
/// every present field is overwritten - and a check after it would have to undo a write to
/// say no.
///
/// Only someone allowed to manage label templates may change a design.
/// </summary>
[EditionFeature(Feature.BarcodeAndLabels)]
public sealed class ChangeLabelDesignOperation : GuardedOperation<LabelDesign, LabelDesignOutcome>
{
	private readonly ILabelDesignStore designs;

	private readonly ILabelStockStore stocks;

	private readonly IIdGenerator ids;

	/// <param name="designs">The designs a till prints from.</param>
	/// <param name="stocks">
	/// The media catalogue the design's stock is checked against. This operation reads it; the
	/// stock operation writes it.
	/// </param>
	/// <param name="ids">Source of design identifiers.</param>
	/// <param name="audit">Where refusals and differences are recorded.</param>
	/// <param name="branchUid">The till's own branch.</param>
	/// <param name="registerUid">Which register it is.</param>
	/// <param name="branchRole">What grants access across branches; optional.</param>
	public ChangeLabelDesignOperation(ILabelDesignStore designs, ILabelStockStore stocks,
		IIdGenerator ids, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
		BranchRoleSource branchRole = null)
		: base(audit, branchUid, registerUid, branchRole)
	{
		ArgumentNullException.ThrowIfNull(designs);
		ArgumentNullException.ThrowIfNull(stocks);
		this.designs = designs;
		this.stocks = stocks;
		this.ids = ids ?? throw new ArgumentNullException(nameof(ids));
	}

	/// <inheritdoc/>
	protected override PermissionKey RequiredPermission => Permissions.LabelTemplateManage;

	/// <inheritdoc/>
	protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

	/// <inheritdoc/>
	protected override bool BlockedWhileLocked => true;

	/// <inheritdoc/>
	protected override AuditEntityType RefusedEntityType => AuditEntityType.LabelDesign;

	/// <inheritdoc/>
	protected override async Task<LabelDesignOutcome> ExecuteAsync(UserActor actor,
		LabelDesign request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(actor);
		ArgumentNullException.ThrowIfNull(request);

		LabelDesignVerdict verdict = LabelDesignRules.Check(request);
		if (verdict != LabelDesignVerdict.Saved)
		{
			// A refused check returns an empty identifier and zero revision, so a caller cannot
			// mistake a refusal for a saved design.
			return new LabelDesignOutcome(verdict, Guid.Empty, 0, 0);
		}

		// An empty identifier means a new design and a fresh one is minted here; any other
		// identifier is treated as an amendment of that design.
		Guid uid = request.Uid == Guid.Empty ? ids.NewId() : request.Uid;
		// A new design has no prior row, so its audit records the before value as absent rather
		// than a lookup miss.
		LabelDesign prior = request.Uid == Guid.Empty ? null : this.designs.ByUid(uid);

		// The preset this design was seeded from is its identity, not something to retype, so
		// amending it cannot strand what is already printed.
		LabelDesign design = request with
		{
			Uid = uid,
			Name = request.Name.Trim(),
			PresetCode = prior?.PresetCode ?? string.Empty,

			// Only an active design prints by default.
			IsDefault = request.IsDefault && request.IsActive,
		};

		// Stock and name are checked only for an active design, so archiving one whose stock has
		// since been retired, or whose name is now taken, still succeeds.
		if (design.IsActive)
		{
			if (!StockResolves(design.StockCode))
			{
				return new LabelDesignOutcome(LabelDesignVerdict.RefusedUnknownStock,
					Guid.Empty, 0, 0);
			}

			// Names compare trimmed and case-insensitively, so "Classic " and "classic" clash; the
			// design's own row is excluded so re-saving it under its own name passes.
			if (this.designs.All().Any(
					other => other.IsActive
						&& other.Uid != uid
						&& string.Equals(other.Name.Trim(), design.Name,
							StringComparison.OrdinalIgnoreCase)))
			{
				return new LabelDesignOutcome(LabelDesignVerdict.RefusedNameTaken, Guid.Empty, 0, 0);
			}
		}

		// One design prints by default. Find the one holding it so the audit can name what
		// the user changed.
		LabelDesign formerDefault = design.IsDefault
			? this.designs.All().FirstOrDefault(other => other.IsDefault && other.Uid != uid)
			: null;

		// The save happens before any audit, so a stale write is never recorded as a change.
		LabelSaveOutcome written = this.designs.Save(design);
		// A stale write returns the store's current revision and time, letting the caller reload
		// before retrying.
		if (written.Verdict == LabelSaveVerdict.RefusedStale)
		{
			return new LabelDesignOutcome(LabelDesignVerdict.RefusedStale, uid,
				written.Revision, written.UpdatedAtUtc);
		}

		// The former default is audited as losing its default flag; this operation only records
		// that, it does not write that row itself.
		if (formerDefault is not null)
		{
			await this.AuditAsync(actor, AuditAction.LabelDesignChanged, AuditEntityType.LabelDesign,
				formerDefault.Uid,
				AuditValue.FromText(LabelDesignRules.Describe(formerDefault)),
				AuditValue.FromText(LabelDesignRules.Describe(formerDefault with { IsDefault = false })),
				cancellationToken).ConfigureAwait(false);
		}

		await this.AuditAsync(actor, AuditAction.LabelDesignChanged, AuditEntityType.LabelDesign,
			uid,
			prior is null
				? AuditValue.Absent
				: AuditValue.FromText(LabelDesignRules.Describe(prior)),
			AuditValue.FromText(LabelDesignRules.Describe(design)),
			cancellationToken).ConfigureAwait(false);

		return new LabelDesignOutcome(LabelDesignVerdict.Saved, uid,
			written.Revision, written.UpdatedAtUtc);
	}

	/// <summary>
	/// A code the shipped catalogue holds, or a custom code naming a medium this shop still
	/// has active - so a design cannot be pointed at stock that was retired.
	/// </summary>
	private bool StockResolves(string stockCode) =>
		LabelStocks.Find(stockCode) is not null
		|| (LabelDesignRules.IsCustomStockCode(stockCode, out Guid uid)
			&& this.stocks.ByUid(uid) is { IsActive: true });
}
