using TalroVia.Application.Security;

namespace TalroVia.Composition;

/// <summary>
/// The third slice of the startup-facts pool: the facts the sign-in surface
/// paints with before anyone signs in — the business the terminal serves, the
/// name this terminal goes by, the register it rings up on, and who may sign in (never a
/// secret: the verification material stays with the sign-in worker). Stale after a different
/// operator reads it; the post-sign-in profile refresh repairs that.
/// </summary>
internal sealed record SignInStartupFacts(
    string BusinessName,
    string TerminalName,
    string RegisterName,
    IReadOnlyList<SignInCandidate> Candidates);
