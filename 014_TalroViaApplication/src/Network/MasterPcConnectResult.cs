using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What a connection to a master PC came to.
///
/// A vocabulary of the user interface's own, because the connection has more
/// ways to end than pairing does and its refusals mean different things to the
/// person who typed the code: a wrong code can be retried, an exhausted one
/// asks for a new code, and a computer that is already set up somewhere must
/// say so rather than be silently moved.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum MasterPcConnectResult
{
    /// <summary>
    /// The only success value; every other value explains why setting up stopped.
    /// </summary>
    Connected = 1,
    /// <summary>
    /// The code can be retried, unlike an exhausted or expired one.
    /// </summary>
    CodeWrong,
    /// <summary>
    /// Further tries are refused, so a new code has to be shown on the master PC.
    /// </summary>
    TooManyTries,
    CodeExpired,
    NoCodeShown,
    NotValidLicence,
    Unreachable,
    /// <summary>
    /// Reported rather than moving this computer to another master PC without the operator choosing
    /// to.
    /// </summary>
    AlreadyPaired,

    /// <summary>
    /// Our own mistake or the other computer's: the code could not have been
    /// what was entered.
    /// </summary>
    CodeMalformed,

    /// <summary>
    /// Not a refusal, and must not be shown as if the typed code was wrong.
    ///
    /// The code was right, the computers met, and trusting each other failed
    /// both ways. Giving the same screen here as for a wrong code had the
    /// operator retyping a code that had already been accepted.
    /// </summary>
    CannotPair,

    /// <summary>The connection ended before this computer had finished preparing.</summary>
    PreparingIncomplete,
}
