using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// The answer of opening a register session: the verdict, the session it
/// concerns, and the user holding the register when the open was blocked.
/// </summary>
public readonly record struct RegisterSessionOutcome(
    RegisterSessionVerdict Verdict,
    RegisterSession Session,
    Guid BlockingUserUid);
