using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Defines or amends one label medium a shop uses, so that a till can print on stock whose
/// dimensions it was not shipped with. There is no remove:
/// a medium a design is constrained to is history the reprints already made rest on, so a
/// medium the shop has stopped using is archived instead and stays resolvable for those
/// reprints.
///
/// Every check is before the write. The write replaces the medium at once, so a check after
/// it would have to undo a write to say no, and every present field is overwritten.
///
/// Only someone allowed to manage label templates may declare a medium.
/// </summary>
[EditionFeature(Feature.BarcodeAndLabels)]
public sealed class ChangeLabelStockOperation : GuardedOperation<StoredLabelStock, LabelStockOutcome>
{
	/// <summary>The widest gap between labels accepted, in micrometres.</summary>
	private const int MaximumGapMicrometres = 50000;

	/// <summary>The most labels side by side a medium may declare.</summary>
	private const int MaximumLabelsAcross = 8;

	/// <summary>Where stock declarations are read and written.</summary>
	private readonly ILabelStockStore stocks;

	private readonly ILabelDesignStore designs;

	private readonly IIdGenerator ids;

	/// <param name="stocks">The media catalogue being declared.</param>
	/// <param name="designs">
	/// What is consulted before a medium is switched off - care taken, not a guarantee,
	/// because two tills can each pass the check before either writes. What is refused is
	/// switching one off from under an active design that prints from it.
	/// </param>
	/// <param name="ids">Source of identifiers for media declared here rather than shipped.</param>
	/// <param name="audit">Where refusals and differences are recorded.</param>
	/// <param name="branchUid">The till's own branch.</param>
	/// <param name="registerUid">Which register it is.</param>
	/// <param name="branchRole">What grants access across branches; optional.</param>
	public ChangeLabelStockOperation(ILabelStockStore stocks, ILabelDesignStore designs,
		IIdGenerator ids, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
		BranchRoleSource branchRole = null)
		: base(audit, branchUid, registerUid, branchRole)
	{
		ArgumentNullException.ThrowIfNull(stocks);
		ArgumentNullException.ThrowIfNull(designs);
		this.stocks = stocks;
		this.designs = designs;
		this.ids = ids ?? throw new ArgumentNullException(nameof(ids));
	}

	/// <inheritdoc/>
	protected override PermissionKey RequiredPermission => Permissions.LabelTemplateManage;

	/// <inheritdoc/>
	protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

	/// <inheritdoc/>
	protected override bool BlockedWhileLocked => true;

	/// <inheritdoc/>
	protected override AuditEntityType RefusedEntityType => AuditEntityType.LabelStock;

	/// <summary>What a <see cref="AuditAction.LabelStockChanged"/> receipt records: name, size, corner, gap, mark, across.</summary>
	public static string Describe(StoredLabelStock stock)
	{
		ArgumentNullException.ThrowIfNull(stock);
		LabelStock medium = stock.Stock;
		return FormattableString.Invariant(
				$"name=\"{medium.Name}\";size={medium.WidthMicrometres}x{medium.HeightMicrometres}um;")
			+ FormattableString.Invariant(
				$"corner={medium.CornerMicrometres};gap={medium.GapMicrometres};mark={medium.Mark};")
			+ FormattableString.Invariant(
				$"across={medium.LabelsAcross};active={(stock.IsActive ? 1 : 0)}");
	}

