/*
 * Decides whether a requested numbering series may be saved, and saves it. ExecuteAsync runs a
 * fixed chain of checks (series identity, unchanged document type, branch and register lookups,
 * the definition's own validation, key and binding conflicts, the multi-till guard), and each
 * failing check returns a verdict with nothing written. Warnings then gate the write until the
 * request accepts them. A pass adds or updates the series, carries the counter across a scope
 * change, and records old and new renderings in the audit trail.
 */
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>Saves a numbering series, refusing anything that would silently change the sequence it already issues.</summary>
public sealed class SaveNumberingSeriesOperation : GuardedOperation<SaveNumberingSeries, NumberingChangeOutcome>
{
    private readonly INumberingSeriesStore series;
    private readonly IBranchStore branches;
    private readonly IRegisterStore registers;
    private readonly IIdGenerator ids;
    private readonly INumberingRegimeConstraints regime;
    /// <summary>
    /// Used only by CarryCounter, to move the last allocated number onto a new scope key.
    /// </summary>
    private readonly INumberingCounterStore counters;
    /// <summary>
    /// Read only for its count of live tills, which decides whether a branch-scoped series is
    /// refused.
    /// </summary>
    private readonly IBranchTopologyQuery topology;

    /// <summary>
    /// Built by NumberingAdministration, whose constructor null-checks every dependency, so this
    /// constructor does not check them again.
    /// </summary>
    internal SaveNumberingSeriesOperation(
        INumberingSeriesStore series,
        IBranchStore branches,
        IRegisterStore registers,
        IIdGenerator ids,
        INumberingRegimeConstraints regime,
        INumberingCounterStore counters,
        IBranchTopologyQuery topology,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        this.series = series;
        this.branches = branches;
        this.registers = registers;
        this.ids = ids;
        this.regime = regime;
        this.counters = counters;
        this.topology = topology;
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsNumbering;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.NumberingSeries;

    protected override async Task<NumberingChangeOutcome> ExecuteAsync(
        UserActor actor,
        SaveNumberingSeries request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // An empty SeriesUid means a new series, so no lookup is done and existing stays null.
        var existing = request.SeriesUid == Guid.Empty ? null : series.Find(request.SeriesUid);

        // A non-empty uid that matches nothing is refused rather than treated as a new series
        // under that uid.
        if (request.SeriesUid != Guid.Empty && existing is null)
        {
            return new NumberingChangeOutcome(
                NumberingChangeVerdict.UnknownSeries,
                request.SeriesUid,
                NumberingSeriesFault.None,
                null,
                null);
        }

        if (existing is not null && existing.DocumentType != request.DocumentType)
        {
            // Document type is the one part of a series nothing may change.
            return new NumberingChangeOutcome(
                NumberingChangeVerdict.DocumentTypeImmutable,
                existing.Uid,
                NumberingSeriesFault.None,
                null,
                null);
        }

        var branch = branches.Find(request.BranchUid);
        if (branch is null)
        {
            return new NumberingChangeOutcome(NumberingChangeVerdict.UnknownBranch, request.SeriesUid, NumberingSeriesFault.None, null, null);
        }

        var registerCode = string.Empty;

        // A null RegisterUid and the BranchScopedRegister sentinel both mean a branch-wide series,
        // so registerCode stays empty and no register is looked up.
        if (request.RegisterUid is { } chosen && chosen != NumberingSeriesDefinition.BranchScopedRegister)
        {
            var register = registers.Find(chosen);
            if (register is null)
            {
                return new NumberingChangeOutcome(NumberingChangeVerdict.UnknownRegister, request.SeriesUid, NumberingSeriesFault.None, null, null);
            }

            // The register must belong to the requested branch, or the series would number one
            // branch's till under another branch's code.
            if (register.BranchUid != request.BranchUid)
            {
                return new NumberingChangeOutcome(NumberingChangeVerdict.RegisterNotInBranch, request.SeriesUid, NumberingSeriesFault.None, null, null);
            }

            registerCode = register.Code;
        }

        // An update keeps the stored Uid, so references to the series survive. The sentinel
        // register is stored as null, so both branch-wide spellings produce one stored shape.
        var candidate = new NumberingSeriesDefinition
        {
            Uid = existing?.Uid ?? ids.NewId(),
            DocumentType = request.DocumentType,
            BranchUid = request.BranchUid,
            RegisterUid = request.RegisterUid == NumberingSeriesDefinition.BranchScopedRegister ? null : request.RegisterUid,
            BranchCode = branch.Code,
            RegisterCode = registerCode,
            Prefix = request.Prefix,
            Suffix = request.Suffix,
            PaddedWidth = request.PaddedWidth,
            StartingNumber = request.StartingNumber,
            Increment = request.Increment,
            ResetPeriod = request.ResetPeriod,
            FinancialYearStartMonth = request.FinancialYearStartMonth,
            FinancialYearStartDay = request.FinancialYearStartDay,
            IsActive = request.IsActive,
        };

        // Only the fault is kept, since the built result is not needed here. An invalid shape
        // returns before the store or conflict checks are touched.
        if (!candidate.TryBuild(out _, out var fault))
        {
            return new NumberingChangeOutcome(NumberingChangeVerdict.Invalid, candidate.Uid, fault, null, null);
        }

        // When existing is null this comparison is false, so a new series never reports NoChange.
        // A match writes and audits nothing.
        if (existing == candidate)
        {
            return new NumberingChangeOutcome(NumberingChangeVerdict.NoChange, candidate.Uid, NumberingSeriesFault.None, null, null);
        }

        if (Conflict(candidate) is { } conflicting)
        {
            return conflicting;
        }

        if (!candidate.IsRegisterScoped && IsMultiTill())
        {
            // A branch series on a multi-till install would hand the same number to every
            // till, which is the one thing a numbering series must not do.
            return new NumberingChangeOutcome(
                NumberingChangeVerdict.UnsafeBranchScopeOnMultiTillBranch,
                candidate.Uid,
                NumberingSeriesFault.None,
                null,
                null);
        }

        // Regime requirements are returned alongside the warnings so the saver sees the concrete
        // breaches and not just the TaxRegimeConflict flag.
        var warnings = Warnings(existing, candidate, out var regimeRequirements);

        // With WarningsAccepted set, the same warnings travel back in the Applied outcome instead.
        if (warnings.Count > 0 && !request.WarningsAccepted)
        {
            // Nothing has been written, and the saver is told why.
            return new NumberingChangeOutcome(
                NumberingChangeVerdict.ConfirmationRequired,
                candidate.Uid,
                NumberingSeriesFault.None,
                warnings,
                regimeRequirements);
        }

        if (existing is null)
        {
            series.Add(candidate);
        }
        else
        {
            series.Update(candidate);
            // Runs after the update, so the counter moves only once the new shape is stored.
            CarryCounter(existing, candidate);
        }

        // A new series has no prior value, so the audit records Absent rather than an empty
        // rendering.
        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.NumberingSeries,
            candidate.Uid,
            existing is null ? AuditValue.Absent : AuditValue.FromText(Render(existing)),
            AuditValue.FromText(Render(candidate)),
            cancellationToken).ConfigureAwait(false);

        return new NumberingChangeOutcome(
            NumberingChangeVerdict.Applied,
            candidate.Uid,
            NumberingSeriesFault.None,
            warnings,
            regimeRequirements);
    }

