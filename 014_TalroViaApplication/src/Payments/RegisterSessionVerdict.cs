namespace TalroVia.Application.Payments;

/// <summary>
/// What a register-session action came to. Every refusal is a distinct member: a manager must never
/// hear "couldn't reopen" when the real reason is "there is nothing closed to reopen".
/// </summary>
public enum RegisterSessionVerdict
{
    /// <summary>Applied.</summary>
    Applied = 1,

    /// <summary>The drawer is already open, so there is nothing to open.</summary>
    AlreadyOpen = 2,

    /// <summary>There is no open session to close.</summary>
    NotOpen = 3,

    /// <summary>Opening with money needs a reason - an unexplained cash movement is exactly what this program exists to find.</summary>
    OpeningReasonRequired = 4,

    /// <summary>Taking money out needs a reason - an unexplained cash movement is exactly what this program exists to find.</summary>
    ClosingReasonRequired = 5,

    /// <summary>The counted and returned amounts do not hold together.</summary>
    CountNotValid = 6,

    /// <summary>Another device closed it a moment earlier.</summary>
    UnknownSession = 7,

    /// <summary>There is no closed session to reopen.</summary>
    NotClosed = 8,

    /// <summary>Reopening is a write against a drawer that has already balanced once, so a reason is owed.</summary>
    ReopenReasonRequired = 9,

    /// <summary>This terminal has no register, so it has no till to open or close.</summary>
    Unregistered = 10,
}
