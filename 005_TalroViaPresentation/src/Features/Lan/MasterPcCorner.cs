using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// The corner option to use a Master PC already set up on the network instead of typing a licence key or setting the till up by hand.
///
/// This only builds the option; what it does is the caller's action.
/// </summary>
[EditionFeature(Feature.MultiTillNetwork)]
public static class MasterPcCorner
{
    /// <summary>Builds the corner option with its caption, icon and action.</summary>
    public static CornerAction Create(ILocaliser localiser, Action connect)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(connect);

        // The caption is read once here, so the option keeps the language current when it was
        // built.
        return new CornerAction(
            localiser.Text(SignUpStringKeys.P1MasterPc),
            Symbol.Desktop,
            connect);
    }
}
