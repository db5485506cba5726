using System.ComponentModel;
using System.Diagnostics;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// Opens the operating system's own browser with one address, through the platform's registered handler, with
/// nothing captured and nothing tracked.
/// </summary>
/// <remarks>
/// <b>Thread-safety:</b> stateless and safe for concurrent use.
/// </remarks>
public sealed class ShellSystemBrowser : ISystemBrowser
{
    /// <inheritdoc />
    public bool TryOpen( Uri authorisationUri )
    {
        ArgumentNullException.ThrowIfNull( authorisationUri );
        // Only absolute https addresses are handed to the shell; anything else would launch
        // whatever handler the system registers for that scheme.
        if( !authorisationUri.IsAbsoluteUri || !string.Equals( authorisationUri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal ) )
        {
            return false;
        }

        try
        {
            // Shell execution lets the system's registered https handler, the default browser,
            // open the address instead of starting a process directly.
            ProcessStartInfo request = new( authorisationUri.AbsoluteUri ) { UseShellExecute = true };
            using Process? launched = Process.Start( request );
            // Process.Start can return null when an already-running browser takes the address;
            // that still counts as opened.
            return true;
        }
        catch( Win32Exception )
        {
            return false;
        }
        catch( InvalidOperationException )
        {
            return false;
        }
        catch( PlatformNotSupportedException )
        {
            return false;
        }
    }
}
