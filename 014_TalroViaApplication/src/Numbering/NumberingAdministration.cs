using TalroVia.Application;
using TalroVia.Application.Network;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>The operation request for a SaveNumberingSeries operation.</summary>
public sealed record SaveNumberingSeries(
    Guid SeriesUid,
    NumberedDocumentType DocumentType,
    Guid BranchUid,
    Guid? RegisterUid,
    string Prefix,
    string Suffix,
    int PaddedWidth,
    long StartingNumber,
    long Increment,
    NumberingResetPeriod ResetPeriod,
    int? FinancialYearStartMonth = null,
    int? FinancialYearStartDay = null,
    bool IsActive = true,
    bool WarningsAccepted = false);

/// <summary>
/// A jurisdiction's numbering constraints, discovered at runtime — the regime sends none today.
/// The seam stays: a regime adapter answers from the tax module's settings + registry when a
/// jurisdiction arrives that constrains numbering (a tax invoice needing a compliant, sequential
/// series); until then the fail-safe default is "no constraints".
/// </summary>
public interface INumberingRegimeConstraints
{
    /// <summary>
    /// Shared default when no jurisdiction constrains numbering; one stateless instance serves
    /// every caller, since it never reports a violation.
    /// </summary>
    public static INumberingRegimeConstraints None { get; } = new NoRegimeConstraints();

    /// <summary>Plain-language problems a series shape leaves in breach of the regime.</summary>
    public IReadOnlyList<string> Violations(NumberingSeriesDefinition series);

    /// <summary>
    /// Private so the only way to obtain the empty regime is through None, keeping "no constraints"
    /// a single, recognisable instance.
    /// </summary>
    private sealed class NoRegimeConstraints : INumberingRegimeConstraints
    {
        /// <summary>
        /// An empty list means the series shape passes; callers treat any entry as a plain-language
        /// breach.
        /// </summary>
        public IReadOnlyList<string> Violations(NumberingSeriesDefinition series)
            => Array.Empty<string>();
    }
}

/// <summary>Administration over the numbering aggregate: series definitions.</summary>
public sealed class NumberingAdministration
{
    /// <summary>
    /// Every dependency is checked before the operation is built, so a missing store fails here
    /// rather than on the first save.
    /// </summary>
    public NumberingAdministration(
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
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(branches);
        ArgumentNullException.ThrowIfNull(registers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(regime);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(topology);
        // The operation is created once and bound to this branch and optional register, so every
        // save through this instance acts for that till.
        Save = new(series, branches, registers, ids, regime, counters, topology, audit, branchUid, registerUid);
    }

    /// <summary>SaveNumberingSeries — persist one series shape so its counter enforces it from the first claim.</summary>
    public SaveNumberingSeriesOperation Save { get; }
}
