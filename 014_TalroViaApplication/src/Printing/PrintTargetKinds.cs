/*
 * Tells whether a print target is one of the four ESC/POS kinds. Any other value returns false.
 */
namespace TalroVia.Application.Printing;

public static class PrintTargetKinds
{
    public static bool IsEscPos(this PrintTargetKind target)
    {
        return target == PrintTargetKind.EscPosUsb
            || target == PrintTargetKind.EscPosBluetooth
            || target == PrintTargetKind.EscPosNetwork
            || target == PrintTargetKind.EscPosWindowsQueue;
    }
}