	/// <inheritdoc/>
	protected override async Task<LabelStockOutcome> ExecuteAsync(UserActor actor,
		StoredLabelStock request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(actor);
		ArgumentNullException.ThrowIfNull(request);
		// The medium itself is checked separately, since every rule below reads its fields.
		ArgumentNullException.ThrowIfNull(request.Stock, nameof(request.Stock));
		LabelStock medium = request.Stock;

		if (medium.Name.Trim().Length == 0)
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedNameMissing, Guid.Empty, 0, 0);
		}

		// An empty code means a new medium; any other code must be a custom stock code, so a
		// shipped medium's code is refused rather than overwritten.
		bool fresh = medium.Code.Length == 0;
		if (!fresh && !LabelDesignRules.IsCustomStockCode(medium.Code, out Guid claimed))
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedUnknownStock, Guid.Empty, 0, 0);
		}

		// Each side must lie between 10000 and 500000 micrometres, that is 10 mm to 500 mm,
		// inclusive.
		if (OutsideRange(medium.WidthMicrometres) || OutsideRange(medium.HeightMicrometres))
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedSizeOutOfRange, Guid.Empty, 0, 0);
		}

		// A corner rounds both edges of every cut-off, so more of the shorter side than half
		// leaves nothing of it.
		if (medium.CornerMicrometres < 0
			|| medium.CornerMicrometres * 2L > Math.Min(medium.WidthMicrometres, medium.HeightMicrometres))
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedShapeInvalid, Guid.Empty, 0, 0);
		}

		if (medium.GapMicrometres < 0 || medium.GapMicrometres > MaximumGapMicrometres)
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedShapeInvalid, Guid.Empty, 0, 0);
		}

		// An enum value cast from an undefined number would otherwise be stored and described as a
		// bare number.
		if (!Enum.IsDefined(medium.Mark))
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedShapeInvalid, Guid.Empty, 0, 0);
		}

		if (medium.LabelsAcross is < 1 or > MaximumLabelsAcross)
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedShapeInvalid, Guid.Empty, 0, 0);
		}

		// A fresh declaration is coined here, not by the caller.
		Guid uid = fresh ? this.ids.NewId() : Guid.ParseExact(medium.Code, "D");

		StoredLabelStock existing = fresh ? null : this.stocks.ByUid(uid);
		StoredLabelStock stock = request with
		{
			// A non-empty code is honoured as given - a retry that mints its own identifier
			// would re-label one medium as another and retire the wrong one - but it is
			// re-serialised so one medium has exactly one spelling in the store.
			Stock = medium with
			{
				Code = uid.ToString("D"),
				Kind = LabelStockKind.Custom,
				Name = medium.Name.Trim(),

				// Pack denomination is a shipped medium's notation; this operation does not
				// manage packs.
				Pack = null,
			},
		};

		// Names clash trimmed and case-insensitively among active media only, so an archived
		// medium's name can be reused.
		if (stock.IsActive
			&& this.stocks.All().Any(other => other.IsActive
				&& other.Uid != uid
				&& string.Equals(other.Stock.Name.Trim(), stock.Stock.Name,
					StringComparison.OrdinalIgnoreCase)))
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedNameTaken, Guid.Empty, 0, 0);
		}

		// Switching one off is refused while an active design is constrained to it. Archived
		// designs do not count, because nothing can print from them.
		if (!stock.IsActive && existing is { IsActive: true }
			&& this.designs.All().Any(design => design.IsActive
				&& string.Equals(design.StockCode, stock.Stock.Code, StringComparison.Ordinal)))
		{
			// This refusal carries the medium's identifier so the caller can say which medium is
			// still in use.
			return new LabelStockOutcome(LabelStockVerdict.RefusedInUse, uid, 0, 0);
		}

		// The save precedes the audit, so a stale write leaves no audit entry.
		LabelSaveOutcome written = this.stocks.Save(stock);
		if (written.Verdict == LabelSaveVerdict.RefusedStale)
		{
			return new LabelStockOutcome(LabelStockVerdict.RefusedStale, uid, written.Revision,
				written.UpdatedAtUtc);
		}

		await this.AuditAsync(actor, AuditAction.LabelStockChanged, AuditEntityType.LabelStock,
			uid,
			existing is null ? AuditValue.Absent : AuditValue.FromText(Describe(existing)),
			AuditValue.FromText(Describe(stock)),
			cancellationToken).ConfigureAwait(false);

		return new LabelStockOutcome(LabelStockVerdict.Saved, uid, written.Revision,
			written.UpdatedAtUtc);
	}

	/// <summary>Outside the side lengths a medium may have, in micrometres.</summary>
	private static bool OutsideRange(int micrometres) =>
		micrometres is < 10000 or > 500000;
}
