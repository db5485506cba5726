/*
 * Opens the host's display settings page, by shell-executing a settings URI on Windows or running
 * the open command on macOS, and returns true once the launch call finishes without throwing.
 */
using System.ComponentModel;
using System.Diagnostics;

using TalroVia.Application.CustomerDisplay;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.CustomerDisplay;

/// <summary>Opens the host operating system's display arrangement page.</summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class OperatingSystemDisplaySettings : IDisplaySettingsOpener
{
    private const string WindowsPage = "ms-settings:display";
    private const string MacPage = "x-apple.systempreferences:com.apple.preference.displays";

    /// <summary>Whether this host OS exposes a native display settings page.</summary>
    public bool CanOpen => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>Opens the supported operating system display page. Unsupported OSes return false.</summary>
    public bool Open()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // UseShellExecute lets the shell resolve the URI scheme instead of treating it as
                // an executable path.
                var info = new ProcessStartInfo(WindowsPage) { UseShellExecute = true };
                // The handle is disposed at once without waiting, so a null from Start still
                // returns true.
                using var process = Process.Start(info);
                return true;
            }

            if (OperatingSystem.IsMacOS())
            {
                var info = new ProcessStartInfo("open") { UseShellExecute = false };
                // ArgumentList passes the URI as one argument without manual quoting.
                info.ArgumentList.Add(MacPage);
                using var process = Process.Start(info);
                return true;
            }
        }
        catch (Win32Exception)
        {
            // A failed launch reports false instead of throwing.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // Reached on any OS where CanOpen is false.
        return false;
    }
}
