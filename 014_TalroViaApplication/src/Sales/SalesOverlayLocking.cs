using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>
/// Which of the selling screen's obscuring screens keep the automatic lock from being taken.
/// </summary>
public static class SalesOverlayLocking
{
    /// <summary>
    /// Whether the automatic lock is held off while this overlay is open. True for
    /// <see cref="SalesOverlayKind.Payment"/> and <see cref="SalesOverlayKind.Approval"/>.
    /// </summary>
    public static bool BlocksAutoLock(this SalesOverlayKind kind) => kind switch
    {
        SalesOverlayKind.Payment => true,
        SalesOverlayKind.Approval => true,
        _ => false,
    };
}
