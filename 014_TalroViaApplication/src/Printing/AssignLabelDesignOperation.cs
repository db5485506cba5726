using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Which design a category's label prints from, overriding what the shop names by default -
/// so a shop selling meat prints a batch label and apparel a size one. It is an
/// operation rather than being folded into <see cref="ChangeLabelDesignOperation"/> because
/// the catalogue is written by others.
///
/// It may be set on any category of any depth, whether or not that category is sellable -
/// the catalogue's own rules are not copied here.
/// </summary>
[EditionFeature(Feature.BarcodeAndLabels)]
public sealed class AssignLabelDesignOperation : GuardedOperation<LabelDesignAssignmentRequest, LabelDesignOutcome>
{
	/// <summary>The designs the assignment is checked against.</summary>
	private readonly ILabelDesignStore designs;

	/// <summary>Where the assignments are held.</summary>
	private readonly ILabelDesignAssignmentStore assignments;

	public AssignLabelDesignOperation(ILabelDesignStore designs,
		ILabelDesignAssignmentStore assignments, IAuditWriter audit, Guid branchUid,
		Func<Guid?> registerUid, BranchRoleSource branchRole = null)
		: base(audit, branchUid, registerUid, branchRole)
	{
		ArgumentNullException.ThrowIfNull(designs);
		ArgumentNullException.ThrowIfNull(assignments);
		this.designs = designs;
		this.assignments = assignments;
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
		LabelDesignAssignmentRequest request, CancellationToken cancellationToken)
	{
		// A request with an empty design identifier means clearing the category's assignment, so
		// no design is looked up then.
		ArgumentNullException.ThrowIfNull(actor);

		if (request.DesignUid != Guid.Empty)
		{
			LabelDesign design = this.designs.ByUid(request.DesignUid);
			if (design is null)
			{
				return new LabelDesignOutcome(LabelDesignVerdict.RefusedUnknownDesign,
					request.DesignUid, 0, 0);
			}

			// An archived design is one the shop rejected; assigning it to a category would let
			// that rejected design print through the back door.
			if (!design.IsActive)
			{
				return new LabelDesignOutcome(LabelDesignVerdict.RefusedDesignArchived,
					request.DesignUid, 0, 0);
			}
		}

		// A category with no assignment reads as the empty identifier, which lets clearing an
		// unassigned category match and return early.
		Guid previous = this.assignments.All().TryGetValue(request.CategoryUid, out Guid held)
			? held
			: Guid.Empty;
		// Reassigning the same design, or clearing one already clear, writes and audits nothing
		// and returns zero revision as a saved outcome.
		if (previous == request.DesignUid)
		{
			return new LabelDesignOutcome(LabelDesignVerdict.Saved, request.DesignUid, 0, 0);
		}

		if (request.DesignUid == Guid.Empty)
		{
			this.assignments.Clear(request.CategoryUid);
		}
		else
		{
			this.assignments.Assign(request.CategoryUid, request.DesignUid);
		}

		// The audit is filed against the category, not the design, with absent values standing for
		// no assignment before or after.
		await this.AuditAsync(actor, AuditAction.LabelDesignAssigned, AuditEntityType.Category,
			request.CategoryUid,
			previous == Guid.Empty ? AuditValue.Absent : AuditValue.FromIdentifier(previous),
			request.DesignUid == Guid.Empty
				? AuditValue.Absent
				: AuditValue.FromIdentifier(request.DesignUid),
			cancellationToken).ConfigureAwait(false);

		return new LabelDesignOutcome(LabelDesignVerdict.Saved, request.DesignUid, 0, 0);
	}
}