    /// <summary>The one human-readable rendering of a series the operator's permanent record keeps.</summary>
    /// <remarks>Invariant culture, because the records it is written into travel to machines in other regions.</remarks>
    public static string Render(NumberingSeriesDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Enums are written as their numbers, and the financial-year start is day then month, with
        // "-" for a missing part: day 1, month 4 gives "fy=1-4", and neither set gives "fy=---".
        return FormattableString.Invariant(
            $"type={(int)definition.DocumentType};branch={definition.BranchCode};register={definition.RegisterCode};prefix={definition.Prefix};suffix={definition.Suffix};width={definition.PaddedWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)};start={definition.StartingNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)};step={definition.Increment.ToString(System.Globalization.CultureInfo.InvariantCulture)};reset={(int)definition.ResetPeriod};fy={definition.FinancialYearStartDay?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}-{definition.FinancialYearStartMonth?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"};active={(definition.IsActive ? 1 : 0)}");
    }

    private NumberingChangeOutcome? Conflict(NumberingSeriesDefinition candidate)
    {
        // If the key cannot be built, the scope check is skipped and only the binding check below
        // applies.
        if (candidate.TryBuildKey(out var key, out _))
        {
            var other = series.FindByKey(key);

            // Finding the candidate's own Uid is its stored self during an update, not a clash.
            if (other is not null && other.Uid != candidate.Uid)
            {
                // Two series on one key would sequence that scope twice over, and the counter is
                // keyed by where the sequence is rather than by which series wrote the number.
                return new NumberingChangeOutcome(
                    NumberingChangeVerdict.ScopeAlreadyInUse,
                    candidate.Uid,
                    NumberingSeriesFault.None,
                    null,
                    null,
                    other.Uid);
            }
        }

        // Separate from the key check: one document type, branch and register combination may be
        // bound to only one series, even if the keys differ.
        var bound = series.FindByBinding(candidate.DocumentType, candidate.BranchUid, candidate.RegisterUid);

        if (bound is not null && bound.Uid != candidate.Uid)
        {
            return new NumberingChangeOutcome(
                NumberingChangeVerdict.BindingAlreadyInUse,
                candidate.Uid,
                NumberingSeriesFault.None,
                null,
                null,
                bound.Uid);
        }

        return null;
    }

