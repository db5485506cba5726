using FluentIcons.Common;
using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// One of the Master PCs the pick-one page lists.
/// </summary>
/// <param name="Found">What the look for Master PCs found.</param>
/// <param name="Title">What the Master PC is called.</param>
/// <param name="Line">Its address and how recently it answered.</param>
[EditionFeature(Feature.Lan)]
public sealed record MasterPcChoice(MasterPcFound Found, string Title, string Line)
{
    /// <summary>The glyph shown on the line.</summary>
    public Symbol Glyph { get; } = (Symbol)106;
}
