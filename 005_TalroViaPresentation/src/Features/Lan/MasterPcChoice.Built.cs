using FluentIcons.Common;
using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// One row of the found-Masters list, in plain words: whose shop, at which address, and a glyph.
/// </summary>
[EditionFeature(Feature.LanOperation)]
public sealed record MasterPcChoice(MasterPcFound Found, string Title, string Line)
{
    /// <summary>The icon shown beside the row.</summary>
    public Symbol Glyph { get; } = Symbol.Cloud;
}