    /// <summary>Whether there is more than one live till.</summary>
    private bool IsMultiTill() => topology.Read().Count > 1;

    /// <summary>Carries what a series has numbered through a change of the scope it was numbered over.</summary>
    /// <remarks>Only when both keys parse, since a series with no effective scope has numbered nothing.</remarks>
    private void CarryCounter(NumberingSeriesDefinition was, NumberingSeriesDefinition now)
    {
        // Nothing moves if either key fails to build or the scope key is unchanged, since the
        // counter already sits where the series numbers.
        if (!was.TryBuildKey(out var before, out _) || !now.TryBuildKey(out var after, out _) || before == after)
        {
            return;
        }

        var counter = counters.Read(before);

        if (counter is null)
        {
            return;
        }

        var existing = counters.Read(after);
        // The higher of the two last numbers wins, so a counter never goes backwards: carrying 120
        // onto a key already at 150 writes 150, and onto an unused key writes 120. The period
        // comes from the old counter.
        var highest = existing is null
            ? counter.LastAllocatedNumber
            : Math.Max(existing.LastAllocatedNumber, counter.LastAllocatedNumber);

        counters.Write(NumberingCounter.For(after, counter.Period, highest));
    }

    private List<NumberingWarning> Warnings(
        NumberingSeriesDefinition? existing,
        NumberingSeriesDefinition candidate,
        out IReadOnlyList<string> regimeRequirements)
    {
        var warnings = new List<NumberingWarning>();

        // Counts the branch's non-archived registers, not the topology's live tills, so this can
        // warn even where IsMultiTill allowed a branch-wide series.
        if (!candidate.IsRegisterScoped && candidate.IsActive && registers.ListOf(candidate.BranchUid).Count(other => !other.IsArchived) > 1)
        {
            warnings.Add(NumberingWarning.BranchScopedWithSeveralRegisters);
        }

        // The comparison is on branch and register codes, matching the codes the counter key is
        // built from, so a code change warns even when the uids stay the same.
        if (existing is not null && (existing.BranchCode != candidate.BranchCode || existing.RegisterCode != candidate.RegisterCode))
        {
            warnings.Add(NumberingWarning.ScopeChangeStartsANewCounter);
        }

        // Assigned on every path, so the out value is always set even when no other warning fires.
        regimeRequirements = regime.Violations(candidate);

        if (regimeRequirements.Count > 0)
        {
            warnings.Add(NumberingWarning.TaxRegimeConflict);
        }

        return warnings;
    }
}
