using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>
/// Saves a label template's <b>whole</b> design: the sheet, the label, every element placed on
/// it.
///
/// <para>The design is checked against <see cref="LabelCanvas.Validate"/> <b>before</b> anything
/// is written. A sheet that clips a field at print time is the failure this product is most
/// careful about, and a "Save anyway" path would reach it through us.</para>
///
/// <para>The audit is the same value for an edit and a disable — diff the snapshots to tell.</para>
/// </summary>
[EditionFeature(Feature.RichPrinting)]
public sealed class ChangeLabelTemplateOperation : GuardedOperation<LabelTemplateRequest, LabelTemplateOutcome>
{
    private readonly ILabelTemplateStore templates;
    private readonly IIdGenerator ids;

    /// <exception cref="ArgumentNullException">Any capability the guarded base needs is null.</exception>
    public ChangeLabelTemplateOperation(
        ILabelTemplateStore templates,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(ids);
        this.templates = templates;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission { get; } = Permissions.LabelTemplateManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType { get; } = AuditEntityType.LabelTemplate;

    protected override async Task<LabelTemplateOutcome> ExecuteAsync(UserActor actor, LabelTemplateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        LabelTemplate? design = request.Design;

        // A null design and a blank or whitespace-only name share one refusal, and nothing is
        // validated, read or written.
        if (design is null || design.Name.Trim().Length == 0)
        {
            return new LabelTemplateOutcome(LabelTemplateVerdict.RefusedNameMissing, Guid.Empty, Array.Empty<LabelRefusal>(), 0, 0L);
        }

        // Validation runs before any store call, so a refused design never reaches the store and
        // never gets an id.
        IReadOnlyList<LabelRefusal> refusals = LabelCanvas.Validate(design, request.DotsPerInch);
        // The full refusal list is returned on refusal and on success alike, so whatever Validate
        // reports without refusing still reaches the caller.
        if (LabelCanvas.IsRefused(refusals))
        {
            return new LabelTemplateOutcome(LabelTemplateVerdict.RefusedWillNotPrint, design.Uid, refusals, 0, 0L);
        }

        // An empty Uid marks a new template: a fresh id is drawn here and used for the save, the
        // audit and the outcome.
        Guid uid = design.Uid == Guid.Empty ? ids.NewId() : design.Uid;
        // The previous snapshot is read before Save, since afterwards the store would hand back
        // the new design; a new template has no previous one and audits as Absent.
        LabelTemplate? previous = design.Uid == Guid.Empty ? null : templates.ByUid(uid);

        // The design is saved under the resolved uid, so an empty Uid never reaches the store.
        LabelTemplateSaveOutcome save = templates.Save(design with { Uid = uid });
        // A stale save returns the store's revision and timestamp and writes no audit entry.
        if (save.Verdict == LabelTemplateSaveVerdict.RefusedStale)
        {
            return new LabelTemplateOutcome(LabelTemplateVerdict.RefusedStale, uid, refusals, save.Revision, save.UpdatedAtUtc);
        }
        {
            // The audit entry is written only after the save succeeds; a failing audit write
            // surfaces after the template is already stored.
            await AuditAsync(
                actor, AuditAction.LabelTemplateChanged, AuditEntityType.LabelTemplate, uid,
                previous is null ? AuditValue.Absent : AuditValue.FromText(Describe(previous)),
                AuditValue.FromText(Describe(design with { Uid = uid })),
                cancellationToken).ConfigureAwait(false);
            return new LabelTemplateOutcome(LabelTemplateVerdict.Saved, uid, refusals, save.Revision, save.UpdatedAtUtc);
        }
    }

    /// <summary>What is on record — both snapshots are written out in full, since both exist.</summary>
    public static string Describe(LabelTemplate design)
    {
        ArgumentNullException.ThrowIfNull(design);

        // The header fields use the invariant culture, so the snapshot text does not change with
        // the branch's locale and two snapshots can be compared line by line.
        var parts = new List<string>
        {
            string.Concat(
                FormattableString.Invariant($"name={design.Name};kind={design.Kind};"),
                FormattableString.Invariant($"size={design.WidthMicrometres}x{design.HeightMicrometres}um;"),
                FormattableString.Invariant($"margins={design.MarginLeftMicrometres},{design.MarginTopMicrometres},{design.MarginRightMicrometres},{design.MarginBottomMicrometres};"),
                FormattableString.Invariant($"gap={design.GapMicrometres};mark={design.Mark};rotation={design.OrientationDegrees};"),
                FormattableString.Invariant($"across={design.LabelsAcross};active={(design.IsActive == false ? 0 : 1)};default={(design.IsDefault == false ? 0 : 1)}")),
        };

        // Each element takes one line in the order Elements yields them; an element with no
        // symbology shows "-" there.
        parts.AddRange(design.Elements.Select(element =>
            FormattableString.Invariant($"[{element.Ordinal}] {element.Field} ")
            + FormattableString.Invariant($"box={element.XMicrometres},{element.YMicrometres},{element.WidthMicrometres}x{element.HeightMicrometres}um ")
            + FormattableString.Invariant($"pt={element.PointSizeHundredths / 100m} align={element.Alignment} rot={element.RotationDegrees} ")
            + FormattableString.Invariant($"sym={element.Symbology?.ToString() ?? "-"} digits={(element.ShowDigits == false ? 0 : 1)}")));

        return string.Join('\n', parts);
    }
}

/// <summary>The category and the template it should print labels with.</summary>
/// <param name="CategoryUid">The department or subdepartment that carries the template.</param>
/// <param name="TemplateUid">The saved template; Empty revokes what the category points at.</param>
[EditionFeature(Feature.RichPrinting)]
public readonly record struct LabelTemplateAssignmentRequest(Guid CategoryUid, Guid TemplateUid);

/// <summary>
/// Re-points a category at a saved label template, or revokes what it points at.
///
/// <para>This sits on its own operation because it is not a design save. It is guarded all the
/// same: which label a category prints with is a management decision.</para>
/// </summary>
[EditionFeature(Feature.RichPrinting)]
public sealed class AssignLabelTemplateOperation : GuardedOperation<LabelTemplateAssignmentRequest, LabelTemplateOutcome>
{
    private readonly ILabelTemplateStore templates;
    private readonly ILabelTemplateAssignmentStore assignments;

