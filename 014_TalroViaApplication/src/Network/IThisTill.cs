using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What this computer is called on the branch's list.
///
/// Display name only, and deliberately not in the signed surface: what it
/// places, what numbers it issues, what it declares about itself and who it is.
/// A name can be the same as another computer's, and the protocol says
/// that is tolerated, which is possible only because nothing routes on it and
/// nothing should be able to.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IThisTill
{
    /// <summary>
    /// Whatever this computer goes out announcing itself as: its own name, or
    /// failing that the computer's, or the office's name for its own kind.
    ///
    /// One place rather than five, because an announcement falling back to a
    /// different name than the one shown on screen was the ordinary way the
    /// two fell apart.
    /// </summary>
    string Name();

    /// <summary>
    /// Blank or null takes the fallback rather than saving an empty name, so
    /// that the table always has something to show and one write path to test.
    /// </summary>
    TillNameVerdict Rename(string name);
}
