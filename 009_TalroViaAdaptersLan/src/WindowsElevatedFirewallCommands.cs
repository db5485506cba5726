using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Network;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// Runs netsh commands in ONE elevated cmd under a verb="runas" consent prompt and waits under a
/// deadline. CreateProcess REJECTS verb="runas"+Redirect (ERROR_ACCESS_DENIED), so this path is
/// ShellExecute-only: UseShellExecute=true, no Redirect*. The commands are joined with " & "
/// inside one cmd /c argument, so several netsh commands run under a single consent prompt.
/// Windows-only: a runtime OperatingSystem guard reports a launch failure on other hosts.
/// </summary>
public sealed class WindowsElevatedFirewallCommands : IElevatedFirewallCommandRunner
{
    // ERROR_CANCELLED from ShellExecute - the operator declined the consent prompt:
    // Declined, distinguished from a genuine launch failure.
    private const int ErrorCancelled = 1223;

    // A netsh add is a millisecond operation; anything past this is a wedged process and
    // is reported as a launch failure, never a hang of the caller.
    private static readonly System.TimeSpan Deadline = System.TimeSpan.FromMinutes(2);

    /// <summary>
    /// Joins the given netsh argument strings into one elevated cmd run behind a single consent
    /// prompt. It reports Declined, Failed or Ran, and Ran means only that cmd
    /// exited, not that each netsh succeeded.
    /// </summary>
    public async Task<ElevatedRunVerdict> RunAsync(IReadOnlyList<string> netshArguments,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(netshArguments);
        // An empty list or a non-Windows host never raises a consent prompt. Both report a launch
        // failure without starting a process.
        if (netshArguments.Count == 0 || !System.OperatingSystem.IsWindows())
        {
            return ElevatedRunVerdict.Failed;
        }

        // Every argument becomes one "netsh ..." command, the commands joined with " & ";
        // the whole /c argument is double-quoted so cmd strips exactly one layer of quotes.
        var compound = string.Join(" & ", netshArguments.Select(a => "netsh " + a));
        // With UseShellExecute=true, the CreateNoWindow setting is ignored and only WindowStyle
        // applies.
        var info = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"" + compound + "\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        };

        try
        {
            // The operator declining the prompt surfaces here as a Win32Exception with code 1223,
            // which the catches below map to Declined.
            using var process = Process.Start(info);
            if (process is null)
            {
                return ElevatedRunVerdict.Failed;
            }

            // WaitForExitAsync under a linked deadline; a timeout or cancellation reports
            // a launch failure, never a hang.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline and caller cancellation share one token, so either ends the wait the
            // same way.
            deadline.CancelAfter(Deadline);
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The elevated process is not killed here; it is only abandoned by this caller.
                return ElevatedRunVerdict.Failed;
            }

            // The exit code is not read, so a failing netsh inside the compound still reports
            // Ran.
            return ElevatedRunVerdict.Ran;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return ElevatedRunVerdict.Declined;
        }
        catch (Win32Exception)
        {
            // Any other native launch error, such as a missing executable, is a launch failure
            // rather than a decline.
            return ElevatedRunVerdict.Failed;
        }
        catch (System.InvalidOperationException)
        {
            return ElevatedRunVerdict.Failed;
        }
    }
}
