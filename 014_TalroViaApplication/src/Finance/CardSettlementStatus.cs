/*
 * Card settlement states waiting, settled or skipped, numbered from one.
 */
namespace TalroVia.Application.Finance;

public enum CardSettlementStatus
{
    Waiting = 1,
    Settled = 2,
    Skipped = 3,
}
