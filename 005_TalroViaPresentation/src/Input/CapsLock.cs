using System.Runtime.InteropServices;
namespace TalroVia.Presentation.Input;
/// Queries the operating system's Caps Lock state.
public static class CapsLock
{
    const int VkCapital = 0x14;

    [DllImport("user32.dll", EntryPoint = "GetKeyState")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern short GetKeyState(int nVirtKey);

    /// Whether Caps Lock is on. False where the platform does not expose the state.
    public static bool IsOn =>
        OperatingSystem.IsWindows() && TryIsOn(out var on) && on;

    private static bool TryIsOn(out bool on)
    {
        // A missing library or entry point reads as off rather than throwing.
        try
        {
            // The low-order bit of GetKeyState reports the toggle state, not whether the key is
            // held down.
            on = (GetKeyState(VkCapital) & 1) != 0;
            return true;
        }
        catch (EntryPointNotFoundException) { on = false; return false; }
        catch (DllNotFoundException) { on = false; return false; }
    }
}
