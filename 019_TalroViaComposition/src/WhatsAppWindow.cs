using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The Windows desktop as the WhatsApp paste sees it: whether the window in front is WhatsApp (the
/// desktop app, or a browser showing WhatsApp Web), and the Ctrl+V sent to it. Callers ask only on
/// Windows; anywhere else the window is never in front and nothing is sent.
/// </summary>
[EditionFeature(Feature.WhatsAppDocuments)]
internal static class WhatsAppWindow
{
    private const string Name = "WhatsApp";
    private const byte VkControl = 0x11;
    private const byte VkV = 0x56;
    private const uint KeyUp = 0x0002;

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);

    /// <summary>True when the foreground window belongs to a WhatsApp process or is titled WhatsApp.</summary>
    internal static bool IsInFront()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var window = GetForegroundWindow();
            if (window == IntPtr.Zero)
            {
                return false;
            }

            var title = new StringBuilder(256);
            // A browser tab on WhatsApp Web carries the name in its window title.
            if (GetWindowText(window, title, title.Capacity) > 0
                && title.ToString().Contains(Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            GetWindowThreadProcessId(window, out uint processId);
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName.StartsWith(Name, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
                                      or DllNotFoundException or EntryPointNotFoundException)
        {
            // A process that ended meanwhile, or a system without the library, is not WhatsApp.
            return false;
        }
    }

    /// <summary>Sends Ctrl+V to whatever holds the keyboard focus; callers check <see cref="IsInFront"/> first.</summary>
    internal static void SendPaste()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            keybd_event(VkControl, 0, 0, UIntPtr.Zero);
            keybd_event(VkV, 0, 0, UIntPtr.Zero);
            keybd_event(VkV, 0, KeyUp, UIntPtr.Zero);
            keybd_event(VkControl, 0, KeyUp, UIntPtr.Zero);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Nothing to paste with; the file stays on the clipboard for a paste by hand.
        }
    }
}
