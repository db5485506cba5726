/*
 * Two IFactoryResetStore implementations: a shared instance that answers as if no engine is
 * composed, and a forwarder that reads host.FactoryResetStore on each call. A store set on the
 * host later is therefore used by the forwarder without creating a new one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Backup;

namespace TalroVia.Composition;

/// <summary>The factory reset store used while no engine is composed: nothing to survey, nothing staged.</summary>
internal sealed class UnavailableFactoryResetStore : IFactoryResetStore
{
    public static UnavailableFactoryResetStore Instance { get; } = new UnavailableFactoryResetStore();

    /// <summary>
    /// Every count is zero and the block is EngineUnavailable, so a caller sees why nothing can be
    /// reset.
    /// </summary>
    public Task<FactoryResetSurvey> SurveyAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new FactoryResetSurvey(0L, 0L, 0L, 0L, 0L, 0L, 0, FactoryResetBlock.EngineUnavailable));

    public Task<bool> ServerReachableAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// The failure is carried by the Failed status and message, while the block stays None.
    /// </summary>
    public Task<FactoryResetStaged> StageAsync(FactoryResetStageRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new FactoryResetStaged(FactoryResetStaging.Failed, FactoryResetBlock.None,
            "the engine is not composed"));
}

/// <summary>Forwards to the host's factory reset store as it stands at the time of each call.</summary>
internal sealed class DeferredFactoryResetStore : IFactoryResetStore
{
    private readonly ApplicationHost host;

    public DeferredFactoryResetStore(ApplicationHost host)
    {
        // Every forwarded call dereferences host, so a null host is refused at construction.
        ArgumentNullException.ThrowIfNull(host);
        this.host = host;
    }

    /// <summary>
    /// The property is read each time rather than cached, which is what lets a later store take
    /// effect.
    /// </summary>
    public Task<FactoryResetSurvey> SurveyAsync(CancellationToken cancellationToken) =>
        host.FactoryResetStore.SurveyAsync(cancellationToken);

    public Task<bool> ServerReachableAsync(CancellationToken cancellationToken) =>
        host.FactoryResetStore.ServerReachableAsync(cancellationToken);

    public Task<FactoryResetStaged> StageAsync(FactoryResetStageRequest request, CancellationToken cancellationToken) =>
        host.FactoryResetStore.StageAsync(request, cancellationToken);
}
