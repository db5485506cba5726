using System.Runtime.InteropServices;

namespace TalroVia.Presentation.Theme;

/// <summary>
/// Whether the person at this computer has asked the system for less motion. Windows says so
/// through its "show animations" setting; elsewhere there is no such setting to read, and motion
/// stays on.
/// </summary>
public static class ReducedMotion
{
    private const uint GetClientAreaAnimation = 0x1042;

    /// <summary>Read on each call, so a change in the system setting shows at the next read.</summary>
    public static bool IsPreferred
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            // SPI_GETCLIENTAREAANIMATION answers whether animations are on; off means reduced motion.
            return SystemParametersInfo(GetClientAreaAnimation, 0, out var animate, 0) && !animate;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(
        uint action, uint parameter, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}
