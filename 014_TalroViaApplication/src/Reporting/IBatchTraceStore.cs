using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The traceability read — one <see cref="Feature.BusinessRegister"/> feature
/// serving both of its headings.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.BusinessRegister)]
public interface IBatchTraceStore
{
    /// <summary>
    /// The lots a number could name, oldest first; the empty list when none does under the caller's
    /// branch scope (a branch the caller cannot see is a branch that does not exist).
    /// </summary>
    IReadOnlyList<BatchTraceCandidate> FindByNumber(string batchNo);

    /// <summary>
    /// The flow under the caller's branch scope; <see langword="null"/> when the lot does not exist or
    /// lies where the caller cannot look — the two are told apart by nothing.
    /// </summary>
    BatchTrace? Read(Guid batchUid);
}
#pragma warning restore CA1040