    /// <exception cref="ArgumentNullException">A capability the guarded base needs is null.</exception>
    public AssignLabelTemplateOperation(
        ILabelTemplateStore templates,
        ILabelTemplateAssignmentStore assignments,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(assignments);
        this.templates = templates;
        this.assignments = assignments;
    }

    protected override PermissionKey RequiredPermission { get; } = Permissions.LabelTemplateManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType { get; } = AuditEntityType.LabelTemplate;

    protected override async Task<LabelTemplateOutcome> ExecuteAsync(UserActor actor, LabelTemplateAssignmentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        bool revoke = request.TemplateUid == Guid.Empty;

        // An assignment must point at a template the store knows; a revoke skips this lookup.
        if (!revoke && templates.ByUid(request.TemplateUid) is null)
        {
            return new LabelTemplateOutcome(LabelTemplateVerdict.RefusedUnknownTemplate, request.TemplateUid, Array.Empty<LabelRefusal>(), 0, 0L);
        }

        // The prior assignment is read before the write so the audit can show it; a category with
        // none audits as Absent.
        Guid previous = assignments.All().TryGetValue(request.CategoryUid, out Guid held) ? held : Guid.Empty;

        // A revoke clears the category even when it held nothing, and the audit then records
        // Absent to Absent.
        if (revoke) assignments.Clear(request.CategoryUid);
        else assignments.Assign(request.CategoryUid, request.TemplateUid);

        await AuditAsync(
            actor, AuditAction.LabelTemplateAssigned, AuditEntityType.Category, request.CategoryUid,
            previous == Guid.Empty ? AuditValue.Absent : AuditValue.FromIdentifier(previous),
            revoke ? AuditValue.Absent : AuditValue.FromIdentifier(request.TemplateUid),
            cancellationToken).ConfigureAwait(false);

        // On a revoke the outcome carries Guid.Empty as the template uid.
        return new LabelTemplateOutcome(LabelTemplateVerdict.Saved, request.TemplateUid, Array.Empty<LabelRefusal>(), 0, 0L);
    }
}

/// <summary>What a template save came to.</summary>
[EditionFeature(Feature.RichPrinting)]
public readonly record struct LabelTemplateSaveOutcome(LabelTemplateSaveVerdict Verdict, int Revision, long UpdatedAtUtc);
