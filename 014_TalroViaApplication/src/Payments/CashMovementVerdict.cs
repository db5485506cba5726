/*
 * Names the outcomes of recording or reversing a cash movement in a session.
 */
namespace TalroVia.Application.Payments;

public enum CashMovementVerdict
{
    Recorded = 1,
    AmountRequired = 2,
    ReasonRequired = 3,
    ExceedsDrawer = 4,
    NoOpenSession = 5,
    UnknownMovement = 6,
    AlreadyReversed = 7,
}
