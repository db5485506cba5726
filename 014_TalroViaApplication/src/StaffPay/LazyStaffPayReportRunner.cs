using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The real staff report surface, resolved on first use.
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed class LazyStaffPayReportRunner : IReportRunner
{
    /// <summary>
    /// The Lazy is created with its default thread-safe mode, so create runs at most once even when
    /// reports run concurrently; if create throws, that exception is cached and rethrown on every
    /// later call.
    /// </summary>
    private readonly Lazy<StaffPayReportRunner> runner;

    public LazyStaffPayReportRunner(Func<StaffPayReportRunner> create)
        => runner = new(create ?? throw new ArgumentNullException(nameof(create)));

    /// <summary>
    /// Family and Projects are answered without building the runner, so checking ownership never
    /// forces the real runner into being.
    /// </summary>
    public ReportFamily Family => ReportFamily.Employee;

    public bool Projects(ReportId id) => StaffPayReportCatalog.Owns(id);

    public Task<ReportRun> RunAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
        => runner.Value.RunAsync(definition, request, actor, text, cancellationToken);
}

/// <summary>
/// Two reporting surfaces for one family: the first answers what it owns and the second the rest.
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed class ChainedReportRunner : IReportRunner
{
    private readonly IReportRunner first;
    private readonly IReportRunner second;

    /// <summary>Wires the two sources in the order they ask.</summary>
    public ChainedReportRunner(IReportRunner first, IReportRunner second)
    {
        this.first = first ?? throw new ArgumentNullException(nameof(first));
        this.second = second ?? throw new ArgumentNullException(nameof(second));
    }

    /// <inheritdoc />
    public ReportFamily Family => first.Family;

    /// <inheritdoc />
    public bool Projects(ReportId id) => first.Projects(id) || second.Projects(id);

    /// <inheritdoc />
    public Task<ReportRun> RunAsync(ReportDefinition definition, ReportRunRequest request, UserActor actor, ReportText text, CancellationToken cancellationToken)
        => first.Projects(definition.Id)
            ? first.RunAsync(definition, request, actor, text, cancellationToken)
            : second.RunAsync(definition, request, actor, text, cancellationToken);
}
