using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>What running one report produced.</summary>
/// <param name="Verdict">
/// The one fact that decides what the reports window renders — the running pipeline evaluated
/// the permission, the family projection and the drill's reach first, and whatever it found is
/// here, announced rather than left for the renderer to work out.
/// </param>
/// <param name="Sheet">
/// The projection, present only when <see cref="Verdict"/> is <see cref="ReportRunVerdict.Produced"/>;
/// null otherwise, because every other verdict names why there is nothing to print.
/// </param>
/// <param name="Required">
/// The permission the operator would need, present only when the verdict is
/// <see cref="ReportRunVerdict.Refused"/> — the window names what it would take without
/// granting anything.
/// </param>
/// <param name="NoticeKey">
/// The notice to show instead of a sheet, present when the report is
/// <see cref="ReportRunVerdict.UnavailableByConstruction"/> (the key it is willing to show) or
/// when a family notices a gap it knows (say, an account this operator may not see). Always a
/// KEY and never display text, so a language the system does not yet speak still has something
/// to say at the window's edge.
/// </param>
[EditionFeature(Feature.ReportingSuite)]
public readonly record struct ReportRun(
    ReportRunVerdict Verdict,
    ReportSheet? Sheet,
    PermissionKey Required,
    string? NoticeKey)
{
    /// <summary>A run that produced what the report shows.</summary>
    public static ReportRun Of(ReportSheet sheet)
        => new(ReportRunVerdict.Produced, sheet, default, NoticeKey: null);

    /// <summary>A run this actor is not allowed to have.</summary>
    public static ReportRun Refused(PermissionKey required)
        => new(ReportRunVerdict.Refused, null, required, NoticeKey: null);

    /// <summary>A run whose report reports nothing yet, and says so with its notice.</summary>
    public static ReportRun Unavailable(string noticeKey)
        => new(ReportRunVerdict.UnavailableByConstruction, null, default, noticeKey);

    /// <summary>A run whose family has no projection in this edition.</summary>
    public static ReportRun NotProjected()
        => new(ReportRunVerdict.NotProjectedYet, null, default, NoticeKey: null);
}

/// <summary>
/// The projections, found by family — the running pipeline's one flexibility.
/// </summary>
/// <remarks>
/// <para>
/// A screen holds its own runner: eleven lines, the use case, the presenter, the notice, and
/// nothing a sibling screen could be confused with. Every report runs through one pipeline
/// instead — one door, so the account check and the filter ranges have exactly one home — and
/// that costs a report nothing in its shape, because the projection is reached by its family:
/// a file reporting sales holds the SALES projection, the file reporting what customers owe
/// holds theirs, and a report nobody has built yet is not reachable by construction, for no
/// screen works the same way.
/// </para>
/// <para>
/// The second edition adds a family by adding its projection. No application code names a
/// report: the running pipeline asks the family and the filters the report declares, and a
/// report with no projection yet is SAID to have none — the running column does not report a
/// number with a blank where the number belongs.
/// </para>
/// </remarks>
[EditionFeature(Feature.ReportingSuite)]
public sealed class ReportRunners
{
    /// <summary>
    /// Keyed by family, so a report reaches its projection without any code naming the report
    /// itself.
    /// </summary>
    private readonly Dictionary<ReportFamily, IReportRunner> byFamily;

    public ReportRunners(IReadOnlyList<IReportRunner> runners)
    {
        // A null list fails here rather than surfacing later as a null reference inside the
        // grouping below.
        ArgumentNullException.ThrowIfNull(runners);

        // Two projections behind one family would each announce themselves and then argue
        // about which one ran. A family has one projection; the first duplicate is named so
        // the composition root is corrected rather than silently preferring one.
        var duplicated = runners.GroupBy(r => r.Family).FirstOrDefault(g => g.Count() > 1);
        // Only the first duplicated family is reported; any further duplicates surface one at a
        // time as each is corrected.
        if (duplicated is not null)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"Two runners claim the {duplicated.Key} family; a family has one projection."),
                nameof(runners));
        }

        // Safe to build only after the duplicate check, since ToDictionary would otherwise throw
        // its own, less helpful, key-exists exception.
        byFamily = runners.ToDictionary(r => r.Family);
    }

    /// <summary>True when this report's family has a projection this running window can use.</summary>
    public bool CanRun(ReportDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Short-circuits in the same order RunAsync gates: an unavailable report never consults
        // the family map, and a present runner must still accept this report's id.
        return definition.IsAvailable
               && byFamily.TryGetValue(definition.Family, out var runner)
               && runner.Projects(definition.Id);
    }

    /// <summary>
    /// Runs a report, through every gate the pipeline holds, and says what it found.
    /// </summary>
    /// <remarks>
    /// The gates run in the order a person meets them: an unbuilt report answers with its
    /// notice; a family this edition cannot project answers that it has no projection yet.
    /// The per-report filter convention (reporting-relative end date, account-scoped range)
    /// lives in the running pipeline and the projection — these gates stay family-shaped so
    /// a new family adopts the convention by producing rows through its own projection, not
    /// by growing this class.
    /// </remarks>
    public Task<ReportRun> RunAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken = default)
    {
        // Request and text are not checked at this layer; a null definition or actor fails before
        // any gate runs.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);

        // Checked before the family lookup, so an unbuilt report shows its own notice even when
        // its family has a runner.
        if (!definition.IsAvailable)
        {
            return Task.FromResult(ReportRun.Unavailable(definition.UnavailableNoticeKey));
        }
        // A family can have a runner that still declines this report's id; both cases answer the
        // same way, with no projection.
        if (!byFamily.TryGetValue(definition.Family, out var runner) || !runner.Projects(definition.Id))
        {
            // The early answers complete synchronously; only the projection's own run is awaited
            // by the caller.
            return Task.FromResult(ReportRun.NotProjected());
        }
        // The request and text pass through unchecked here; the projection owns their validation,
        // and any permission refusal or notice comes back from it.
        return runner.RunAsync(definition, request, actor, text, cancellationToken);
    }
}
