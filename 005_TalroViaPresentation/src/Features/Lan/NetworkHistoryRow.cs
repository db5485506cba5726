using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>One chain record's install indicator: the record's ordinal and
/// name, its <c>held/claimed</c> captions, and the <c>behind</c> counts.
/// Rows are keyed by ordinal.</summary>
[EditionFeature(Feature.LanDesktop)]
public sealed record NetworkHistoryRow(int Ordinal, string Name, string Held,
    string Claimed, string Behind, string RelayBehind)
{
    /// <summary>Something lags behind, and a declared count is shown.</summary>
    public bool HasBehind => Behind.Length > 0;

    /// <summary>The Home is behind even what its relay is claimed to
    /// hold.</summary>
    public bool HasRelayBehind => RelayBehind.Length > 0;
}
