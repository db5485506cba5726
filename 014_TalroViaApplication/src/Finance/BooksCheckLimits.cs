/*
 * Caps for the books check; inventory tolerance is zero, demanding exact agreement.
 */
namespace TalroVia.Application.Finance;

public static class BooksCheckLimits
{
    public const int FindingsPerKind = 25;

    public const int RecentSessions = 100;

    public const long InventoryToleranceScaled = 0L;
}
